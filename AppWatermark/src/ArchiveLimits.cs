namespace App.Watermark;

/// <summary>
/// Size limits a package is opened under. The reader checks them from the ZIP directory
/// before it inflates a single byte, so a hostile package never gets to fill memory.
/// </summary>
/// <param name="MaxEntries">Most members an archive may have, manifest and signature included.</param>
/// <param name="MaxTotalBytes">Most bytes all members together may decompress to.</param>
/// <param name="MaxManifestBytes">Most bytes the manifest itself may decompress to.</param>
/// <param name="MaxPdfBytes">Most bytes one document may decompress to.</param>
public sealed record ArchiveLimits(int MaxEntries, long MaxTotalBytes, long MaxManifestBytes, long MaxPdfBytes)
{
    /// <summary>Most bytes the signature member may decompress to.</summary>
    public const long SignatureEntryLimit = 4096L;

    /// <summary>Members that decompress to more than this are checked for their compression ratio.</summary>
    public const long RatioCheckThreshold = 1048576L;

    /// <summary>How many times larger than its compressed data such a member may become.</summary>
    public const long MaxCompressionRatio = 100L;
}
