using JalnoBex.Server.Config;

namespace JalnoBex.Server.Api;

/// <summary>
/// Decides which request <c>Host</c> values the pairing endpoint answers to.
/// The endpoint hands out enrollment material, so it must not respond to a name the
/// certificate does not cover.
///
/// The expected names are the configured hosts, or else the common name of
/// the HTTPS certificate subject.
/// </summary>
public static class PairHostPolicy
{
    public static IReadOnlyList<string> Expected(LocalPrintOptions options)
    {
        var configured = options.Pairing.ExpectedHosts
            .Where(h => !string.IsNullOrWhiteSpace(h))
            .Select(h => h.Trim()).ToList();
        // Configured hosts take precedence entirely; the certificate subject is used only when
        // none are set.
        if (configured.Count > 0) return configured;

        var subject = options.Listen.Https?.CertSubject?.Trim() ?? "";
        // Only a subject that is exactly "CN=name" yields a usable name; a subject with further
        // attributes is returned whole after the prefix.
        if (subject.StartsWith("CN=", StringComparison.OrdinalIgnoreCase))
            subject = subject[3..].Trim();
        // An empty result makes Matches accept any host.
        return subject.Length > 0 ? [subject] : [];
    }

    /// <summary>
    /// Matches a filter value: exact, or a leading <c>*.</c> wildcard that
    /// matches any longer name ending with the rest of the pattern. A bare
    /// <c>*</c> is treated as a plain name. No patterns means any host matches.
    /// </summary>
    public static bool Matches(IReadOnlyList<string> patterns, string? host)
    {
        if (patterns.Count == 0) return true;
        if (string.IsNullOrWhiteSpace(host)) return false;
        // A trailing dot is stripped from both host and pattern, so "printer." matches "printer".
        host = host.Trim().TrimEnd('.');

        foreach (var raw in patterns)
        {
            var pattern = raw.Trim().TrimEnd('.');
            if (pattern.StartsWith("*.", StringComparison.Ordinal))
            {
                // The suffix keeps its leading dot, so "*.example" matches "a.example" but not
                // "example" or "badexample".
                var suffix = pattern[1..];
                // Requiring a longer host keeps the bare ".example" from matching.
                if (host.Length <= suffix.Length) continue;
                if (!host.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)) continue;
                return true;
            }
            if (string.Equals(pattern, host, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }
}
