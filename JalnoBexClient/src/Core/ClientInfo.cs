using JalnoBex.Core;

namespace JalnoBex.Client.Core;

/// <summary>
/// The running client's own version, normalised once so that every part of the client reports the same value.
/// </summary>
public static class ClientInfo
{
    /// <summary>Normalisation of versions onto the one scale the client compares and reports in.</summary>
    public static Version Normalize(Version v) => v.WithoutRevision();

    /// <summary>
    /// The fallback is 1.0.0 when the assembly carries no version.
    /// </summary>
    public static Version Current { get; } = Normalize(
        typeof(ClientInfo).Assembly.GetName().Version ?? new Version(1, 0, 0));

    /// <summary>Its dotted text, for display.</summary>
    public static string Text => Current.ToString(3);
}
