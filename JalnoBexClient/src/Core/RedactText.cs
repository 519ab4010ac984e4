namespace JalnoBex.Client.Core;

/// <summary>Text from a package made safe to show: cleaned as <see cref="DisplayText.Clean"/> does and cut to a length.</summary>
public static class RedactText
{
    /// <summary>At most <paramref name="max"/> characters; a surrogate pair is never cut in half.</summary>
    public static string Value(string? text, int max)
    {
        string clean = DisplayText.Clean(text);
        if (clean.Length <= max)
            return clean;
        int cut = char.IsHighSurrogate(clean[max - 1]) ? max - 1 : max;
        return clean.Substring(0, cut);
    }
}
