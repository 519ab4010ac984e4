using System.Security.Cryptography;
using System.Globalization;
using System.Text.RegularExpressions;
using JalnoBex.Server.Config;
using JalnoBex.Server.Security;
using JalnoBex.Server.Tools;
using Microsoft.Extensions.Options;

namespace JalnoBex.Server.Api;

/// <summary>The credentials a successful pairing delivers to the client.</summary>
public sealed record PairingResult(string ApiKey, string KeyId, IReadOnlyList<string> Queues);

/// <summary>
/// Redeems a pairing code into a persisted key. Ordering is deliberate:
///
/// 1. durable record (appsettings.json),
/// 2. live registry,
/// 3. delivery to the client,
/// 4. the store consumes the one-time code.
///
/// A key the device keeps must be a key the server will keep honouring, so a
/// persistence failure leaves the code redeemable.
/// </summary>
public sealed class PairingService
{
    private readonly PairingStore _store;
    private readonly ApiKeyFileWriter _writer;
    private readonly PairedKeyRegistry _registry;
    private readonly IOptionsMonitor<LocalPrintOptions> _options;
    private readonly ILogger<PairingService> _log;
    private readonly TimeProvider clock;

    public PairingService(PairingStore store, ApiKeyFileWriter writer, PairedKeyRegistry registry,
        IOptionsMonitor<LocalPrintOptions> options, ILogger<PairingService> log,
        TimeProvider? time = null)
    {
        _store = store;
        _writer = writer;
        _registry = registry;
        _options = options;
        _log = log;
        clock = time ?? TimeProvider.System;
    }

    /// <summary>
    /// Redeems the given code. The result is <c>null</c> both when the code is
    /// invalid and when it is valid but cannot be persisted; callers must not
    /// throttle the latter, since the code itself was not at fault.
    /// </summary>
    /// <param name="requestLabel">Client-chosen device name, used only if the
    /// code has no configured label.</param>
    public (PairingResult? Result, bool Unavailable) Redeem(string code, string? requestLabel)
    {
        PairingResult? result = null;
        var unavailable = false;

        // The callback's return value tells the store whether to consume the code; returning false
        // leaves the code redeemable.
        var grant = _store.Redeem(code, grant =>
        {
            var key = CliCommands.NewKey();
            var entry = new ApiKeyOptions
            {
                Id = NewKeyId(grant.Label ?? requestLabel),
                KeyHash = ApiKeyStore.Hash(key),
                // Bound to the grant's printers, so code sharing cannot
                // widen access beyond what pairing offered.
                AllowedPrinters = [.. grant.Queues],
                Enabled = true,
                Label = CleanLabel(grant.Label ?? requestLabel),
                CreatedUtc = clock.GetUtcNow(),
            };

            // Persisting comes first so a key is never delivered that would be lost on restart.
            try { _writer.Append(entry); }
            catch (ConfigNotWritableException e)
            {
                unavailable = true;
                _log.LogError(e, "Pairing code {CodeId} was valid but the key could not be stored",
                    grant.CodeId);
                // Only ConfigNotWritableException is caught here; any other exception from Append
                // leaves this callback.
                return false;
            }

            try
            {
                _registry.Add(entry);
                var queues = _options.CurrentValue.Printers
                    .Where(p => p.Enabled && ApiKeyStore.IsAllowed(entry, p.Queue))
                    .Select(p => p.Queue).ToList();
                result = new PairingResult(key, entry.Id, queues);

                _log.LogInformation("Paired: API key {KeyId} created from pairing code {CodeId}",
                    entry.Id, grant.CodeId);
                return true;
            }
            catch (Exception e)
            {
                // Rollback reverses both earlier steps so no undelivered key stays valid; if
                // removal from the file fails, the key remains stored and is only logged.
                _registry.Remove(entry.Id);
                try { _writer.Remove(entry.Id); }
                catch (ConfigNotWritableException)
                {
                    _log.LogError("Could not remove the undelivered key {KeyId} from appsettings.json; disable it", entry.Id);
                }
                unavailable = true;
                result = null;
                _log.LogError(e, "Pairing code {CodeId}: the key {KeyId} was rolled back",
                    grant.CodeId, entry.Id);
                return false;
            }
        });

        // Result is discarded whenever the store returns no grant, even if the callback produced
        // one.
        return (grant is not null ? result : null, unavailable);
    }

    internal static string CleanLabel(string? label)
    {
        if (string.IsNullOrWhiteSpace(label)) return "";
        var clean = new string(label.Where(IsPrintable).ToArray()).Trim();
        // Example: a 45-character label is cut to its first 40 characters, then trailing spaces
        // are removed, so it may end up shorter.
        return clean.Length <= 40 ? clean : clean[..40].TrimEnd();
    }

    // Line and paragraph separators, control and format characters, surrogates,
    // private-use and unassigned code points are removed from a label.
    private static bool IsPrintable(char c)
    {
        var category = CharUnicodeInfo.GetUnicodeCategory(c);
        return category is not (
            UnicodeCategory.LineSeparator or UnicodeCategory.ParagraphSeparator
            or UnicodeCategory.Control or UnicodeCategory.Format
            or UnicodeCategory.Surrogate or UnicodeCategory.PrivateUse
            or UnicodeCategory.OtherNotAssigned);
    }

    /// <summary>
    /// A unique, log-safe id derived from the device's own label, so the key
    /// audit trail stays readable. Never secret: the key is the secret, and the
    /// id is what appears in the log.
    /// </summary>
    private string NewKeyId(string? label)
    {
        // Example: "Lab Printer #2" becomes "Lab-Printer-2".
        var slug = Regex.Replace(label ?? "", "[^A-Za-z0-9._-]+", "-").Trim('-', '.', '_');
        if (slug.Length > 30) slug = slug[..30];
        if (slug.Length == 0) slug = "paired";

        var taken = new HashSet<string>(
            _options.CurrentValue.ApiKeys.Select(k => k.Id), StringComparer.OrdinalIgnoreCase);
        // Two random bytes give 65,536 suffixes; the loop retries until one is not already taken
        // by a configured key, compared ignoring case.
        for (var attempt = 0; ; attempt++)
        {
            // The suffix keeps two devices with the same label from getting the same id.
            var suffix = Convert.ToHexString(RandomNumberGenerator.GetBytes(2)).ToLowerInvariant();
            var candidate = $"{slug}-{suffix}";
            if (!taken.Contains(candidate)) return candidate;
        }
    }
}
