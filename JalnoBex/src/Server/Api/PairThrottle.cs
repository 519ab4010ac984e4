using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using JalnoBex.Server.Config;
using Microsoft.Extensions.Options;

namespace JalnoBex.Server.Api;

/// <summary>
/// Brute-force protection for the pairing endpoint. Failures are counted per
/// client and globally within a failure window. A client over its own limit
/// waits until its window ends.
///
/// When the global failure count reaches its limit, attempts are throttled with
/// a token bucket instead of an outright lockout: a lockout would hand an
/// attacker a service-denial switch, token rate-limiting only slows attempts
/// down. The bucket refills at a configured rate up to a configured burst.
/// </summary>
public sealed class PairThrottle
{
    private readonly IOptionsMonitor<LocalPrintOptions> _options;
    private readonly TimeProvider _time;
    private readonly Func<long>? _generation;
    private readonly object _gate = new();

    /// <summary>
    /// Keys are the canonical form from Key, so all addresses of one IPv6 /64 share a single entry.
    /// </summary>
    private readonly Dictionary<string, (int Count, DateTimeOffset Start)> _perClient = [];
    private (int Count, DateTimeOffset Start) _global;

    private bool _attack;
    private double _tokens;
    private DateTimeOffset _tokensAt;
    private long? _seenGeneration;

    public PairThrottle(IOptionsMonitor<LocalPrintOptions> options, TimeProvider time,
        Func<long>? generation = null)
    {
        _options = options;
        _time = time;
        _generation = generation;
    }

    /// <summary>
    /// Canonical per-client key: an IPv6 /64 is one place of residence and the
    /// smallest unit an attacker can acquire freely, so its addresses share a
    /// counter. IPv4 stays exact.
    /// </summary>
    public static string Key(IPAddress? client)
    {
        if (client is null) return "unknown";
        if (client.IsIPv4MappedToIPv6) client = client.MapToIPv4();
        if (client.AddressFamily == AddressFamily.InterNetworkV6)
        {
            var bytes = client.GetAddressBytes();
            return Convert.ToHexString(bytes.AsSpan(0, 8)) + "/64";
        }
        return client.ToString();
    }

    /// <summary>Seconds to wait, or null if this client may try. Read-only.</summary>
    public int? Check(IPAddress? client)
    {
        var o = _options.CurrentValue.Pairing;
        lock (_gate)
        {
            var now = _time.GetUtcNow();
            return ClientWait(client, o, now);
        }
    }

    /// <summary>
    /// True while the global failure count within the window is at its limit.
    /// Attempts are then rate-limited through a shared token bucket.
    /// </summary>
    public bool UnderAttack
    {
        get
        {
            var o = _options.CurrentValue.Pairing;
            lock (_gate)
            {
                var now = _time.GetUtcNow();
                ObserveGeneration();
                return _global.Count >= o.GlobalFailures && now - _global.Start <= o.FailureWindow;
            }
        }
    }

    /// <summary>
    /// Claims an attempt. Returns the wait in seconds if this client must not
    /// try, or <c>null</c> when it may - in which case the attempt has already
    /// been COUNTED, so concurrent attempts cannot all slip through before any
    /// of them fails.
    /// </summary>
    public int? TryReserve(IPAddress? client)
    {
        var o = _options.CurrentValue.Pairing;
        lock (_gate)
        {
            var now = _time.GetUtcNow();
            ObserveGeneration();
            var own = ClientWait(client, o, now);
            if (own is { } wait) return wait;

            // A global count left over from an expired window does not count as an attack.
            var attack = _global.Count >= o.GlobalFailures
                         && now - _global.Start <= o.FailureWindow;
            if (attack)
            {
                // On entering attack mode the bucket starts full, so the first burst of attempts
                // passes before the refill rate applies.
                if (!_attack) { _attack = true; _tokens = Math.Max(1, o.AttackBurst); _tokensAt = now; }
                var rate = Math.Max(0.001, o.AttackRatePerSecond);
                // Refill is computed from the time since the last claim and capped at the burst;
                // the floors of 1 and 0.001 keep a zero or negative setting from blocking forever
                // or dividing by zero.
                _tokens = Math.Min(Math.Max(1, o.AttackBurst), _tokens + (now - _tokensAt).TotalSeconds * rate);
                _tokensAt = now;
                // Worked example: rate 0.5 per second and 0.2 tokens left gives ceil(0.8 / 0.5) =
                // 2 seconds; a result below one second still reports 1.
                if (_tokens < 1) return Math.Max(1, (int)Math.Ceiling((1 - _tokens) / rate));
                _tokens -= 1;
            }
            else
            {
                // Leaving attack mode lets the next attack start again with a full bucket.
                _attack = false;
            }

            // Counting happens inside the same lock as the check, so two concurrent attempts
            // cannot both see the count below the limit.
            Count(client, now, o);
            return null;
        }
    }

    /// <summary>
    /// Returns a counted attempt, so an attempt that did not fail (or failed
    /// only because of a service error) does not incriminate the client.
    /// </summary>
    public void Refund(IPAddress? client)
    {
        lock (_gate)
        {
            var key = Key(client);
            // Counts never go below zero, so a refund without a matching reservation is harmless;
            // the window start is kept.
            if (_perClient.TryGetValue(key, out var e) && e.Count > 0)
                _perClient[key] = (e.Count - 1, e.Start);
            if (_global.Count > 0)
                _global = (_global.Count - 1, _global.Start);
        }
    }

    public void RecordFailure(IPAddress? client)
    {
        var o = _options.CurrentValue.Pairing;
        lock (_gate) Count(client, _time.GetUtcNow(), o);
    }

    private int? ClientWait(IPAddress? client, PairingOptions o, DateTimeOffset now)
    {
        if (_perClient.TryGetValue(Key(client), out var e)
            && e.Count >= o.FailuresPerIp
            && now - e.Start <= o.FailureWindow)
            return Remaining(e.Start, o.FailureWindow, now);
        return null;
    }

    private void Count(IPAddress? client, DateTimeOffset now, PairingOptions o)
    {
        // A new window starts either when the old one has expired or when the count was cleared,
        // for example by a generation change.
        _global = now - _global.Start > o.FailureWindow || _global.Count == 0
            ? (1, now)
            : (_global.Count + 1, _global.Start);

        var key = Key(client);
        _perClient[key] = _perClient.TryGetValue(key, out var e) && now - e.Start <= o.FailureWindow
            ? (e.Count + 1, e.Start)
            : (1, now);

        // Expired entries are pruned only once the map passes 10,000 keys; entries still inside
        // their window stay, so the map can grow beyond that.
        if (_perClient.Count > 10_000)
            foreach (var k in _perClient.Where(kv => now - kv.Value.Start > o.FailureWindow)
                                        .Select(kv => kv.Key).ToList())
                _perClient.Remove(k);
    }

    // When the generation changes, the global failure count and the attack state
    // from the previous generation are discarded.
    private void ObserveGeneration()
    {
        if (_generation is null) return;
        var observed = _generation();
        // The first observation only records the generation; a reset happens only on a later
        // change. Per-client counters are not reset.
        if (_seenGeneration is { } seen && seen != observed)
        {
            _global = default;
            _attack = false;
        }
        _seenGeneration = observed;
    }

    private static int Remaining(DateTimeOffset start, TimeSpan window, DateTimeOffset now)
        => Math.Max(1, (int)Math.Ceiling((start + window - now).TotalSeconds));
}
