namespace JalnoBex.Server.Security;

/// <summary>Sanitizer for filenames that travel as HTTP headers/paths: the base
/// <see cref="TextTruncator.BaseName(string?, int)"/> cut to 96 characters, plus ".pdf".</summary>
public static class FileNameSanitizer
{
    private const int MaxLength = 100; // base 96 + ".pdf"

    public static string Sanitize(string? name) => TextTruncator.BaseName(name, 96) + ".pdf";

    /// <summary>Full path for a (sanitised) filename inside <paramref name="folder"/>, guaranteed to
    /// stay inside it. The sanitiser allows dots and spaces, so "..\.." passes it unchanged:
    /// combining that with the inbox folder walks two levels up, replaces an arbitrary file with
    /// the request body and — as SYSTEM, for the installed service — turns up under Windows or
    /// ProgramData (CWE-22).</summary>
    public static string ResolveInside(string folder, string fileName)
    {
        string root = Path.GetFullPath(folder);
        // The trailing separator stops a sibling folder such as "inbox2" from passing the prefix
        // check for "inbox".
        if (!root.EndsWith(Path.DirectorySeparatorChar)) root += Path.DirectorySeparatorChar;
        // GetFullPath collapses ".." segments, and an absolute fileName replaces root entirely;
        // the prefix check below catches both.
        string full = Path.GetFullPath(Path.Combine(root, fileName));
        if (!full.StartsWith(root, OperatingSystem.IsWindows()
                ? StringComparison.OrdinalIgnoreCase
                : StringComparison.Ordinal))
            throw new InvalidOperationException("Path escapes the target folder.");
        return full;
    }
}
