using JalnoBex.Core;

namespace JalnoBex.Client.Core;

/// <summary>
/// What reading a provisioning file found, shown to the user before the source is trusted.
/// </summary>
public sealed record SourceDecision(ImportKind Kind, Provisioning? File, bool AllowV1)
{
    public string? OldKeyId { get; init; }
    public IReadOnlyList<string> SupersedeKeyIds { get; init; } = Array.Empty<string>();
    public string? ExistingFingerprint { get; init; }
    public string? NewFingerprint { get; init; }
    public string? Reason { get; init; }

    /// <summary>
    /// The file was not downloaded from a Business Central site. Only shown as a warning.
    /// </summary>
    public bool ForeignOrigin { get; init; }

    /// <summary>
    /// The address the file was downloaded from names another tenant or environment than the file.
    /// </summary>
    public bool OriginMismatch { get; init; }

    public string? DownloadedFrom { get; init; }

    public string? StoredUserName { get; init; }
    public DateTimeOffset? StoredAdded { get; init; }

    public IReadOnlyList<string> StoredTenantIds { get; init; } = Array.Empty<string>();

    /// <summary>The store's change counter when the decision was made.</summary>
    public long StoreChanges { get; init; }

    /// <summary>
    /// DocumentFile, Expired and Invalid can never be trusted; every other kind can, subject to
    /// confirmation.
    /// </summary>
    public bool CanTrust => Kind is not (ImportKind.DocumentFile or ImportKind.Expired or ImportKind.Invalid);
    /// <summary>
    /// Both kinds need the environment name as an acknowledgement before the store changes.
    /// </summary>
    public bool NeedsTypedName => Kind is ImportKind.OtherTenant or ImportKind.Conflict;
    /// <summary>
    /// True for version 1 and below; false when File is null, so a missing file is not reported as
    /// legacy.
    /// </summary>
    public bool LegacyFormat => File is { Version: < 2 };
}
