using System.Text;
using System.Text.RegularExpressions;

namespace JalnoBex.Server.Security;

/// <summary>
/// Cheap structural checks on a PDF byte buffer that run BEFORE any
/// renderer ever sees it. These do not guarantee arbitrary-PDF safety;
/// combined with process isolation and resource limits they reduce the
/// blast radius of a crafted file.
/// </summary>
public static partial class PdfValidator
{
    private static readonly byte[] Header = "%PDF-"u8.ToArray();
    private static readonly byte[] Eof = "%%EOF"u8.ToArray();

    // PDF names may be escaped: /Encrypt is also spelled /#45ncrypt, and
    // /Type /Page also /Page#73 (NameEscapeRegex). Names are decoded before
    // the patterns are matched.
    public static PdfCheck Validate(ReadOnlySpan<byte> pdf, out int estimatedPages)
    {
        // Stays 1 on every early rejection, so callers always see a usable page estimate.
        estimatedPages = 1;

        // Shorter than 16 bytes is rejected before the header slice, so the slice never runs past
        // the end.
        if (pdf.Length < 16 || !pdf[..Header.Length].SequenceEqual(Header))
            return PdfCheck.NotPdf;

        // Must have an EOF marker near the end; otherwise it's truncated and
        // may be trying to exploit a partial parser.
        var tailLength = Math.Min(pdf.Length, 2048);
        // Only the last 2 KB or less is searched, so a marker buried earlier in a large file does
        // not count.
        var tail = pdf[^tailLength..];
        if (tail.LastIndexOf(Eof) < 0)
            return PdfCheck.Truncated;

        // Encryption is looked for in the whole file: a linearized file or a large xref stream puts
        // the trailer far from the end. Names are decoded first so escaped spellings match too.
        var text = DecodeNames(Encoding.Latin1.GetString(pdf));
        if (EncryptRegex().IsMatch(text))
            return PdfCheck.Encrypted;

        // Rough page estimate from the /Type /Page object count — good enough
        // for a cap; PDFium validates the rest. Escaped spellings
        // (/Page#73) are names too and must count the same as the literal
        // form the driver writes.
        estimatedPages = Math.Max(1,
            PageRegex().Count(text));
        // Zero page matches still yields 1, so the estimate is never below one.
        return PdfCheck.Ok;
    }

    /// <summary>
    /// Decodes #XX escapes in PDF names (PDF 32000-1, 7.3.5). Returns the
    /// text unchanged when it has no '#'.
    /// </summary>
    internal static string DecodeNames(string text)
    {
        if (!text.Contains('#')) return text;
        // Each two-digit hex escape becomes one Latin-1 char, e.g. "#73" becomes 's', turning
        // /Page#73 into /Pages.
        return NameEscapeRegex().Replace(text, m => ((char)Convert.ToInt32(m.Groups[1].Value, 16)).ToString());
    }

    // An escape counts only inside a name: a '/' followed by a run of
    // characters that are neither whitespace nor delimiters.
    [GeneratedRegex(@"(?<=/[^\s/<>\[\](){}%]*)#([0-9A-Fa-f]{2})")]
    private static partial Regex NameEscapeRegex();

    [GeneratedRegex(@"/Encrypt\b")]
    private static partial Regex EncryptRegex();

    /// <summary>
    /// The lookahead keeps /Pages and other longer names from counting as a page.
    /// </summary>
    [GeneratedRegex(@"/Type\s*/Page(?![a-zA-Z])")]
    private static partial Regex PageRegex();
}
