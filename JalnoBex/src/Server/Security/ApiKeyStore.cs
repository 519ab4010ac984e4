/*
 * Checks a presented API key by hashing it with SHA-256 and comparing the digest in fixed time
 * against each entry's Base64 KeyHash. Hash yields that same Base64 format, and IsAllowed then
 * checks a matched key's printers against a queue.
 */
using JalnoBex.Server.Config;
using Microsoft.Extensions.Options;
using System.Security.Cryptography;
using System.Text;

namespace JalnoBex.Server.Security;

public sealed class ApiKeyStore(IOptionsMonitor<LocalPrintOptions> options, PairedKeyRegistry? paired = null)
{
    public static string Hash(string key) => Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(key)));

    public ApiKeyOptions? Authenticate(string? presented)
    {
        // Empty or over-256-character input is rejected before any hashing.
        if (string.IsNullOrEmpty(presented) || presented.Length > 256)
        {
            return null;
        }
        byte[] digest = SHA256.HashData(Encoding.UTF8.GetBytes(presented));
        ApiKeyOptions? found = null;
        Span<byte> buffer = stackalloc byte[32];
        // Configured keys first, then paired keys not yet configured. The whole list is scanned without
        // an early exit, and the first match wins.
        List<ApiKeyOptions> configured = options.CurrentValue.ApiKeys;
        IEnumerable<ApiKeyOptions> keys = paired is null
            ? configured
            : configured.Concat(paired.NotYetConfigured(configured));
        foreach (ApiKeyOptions entry in keys)
        {
            // Entries with a missing, non-Base64 or non-32-byte hash are skipped; a matching but
            // disabled entry is passed over, so a later enabled duplicate can still win.
            if (Convert.TryFromBase64String(entry.KeyHash ?? "", buffer, out int written)
                && written == 32
                && CryptographicOperations.FixedTimeEquals(digest, buffer)
                && entry.Enabled
                && found is null)
            {
                found = entry;
            }
        }
        return found;
    }

    /// <summary>
    /// A "*" entry allows any queue; an empty list allows none.
    /// </summary>
    public static bool IsAllowed(ApiKeyOptions key, string queue) =>
        key.AllowedPrinters.Any(p => p == "*" || string.Equals(p, queue, StringComparison.OrdinalIgnoreCase));
}
