/*
 * Checks a LocalPrintOptions instance against fixed structural and range rules: listeners and
 * certificate sources, proxy addresses, size and time limits, pairing settings, printer entries
 * and API keys. Every rule runs in turn and adds its message to one list instead of returning
 * early, so a single run reports every problem. The result is Success only when that list ends
 * empty. Printer media and option strings are judged by CupsArguments, certificate files by
 * CertificateFiles, and key hashes by a local base64 length check.
 */
using System.Net;
using System.Text.RegularExpressions;
using JalnoBex.Server.Printing.Cups;
using JalnoBex.Server.Security;
using Microsoft.Extensions.Options;

namespace JalnoBex.Server.Config;

/// <summary>
/// Fails fast on invalid configuration (so a bad config is rejected at start, not at first request).
/// </summary>
public sealed class OptionsValidator : IValidateOptions<LocalPrintOptions>
{
    public ValidateOptionsResult Validate(string name, LocalPrintOptions o)
    {
        var errors = new List<string>();

        // At least one listener must be configured, and both may be set together.
        if (o.Listen.Https is null && o.Listen.LoopbackHttpPort is null)
            errors.Add("Listen: configure Https or LoopbackHttpPort. Plain HTTP is only allowed on loopback.");

        var https = o.Listen.Https;
        if (https is not null)
        {
            if (https.Port is < 1 or > 65535) errors.Add("Listen:Https:Port is out of range.");
            // A KeyFile alone is enough to take the certificate-file branch, so its problems come
            // from CertificateFiles rather than the CertSubject message.
            if (CertificateFiles.IsConfigured(https) || !string.IsNullOrWhiteSpace(https.KeyFile))
                errors.AddRange(CertificateFiles.Problems(https));
            else if (string.IsNullOrWhiteSpace(https.CertSubject))
                errors.Add("Listen:Https: give a CertSubject (certificate store, Windows) or CertFile and KeyFile, or PfxFile.");
        }
        // A null port matches neither relational pattern, so an unset LoopbackHttpPort passes this
        // check.
        if (o.Listen.LoopbackHttpPort is < 1 or > 65535)
            errors.Add("Listen:LoopbackHttpPort is out of range.");

        foreach (var p in o.Proxy.KnownProxies)
            if (!IPAddress.TryParse(p, out _)) errors.Add($"Proxy:KnownProxies contains an invalid address '{p}'.");

        var limits = o.Limits;
        // The body must be able to hold the PDF: MaxPdfBytes 10 with MaxBodyBytes 5 fails, while
        // 10 and 10 passes.
        if (limits.MaxPdfBytes <= 0 || limits.MaxBodyBytes < limits.MaxPdfBytes)
            errors.Add("Limits: MaxBodyBytes must be >= MaxPdfBytes > 0.");
        if (limits.MaxPages < 1) errors.Add("Limits:MaxPages must be positive.");
        if (limits.MaxDocumentsPerRequest is < 1 or > 200) errors.Add("Limits:MaxDocumentsPerRequest must be between 1 and 200.");
        if (limits.MaxJobAge <= TimeSpan.Zero || limits.IdempotencyTtl <= TimeSpan.Zero) errors.Add("Limits:MaxJobAge and Limits:IdempotencyTtl must be positive.");
        if (limits.IdempotencyCapacity < 1) errors.Add("Limits:IdempotencyCapacity must be positive.");
        // Zero passes here; only negative values are rejected.
        if (limits.MaxConnectionsPerIp < 0) errors.Add("Limits:MaxConnectionsPerIp must not be negative.");
        if (limits.OutputMaxBytes < 1) errors.Add("Limits:OutputMaxBytes must be positive.");
        if (limits.MaxQueuePerPrinter < 1) errors.Add("Limits:MaxQueuePerPrinter must be positive.");
        if (o.Printing.MaxAttempts < 1) errors.Add("Printing:MaxAttempts must be at least 1.");
        if (o.Printing.SubmitTimeout <= TimeSpan.Zero) errors.Add("Printing:SubmitTimeout must be positive.");
        if (o.Printing.PdfCheckPageTimeout <= TimeSpan.Zero) errors.Add("Printing:PdfCheckPageTimeout must be positive.");
        if (o.Printing.PdfCheckMemoryMb is < 128 or > 65536) errors.Add("Printing:PdfCheckMemoryMb must be between 128 and 65536.");

        var pairing = o.Pairing;
        if (pairing.CodeLifetime <= TimeSpan.Zero || pairing.CodeLifetime > TimeSpan.FromMinutes(60))
            errors.Add("Pairing:CodeLifetime must be positive and at most 60 minutes.");
        if (pairing.MaxOutstandingCodes is < 1 or > 50)
            errors.Add("Pairing:MaxOutstandingCodes must be between 1 and 50.");
        // The global budget may not be smaller than the per-IP one: FailuresPerIp 5 with
        // GlobalFailures 3 fails.
        if (pairing.FailuresPerIp < 1 || pairing.GlobalFailures < pairing.FailuresPerIp)
            errors.Add("Pairing: FailuresPerIp must be positive and GlobalFailures at least FailuresPerIp.");
        if (pairing.FailureWindow <= TimeSpan.Zero) errors.Add("Pairing:FailureWindow must be positive.");
        if (pairing.AttackRatePerSecond is <= 0 or > 1000)
            errors.Add("Pairing:AttackRatePerSecond must be greater than 0 and at most 1000.");
        if (pairing.AttackBurst is < 1 or > 1000)
            errors.Add("Pairing:AttackBurst must be between 1 and 1000.");
        foreach (var host in pairing.ExpectedHosts)
            if (!Regex.IsMatch(host ?? "",
                    "^(\\*\\.)?[A-Za-z0-9]([A-Za-z0-9.-]{0,251}[A-Za-z0-9])?$"))
                errors.Add($"Pairing:ExpectedHosts entry '{host}' is not a host name (use print.example.com or *.example.com, no scheme, port or path).");

        // Queue names are compared ignoring case, so "Front" and "front" count as duplicates.
        var queues = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in o.Printers)
        {
            // An entry missing Queue or SystemName is not checked for duplicates, because of the
            // else branch.
            if (string.IsNullOrWhiteSpace(p.Queue) || string.IsNullOrWhiteSpace(p.SystemName))
                errors.Add("Printers: every entry needs Queue and SystemName.");
            else if (!queues.Add(p.Queue))
                errors.Add($"Printers: duplicate queue '{p.Queue}'.");
            // A null Description passes; only a present one is checked for length and control
            // characters.
            if (p.Description is { } description && (description.Length > 120 || description.Any(char.IsControl)))
                errors.Add($"Printers: Description for '{p.Queue}' must be at most 120 characters without control characters.");
            if (p.MaxDpi is < 72 or > 1200)
                errors.Add($"Printers: MaxDpi for '{p.Queue}' must be 72-1200.");
            if (!string.IsNullOrWhiteSpace(p.CupsMedia) && !CupsArguments.IsValidMedia(p.CupsMedia))
                errors.Add($"Printers: CupsMedia for '{p.Queue}' must be letters, digits, '.', '_' and '-' only (for example Custom.100x50mm).");
            // A null CupsOptions list is treated as empty.
            foreach (var option in p.CupsOptions ?? new List<string>())
                if (!CupsArguments.IsValidExtraOption(option))
                    errors.Add($"Printers: CupsOptions entry '{option}' for '{p.Queue}' must be name=value without spaces.");
        }

        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var k in o.ApiKeys)
        {
            // A blank Id and a repeated Id, compared ignoring case, both produce the same message.
            if (string.IsNullOrWhiteSpace(k.Id) || !ids.Add(k.Id)) errors.Add("ApiKeys: every key needs a unique Id.");
            if (!IsSha256Base64(k.KeyHash)) errors.Add($"ApiKeys: KeyHash for '{k.Id}' must be a base64 SHA-256 (use --generate-key).");
        }

        return errors.Count == 0 ? ValidateOptionsResult.Success : ValidateOptionsResult.Fail(errors);
    }

    private static bool IsSha256Base64(string s)
    {
        // The 64-byte buffer is larger than a SHA-256 digest, so an over-long value fails the
        // decode or the length test instead of overflowing.
        Span<byte> b = stackalloc byte[64];
        // Passes only when the text is valid base64 and decodes to exactly 32 bytes, the size of a
        // SHA-256 digest.
        return Convert.TryFromBase64String(s, b, out var n) && n == 32;
    }
}
