using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using App.Watermark;

namespace JalnoBex.Protocol;

/// <summary>Writes a .cprint package: manifest.json, signature.json when a key is given, documents/1.pdf ….</summary>
public static class DocumentWriter
{
    /// <summary>
    /// The package bytes. With <paramref name="key"/> null the package is unsigned; otherwise
    /// signature.json holds the HMAC-SHA256 of manifest.json under <paramref name="keyId"/>.
    /// </summary>
    public static byte[] Write(string? keyId, byte[]? key, string jobId, DateTimeOffset created, string tenantId, string environment,
        string printer, string title, IReadOnlyList<CprintDocument> documents, string? watermark, int format,
        string? company = null, IReadOnlyDictionary<string, string>? requires = null)
    {
        var manifest = new Manifest
        {
            Format = format,
            JobId = Guid.Parse(jobId),
            Created = created.ToUniversalTime(),
            TenantId = tenantId,
            Environment = environment,
            Company = company,
            Title = title,
            Watermark = watermark,
            Printer = printer,
            Requires = requires,
            Documents = documents.Select((d, i) => new ManifestDocument
            {
                Number = i + 1,
                Name = d.Name,
                Printer = d.Printing.Printer(),
                Copies = d.Printing.Copies,
                RequiresConfirmation = d.Printing.RequiresConfirmation,
                Sha256 = Sha256(d.Pdf),
            }).ToList(),
        };
        byte[] body = JsonSerializer.SerializeToUtf8Bytes(manifest, Manifest.Json);

        using var output = new MemoryStream();
        using (var zip = new ZipArchive(output, ZipArchiveMode.Create, leaveOpen: true))
        {
            Add(zip, PackageArchive.ManifestFileName, body);
            if (key is not null)
            {
                var signature = new PackageSignature(MessageAuthentication.Algorithm, keyId ?? "", tenantId, environment,
                    MessageAuthentication.Compute(key, body));
                Add(zip, PackageArchive.SignatureFileName, JsonSerializer.SerializeToUtf8Bytes(signature, Manifest.Json));
            }

            for (int i = 0; i < documents.Count; i++)
                Add(zip, PackageArchive.DocumentPath(i + 1), documents[i].Pdf);
        }

        return output.ToArray();
    }

    /// <summary>Upper-case hex SHA-256, as the manifest carries it.</summary>
    internal static string Sha256(byte[] data)
    {
        using var sha = SHA256.Create();
        return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "");
    }

    private static void Add(ZipArchive zip, string name, byte[] data)
    {
        using var stream = zip.CreateEntry(name).Open();
        stream.Write(data, 0, data.Length);
    }
}
