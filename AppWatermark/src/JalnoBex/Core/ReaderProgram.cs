namespace JalnoBex.Core;

/// <summary>
/// The program reading a package, for the version gate: a package in a newer format, or one that
/// needs a newer version of this program (manifest "requires"), is refused with the hint.
/// </summary>
/// <param name="Name">"server" or "client", the key in the manifest's "requires".</param>
/// <param name="Version">This program's version.</param>
/// <param name="FormatHint">What to do about a newer format.</param>
/// <param name="VersionHint">What to do about a package that needs a newer version.</param>
public sealed record ReaderProgram(string Name, Version Version, string FormatHint, string VersionHint)
{
    /// <summary>The client as a reader.</summary>
    public static ReaderProgram Client { get; } =
        new("client", AppVersion.Current(), "Update JalnoBex on this PC.", "Update JalnoBex on this PC.");
}
