using System.Collections.Concurrent;
using JalnoBex.Server.Config;
using Microsoft.Extensions.Options;

namespace JalnoBex.Server.Security;

/// <summary>
/// Keys created by pairing, honoured from the moment they are written until the config reload
/// brings them in. A key the reload has still not brought in after <see cref="Lifetime"/> was taken
/// out of the file by hand and is dropped.
/// </summary>
public sealed class PairedKeyRegistry(TimeProvider time)
{
    public static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(10);

    private readonly ConcurrentDictionary<string, (ApiKeyOptions Key, DateTimeOffset Added)> keys = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Forgets the keys a reloaded configuration now holds.</summary>
    public void Attach(IOptionsMonitor<LocalPrintOptions> options) =>
        options.OnChange((o, _) =>
        {
            foreach (var key in o.ApiKeys)
                Remove(key.Id);
        });

    public void Add(ApiKeyOptions key) => keys[key.Id] = (key, time.GetUtcNow());

    public void Remove(string id) => keys.TryRemove(id, out _);

    /// <summary>
    /// The paired keys whose id the configuration does not have: once it has the id, the configured
    /// entry alone decides, so a revoked (disabled) key stays revoked.
    /// </summary>
    public IEnumerable<ApiKeyOptions> NotYetConfigured(IEnumerable<ApiKeyOptions> configured)
    {
        var now = time.GetUtcNow();
        var ids = configured.Select(k => k.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var (id, entry) in keys)
        {
            if (now - entry.Added > Lifetime)
                keys.TryRemove(id, out _);
            else if (!ids.Contains(id))
                yield return entry.Key;
        }
    }
}
