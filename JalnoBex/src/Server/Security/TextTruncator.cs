namespace JalnoBex.Server.Security;

/// <summary>The base name a document file gets from the name a sender chose.</summary>
public static class TextTruncator
{
    /// <summary>Path separators, and the characters a Windows file name cannot hold.</summary>
    private const string Unsafe = "/\\:*?\"<>|";

    /// <summary>
    /// Control characters and path separators out, a trailing ".pdf" dropped (so a name already
    /// sanitised does not become "x.pdf.pdf"), cut to <paramref name="max"/> characters;
    /// "document" when nothing is left.
    /// </summary>
    public static string BaseName(string? text, int max)
    {
        var s = new string((text ?? "").Where(c => !char.IsControl(c) && !Unsafe.Contains(c)).ToArray()).Trim();
        if (s.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)) s = s[..^4].TrimEnd();
        // A cut between the two halves of a surrogate pair would leave half a character.
        if (s.Length > max) s = s[..(char.IsHighSurrogate(s[max - 1]) ? max - 1 : max)].TrimEnd();
        return s.Length == 0 ? "document" : s;
    }
}
