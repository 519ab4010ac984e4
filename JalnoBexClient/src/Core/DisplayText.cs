using System.Globalization;
using System.Text;

namespace JalnoBex.Client.Core;

/// <summary>
/// Removes characters that should not be shown: line and paragraph separators, control and
/// format characters, surrogates, private-use and unassigned code points.
/// </summary>
public static class DisplayText
{
    /// <summary>
    /// Null gives an empty string. Working on runes keeps surrogate pairs together; an unpaired
    /// surrogate is enumerated as U+FFFD, which is not removed.
    /// </summary>
    public static string Clean(string? text)
    {
        if (text is null)
        {
            return "";
        }

        var builder = new StringBuilder(text.Length);
        foreach (var rune in text.EnumerateRunes())
        {
            var hidden = Rune.GetUnicodeCategory(rune) is UnicodeCategory.LineSeparator
                or UnicodeCategory.ParagraphSeparator
                or UnicodeCategory.Control
                or UnicodeCategory.Format
                or UnicodeCategory.Surrogate
                or UnicodeCategory.PrivateUse
                or UnicodeCategory.OtherNotAssigned;
            if (!hidden)
            {
                builder.Append(rune.ToString());
            }
        }

        // Trimmed after filtering, so whitespace exposed by removed characters at either end is
        // dropped too.
        return builder.ToString().Trim();
    }
}
