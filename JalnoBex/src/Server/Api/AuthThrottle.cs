using System.Collections.Concurrent;
using System.Net;
using JalnoBex.Server.Config;
using Microsoft.Extensions.Options;

namespace JalnoBex.Server.Api;

/// <summary>
/// Throttles API-key authentication failures per client IP with a fixed one-minute window.
/// Check it before verifying the key and count only the failure.
/// </summary>
public sealed class AuthThrottle
{
    /// <summary>
    /// Fixed window: counting starts at the first failure and resets only when a failure arrives
    /// more than a minute later.
    /// </summary>
    private static readonly TimeSpan Window = TimeSpan.FromMinutes(1);
    private readonly ConcurrentDictionary<IPAddress, (int Count, DateTimeOffset Start)> failures = new();
    private IOptionsMonitor<LocalPrintOptions> options;
    private TimeProvider time;

    public AuthThrottle(IOptionsMonitor<LocalPrintOptions> options, TimeProvider time)
    {
        this.options = options;
        this.time = time;
    }

    /// <summary>Counts one failure and returns the Retry-After seconds when the IP is over its limit.</summary>
    public int? RecordFailure(IPAddress? client)
    {
        if (client is null) return null;
        var now = time.GetUtcNow();
        // Each IP holds a single counter entry, replaced as a whole, so the count and the window
        // start always belong to the same window.
        var entry = failures.AddOrUpdate(client,
            _ => (1, now),
            (_, old) => now - old.Start > Window ? (1, now) : (old.Count + 1, old.Start));
        // Expired entries are only removed once the table grows past 10,000 IPs.
        if (failures.Count > 10_000) Sweep(now);
        // Allows AuthFailuresPerMinute failures; the next one gets the remaining window time, for
        // example 5 allowed, the 6th at 20 s into the window returns 40.
        if (entry.Count <= options.CurrentValue.Limits.AuthFailuresPerMinute) return null;
        // Rounds up and never goes below 1 second, so a client is never told to retry at once.
        return Math.Max(1, (int)Math.Ceiling((entry.Start + Window - now).TotalSeconds));
    }

    /// <summary>Returns the Retry-After seconds when this IP is over its limit; null to proceed.</summary>
    public int? Check(IPAddress? client)
    {
        if (client is null || !failures.TryGetValue(client, out var entry)) return null;
        var now = time.GetUtcNow();
        if (now - entry.Start > Window) return null;
        // Uses < where RecordFailure uses <=: once the limit is reached, the next attempt is
        // blocked before its key is checked.
        if (entry.Count < options.CurrentValue.Limits.AuthFailuresPerMinute) return null;
        return Math.Max(1, (int)Math.Ceiling((entry.Start + Window - now).TotalSeconds));
    }

    private void Sweep(DateTimeOffset now)
    {
        foreach (var (key, value) in failures)
            if (now - value.Start > Window) failures.TryRemove(key, out _);
    }
}
