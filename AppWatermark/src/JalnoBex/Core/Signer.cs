namespace JalnoBex.Core;

/// <summary>
/// Who signed a package, as signature.json names it (not yet verified).
/// </summary>
/// <param name="Kind"><see cref="LocalRetry"/> for this PC's retry copies, otherwise "source".</param>
/// <param name="SourceIdentity">The source's tenant, environment and key id, see <see cref="Identity"/>.</param>
/// <param name="MachinePin">The PC the key is pinned to; the .cprint format carries none, so it is null.</param>
public sealed record Signer(string Kind, string SourceIdentity, string? MachinePin)
{
    /// <summary>The key id (and kind) of the copies this PC signs for a retry.</summary>
    public const string LocalRetry = "local-retry";

    public static string Identity(string tenantId, string environment, string keyId) => tenantId + "/" + environment + "/" + keyId;
}
