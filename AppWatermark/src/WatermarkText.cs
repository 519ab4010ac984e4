/*
 * Checks a watermark string and returns it trimmed, or null for null or blank input. It throws
 * WatermarkException when the text is too long, holds a forbidden character, or has no letter,
 * digit, punctuation or symbol.
 */
using System;
using System.Globalization;
using System.Text;

namespace App.Watermark;

public static class WatermarkText
{
    public const int MaxLength = 64;

    public static string NormalizeText(string watermark)
    {
        if (watermark == null)
        {
            return null;
        }
        // Length counts UTF-16 code units, so characters outside the Basic Multilingual Plane use
        // two of the 64.
        if (watermark.Length > MaxLength)
        {
            throw new WatermarkException("'watermark' is too long.", null);
        }
        bool hasVisibleCharacter = false;
        // EnumerateRunes yields an unpaired surrogate as the replacement character, whose category
        // is OtherSymbol, so it passes the check and counts as visible.
        foreach (Rune rune in watermark.EnumerateRunes())
        {
            UnicodeCategory unicodeCategory = Rune.GetUnicodeCategory(rune);
            if (unicodeCategory is UnicodeCategory.LineSeparator or UnicodeCategory.ParagraphSeparator or UnicodeCategory.Control or UnicodeCategory.Format or UnicodeCategory.Surrogate or UnicodeCategory.PrivateUse or UnicodeCategory.OtherNotAssigned || rune.Value is '"' or '&' or '\'' or '<' or '>' or '\\')
            {
                throw new WatermarkException("'watermark' contains characters that are not allowed.", null);
            }
            // Spaces and other separators match no case, so whitespace alone never sets the flag.
            switch (unicodeCategory)
            {
                case UnicodeCategory.UppercaseLetter:
                case UnicodeCategory.LowercaseLetter:
                case UnicodeCategory.TitlecaseLetter:
                case UnicodeCategory.ModifierLetter:
                case UnicodeCategory.OtherLetter:
                case UnicodeCategory.DecimalDigitNumber:
                case UnicodeCategory.LetterNumber:
                case UnicodeCategory.OtherNumber:
                case UnicodeCategory.ConnectorPunctuation:
                case UnicodeCategory.DashPunctuation:
                case UnicodeCategory.OpenPunctuation:
                case UnicodeCategory.ClosePunctuation:
                case UnicodeCategory.InitialQuotePunctuation:
                case UnicodeCategory.FinalQuotePunctuation:
                case UnicodeCategory.OtherPunctuation:
                case UnicodeCategory.MathSymbol:
                case UnicodeCategory.CurrencySymbol:
                case UnicodeCategory.ModifierSymbol:
                case UnicodeCategory.OtherSymbol:
                    hasVisibleCharacter = true;
                    break;
            }
        }
        // The character check has already run over the untrimmed text, so a lone tab, which is a
        // Control character, throws instead of returning null.
        string trimmed = watermark.Trim();
        if (trimmed.Length == 0)
        {
            return null;
        }
        if (!hasVisibleCharacter)
        {
            throw new WatermarkException("'watermark' has no visible characters.", null);
        }
        return trimmed;
    }
}
