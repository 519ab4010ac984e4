using App.Watermark;

namespace JalnoBex.Core;

/// <summary>
/// The limits a .cprint package is read under, on the server and in the client.
/// </summary>
/// <param name="MaxPdfBytes">Most bytes one document may have.</param>
/// <param name="MaxManifestKilobytes">Most kilobytes manifest.json may have.</param>
/// <param name="MaxDocuments">Most documents one package may hold.</param>
/// <param name="MaxTotalBytes">Most bytes all members together may have.</param>
public sealed record JobLimits(long MaxPdfBytes, int MaxManifestKilobytes, int MaxDocuments, long MaxTotalBytes)
{
    /// <summary>The largest file read at all: the members' total.</summary>
    public long MaxFileBytes => MaxTotalBytes;

    /// <summary>The same limits as the container reader takes them (manifest and signature are two more entries).</summary>
    public ArchiveLimits Archive => new(MaxDocuments + 2, MaxTotalBytes, MaxManifestKilobytes * 1024L, MaxPdfBytes);
}
