using System.Text.Json;
using App.Watermark;
using JalnoBex.Protocol;

namespace JalnoBex.Core;

/// <summary>
/// A package's job as its manifest describes it, checked: the server prints it, the client
/// prints it, and a retry copy is written from it.
/// </summary>
public sealed class JobView
{
    /// <summary>The newest manifest format this code reads and writes.</summary>
    public const int FormatVersion = 1;

    private JobView(Manifest manifest, IReadOnlyList<CprintDocument> documents, string? watermark)
    {
        Id = manifest.JobId!.Value;
        Format = manifest.Format;
        Tenant = Text(manifest.TenantId);
        Environment = Text(manifest.Environment);
        Company = Text(manifest.Company);
        Printer = Text(manifest.Printer);
        Watermark = watermark;
        Documents = documents;
        Name = Text(manifest.Title) ?? documents[0].Name;
    }

    public Guid Id { get; }

    /// <summary>The title, or the first document's name when there is none.</summary>
    public string Name { get; }

    public string? Tenant { get; }

    public string? Environment { get; }

    public string? Company { get; }

    /// <summary>The watermark, normalised by WatermarkText; null for none.</summary>
    public string? Watermark { get; }

    /// <summary>The job's printer hint, which documents naming none take.</summary>
    public string? Printer { get; }

    public int Format { get; }

    public IReadOnlyList<CprintDocument> Documents { get; }

    /// <summary>
    /// Reads and checks the manifest of an opened package. A zero <paramref name="maxAge"/> turns
    /// the age check off. Refusals throw <see cref="JobRejectedException"/>.
    /// </summary>
    public static JobView FromCprint(CprintJob raw, JobLimits limits, DateTimeOffset now, TimeSpan maxAge, ReaderProgram? reader = null)
    {
        reader ??= ReaderProgram.Client;
        try
        {
            var manifest = JsonSerializer.Deserialize<Manifest>(raw.Body().Span, Manifest.Json) ?? throw Bad("it is empty");
            if (manifest.Format < 1)
                throw Bad("it names no format version");
            if (manifest.Format > FormatVersion)
                throw new JobRejectedException($"The file is in .cprint format {manifest.Format}, but this JalnoBex {reader.Name} ({reader.Version.ToString(3)}) reads format {FormatVersion}. {reader.FormatHint}", null, keepFile: true);
            if (manifest.Requires is { } requires && requires.TryGetValue(reader.Name, out string? needed))
            {
                if (!Version.TryParse(needed, out Version? lowest))
                    throw Bad($"it needs an unreadable {reader.Name} version ('{needed}')");
                if (lowest > reader.Version)
                    throw new JobRejectedException($"The file needs JalnoBex {reader.Name} {needed} or later; this is {reader.Version.ToString(3)}. {reader.VersionHint}", null, keepFile: true);
            }

            if (manifest.JobId is not { } id || id == Guid.Empty)
                throw Bad("it has no job id");
            if (manifest.Created is not { } created)
                throw Bad("it has no creation time");
            if (maxAge > TimeSpan.Zero && now - created > maxAge)
                throw new JobRejectedException($"The print job is too old: it was created {created.UtcDateTime:yyyy-MM-dd HH:mm} UTC and jobs are accepted for {maxAge.TotalHours:0.##} hours. Send it again.", null);

            if (raw.Signature() is { } signature && (signature.TenantId != (manifest.TenantId ?? "") || signature.Environment != (manifest.Environment ?? "")))
                throw new JobRejectedException($"The file's signature is for tenant '{signature.TenantId}', environment '{signature.Environment}', but its content names tenant '{manifest.TenantId}', environment '{manifest.Environment}'.", null);

            var listed = manifest.Documents ?? [];
            if (listed.Count == 0)
                throw Bad("it lists no documents");
            if (listed.Count > limits.MaxDocuments)
                throw new JobRejectedException($"The file holds {listed.Count} documents; the limit is {limits.MaxDocuments}.", null);
            var paths = new HashSet<string>(listed.Select(d => PackageArchive.DocumentPath(d.Number)), StringComparer.Ordinal);
            if (paths.Count != listed.Count || !paths.SetEquals(raw.Archive.Entries.Select(e => e.Name).Where(PackageArchive.IsDocumentPath)))
                throw Bad("its document list does not match the documents in the file");

            var documents = new List<CprintDocument>();
            foreach (var entry in listed)
            {
                string name = Text(entry.Name) ?? entry.Number + ".pdf";
                int copies = entry.Copies ?? 1;
                if (copies is < 1 or > 99)
                    throw Bad($"document {entry.Number} asks for {copies} copies (1 to 99 are allowed)");
                byte[] pdf = raw.Archive.ReadEntry(PackageArchive.DocumentPath(entry.Number));
                if (!string.Equals(DocumentWriter.Sha256(pdf), entry.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new JobRejectedException($"Document {entry.Number} ({name}) does not match the file's manifest: the file was changed after it was written.", null);
                documents.Add(new CprintDocument(name, new PrintHints(Text(entry.Printer) ?? Text(manifest.Printer), copies, entry.RequiresConfirmation), pdf));
            }

            string? watermark;
            try
            {
                watermark = manifest.Watermark is null ? null : WatermarkText.NormalizeText(manifest.Watermark);
            }
            catch (WatermarkException ex)
            {
                throw new JobRejectedException("The file's watermark is not accepted: " + ex.Message, ex);
            }

            return new JobView(manifest, documents, watermark);
        }
        catch (JsonException ex)
        {
            throw new JobRejectedException($"The file's manifest.json is damaged (at {ex.Path ?? "$"}).", ex);
        }
        catch (WatermarkException ex) when (ex is not JobRejectedException)
        {
            throw new JobRejectedException(ex.Message, ex);
        }
    }

    private static JobRejectedException Bad(string detail) => new("The file's manifest.json is not valid: " + detail + ".", null);

    private static string? Text(string? value) => string.IsNullOrEmpty(value) ? null : value;
}
