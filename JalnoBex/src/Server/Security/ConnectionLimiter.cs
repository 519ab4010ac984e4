using Microsoft.AspNetCore.Connections;
using System.Collections.Concurrent;
using System.Net;

namespace JalnoBex.Server.Security;

/// <summary>Counts connections per remote address before any TLS work happens (0 = no limit),
/// so one address cannot hold the pool the application depends on for everyone else.
/// Connections above the limit are dropped outright.</summary>
public sealed class ConnectionLimiter
{
    public ConnectionLimiter(int maxPerIp)
    {
        this.maxPerIp = maxPerIp;
        counts = new();
    }

    private int maxPerIp;
    private readonly ConcurrentDictionary<IPAddress, int> counts;

    /// <summary>Connections currently held by <paramref name="ip"/>.</summary>
    public int Open(IPAddress ip) => counts.TryGetValue(Normalize(ip), out int n) ? n : 0;

    /// <summary>Reserves a connection for <paramref name="ip"/>; false when that address is at the
    /// limit (always true when the limit is 0, or there is no address).</summary>
    public bool TryEnter(IPAddress? ip)
    {
        // With no limit set, or no address available, nothing is counted, and Leave skips the same
        // cases so the counts stay balanced.
        if (maxPerIp <= 0 || ip is null) return true;
        ip = Normalize(ip);
        bool allowed = false;
        // The factory and update delegates may run more than once under contention; allowed holds
        // the result of the last run, which is the one stored.
        counts.AddOrUpdate(ip,
            _ => { allowed = true; return 1; },
            (_, n) =>
            {
                // At the limit the count is left unchanged, so a rejected connection must not call
                // Leave. The middleware returns before its try block to keep that rule.
                allowed = n < maxPerIp;
                return allowed ? n + 1 : n;
            });
        return allowed;
    }

    /// <summary>Releases the slot taken by <see cref="TryEnter"/>; the entry is removed when it
    /// reaches zero so the table cannot grow without bound.</summary>
    public void Leave(IPAddress? ip)
    {
        if (maxPerIp <= 0 || ip is null) return;
        ip = Normalize(ip);
        // A Leave with no matching entry stores 0 here and removes it on the next line; the count
        // never drops below zero.
        counts.AddOrUpdate(ip, _ => 0, (_, n) => Math.Max(0, n - 1));
        // The key/value removal deletes the entry only if it is still 0, so a TryEnter that raced
        // in between keeps its count.
        if (counts.TryGetValue(ip, out int n) && n == 0) counts.TryRemove(new(ip, 0));
    }

    /// <summary>Connection middleware: over the limit the connection is aborted here, before Kestrel
    /// has spent anything on it.</summary>
    public ConnectionDelegate Middleware(ConnectionDelegate next) => async context =>
    {
        var ip = (context.RemoteEndPoint as IPEndPoint)?.Address;
        if (!TryEnter(ip))
        {
            context.Abort();
            return;
        }
        try { await next(context); }
        finally { Leave(ip); }
    };

    // A listener on [::] takes IPv4 peers as mapped addresses; count each address once.
    private static IPAddress Normalize(IPAddress ip) =>
        ip.IsIPv4MappedToIPv6 ? ip.MapToIPv4() : ip;
}
