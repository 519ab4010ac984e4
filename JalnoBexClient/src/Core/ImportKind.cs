namespace JalnoBex.Client.Core;

/// <summary>What a provisioning text is, measured against the trusted sources already stored.</summary>
public enum ImportKind
{
    /// <summary>A source this PC does not know yet, for a tenant it already trusts (or the first one).</summary>
    New,
    /// <summary>The same key again.</summary>
    Refresh,
    /// <summary>A new key id for a user already trusted; the old key goes after the first print with the new one.</summary>
    Rotation,
    /// <summary>Same tenant, environment and key id with another secret.</summary>
    Conflict,
    /// <summary>This PC trusts other tenants only.</summary>
    OtherTenant,
    Expired,
    /// <summary>A .cprint given as a source.</summary>
    DocumentFile,
    /// <summary>Unreadable.</summary>
    Invalid,
}

/// <summary>The outcome of <see cref="SourceImport.Confirm"/>; only Added wrote to the store.</summary>
public enum ImportResult
{
    Added,
    NeedsEnvironmentName,
    NeedsReplace,
    /// <summary>The store changed since the decision was made.</summary>
    NeedsReconfirm,
    Refused,
}
