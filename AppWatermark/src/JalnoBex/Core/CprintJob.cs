using System.Text.Json;
using App.Watermark;
using JalnoBex.Protocol;

namespace JalnoBex.Core;

/// <summary>
/// An opened .cprint package: the checked container, its manifest bytes and its signature, before
/// the manifest is read (<see cref="JobView.FromCprint"/> reads it, after the signature check).
/// </summary>
public sealed class CprintJob
{
    private readonly byte[] _manifest;
    private readonly PackageSignature? _signature;

    private CprintJob(PackageArchive archive, byte[] manifest, PackageSignature? signature)
    {
        Archive = archive;
        _manifest = manifest;
        _signature = signature;
        if (signature is not null)
            Signer = new Signer(signature.KeyId == Signer.LocalRetry ? Signer.LocalRetry : "source",
                Signer.Identity(signature.TenantId, signature.Environment, signature.KeyId), null);
    }

    internal PackageArchive Archive { get; }

    /// <summary>Who signed it, as signature.json says; null for an unsigned package.</summary>
    public Signer? Signer { get; }

    /// <summary>The signature, or null when the package has none.</summary>
    public PackageSignature? Signature() => _signature;

    /// <summary>What the signature covers: the bytes of manifest.json.</summary>
    public ReadOnlyMemory<byte> Body() => _manifest;

    /// <summary>Opens the container and reads manifest.json and signature.json; refusals throw <see cref="JobRejectedException"/>.</summary>
    public static CprintJob Parse(byte[] bytes, JobLimits limits)
    {
        try
        {
            var archive = PackageArchive.Open(bytes, limits.Archive);
            byte[] manifest = archive.ReadEntry(PackageArchive.ManifestFileName);
            if (!archive.ContainsEntry(PackageArchive.SignatureFileName))
                return new CprintJob(archive, manifest, null);

            var signature = JsonSerializer.Deserialize<PackageSignature>(archive.ReadEntry(PackageArchive.SignatureFileName), Manifest.Json);
            if (signature?.KeyId is not { Length: > 0 } || signature.Value is not { Length: > 0 })
                throw new JobRejectedException("The file's signature (signature.json) is incomplete.", null);
            if (signature.Algorithm != MessageAuthentication.Algorithm)
                throw new JobRejectedException("The file is signed with '" + signature.Algorithm + "', which this version of JalnoBex does not know. Update JalnoBex.", null, keepFile: true);
            return new CprintJob(archive, manifest, signature with { TenantId = signature.TenantId ?? "", Environment = signature.Environment ?? "" });
        }
        catch (JsonException ex)
        {
            throw new JobRejectedException("The file's signature (signature.json) is damaged.", ex);
        }
        catch (WatermarkException ex) when (ex is not JobRejectedException)
        {
            throw new JobRejectedException(ex.Message, ex);
        }
    }
}
