using System.Collections.Concurrent;

namespace JalnoBex.Server.Api;

/// <summary>A buffered response that can be replayed for an idempotent request.</summary>
public sealed record LedgerResult(int StatusCode, string ContentType, string Body, int? RetryAfterSeconds = null)
{
    public bool IsSuccess => StatusCode is >= 200 and < 300;
}

/// <summary>
/// Tracks every print job id for one idempotency window and guarantees a job is ingested at most
/// once, even when two requests race. The first request computes; the rest wait for its result.
/// Successful results are replayed within the window. If the factory fails or returns an
/// unsuccessful result the entry is removed so a genuine retry can succeed.
/// If the waiter is cancelled the factory keeps running and its outcome survives.
/// </summary>
public sealed class JobLedger
{
    private TimeProvider time;
    private int capacityPerKey;
    private TimeSpan ttl;
    private readonly ConcurrentDictionary<string, Entry> entries;
    private readonly object gate;

    public JobLedger(TimeProvider time, int capacityPerKey, TimeSpan ttl)
    {
        this.time = time;
        this.capacityPerKey = capacityPerKey;
        this.ttl = ttl;
        entries = new ConcurrentDictionary<string, Entry>(StringComparer.Ordinal);
        gate = new object();
    }

    public int Count => entries.Count;

    /// <summary>Number of job ids currently on record for one key, for its document budget.</summary>
    public int CountFor(string keyId) => entries.Values.Count(e => e.KeyId == keyId);

    /// <summary>
    /// Runs <paramref name="factory"/> at most once for this key and job id. The boolean reports
    /// whether the result is a replay of an earlier request. A request carrying a job id used
    /// before with a different body gets a 409 instead of a replay.
    /// </summary>
    public async Task<(LedgerResult Response, bool Replayed)> RunOnce(
        string keyId, string jobId, string contentHash, Func<Task<LedgerResult>> factory, CancellationToken ct = default)
    {
        // Job ids are scoped to the API key, so two keys can use the same job id without clashing.
        var key = keyId + ":" + jobId;
        var now = time.GetUtcNow();
        Entry entry;
        var created = false;
        // Trimming, looking up and inserting happen under one lock, so two racing requests cannot
        // both create an entry for the same job.
        lock (gate)
        {
            Trim(now, keyId, key);
            if (entries.TryGetValue(key, out var existing))
            {
                // Same job id with a different body is a conflict, never a replay of the other
                // content.
                if (!string.Equals(existing.ContentHash, contentHash, StringComparison.Ordinal))
                    return (Conflict(), false);
                entry = existing;
            }
            else
            {
                // Lazy with ExecutionAndPublication plus Task.Run means the factory starts at most
                // once, off the caller's thread, no matter how many requests wait on it.
                entry = new Entry(keyId, contentHash, now, new Lazy<Task<LedgerResult>>(
                    () => Task.Run(factory), LazyThreadSafetyMode.ExecutionAndPublication));
                entries[key] = entry;
                created = true;
            }
        }
        try
        {
            var result = await entry.Result.Value.WaitAsync(ct);
            // Only the creator removes a failed entry; waiters that joined share its result but
            // leave removal to it.
            if (created && !result.IsSuccess) Forget(key, entry); // retryable failure
            return (result, !created);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // The factory keeps running after the caller stops waiting; a failed outcome is
            // dropped once it finishes, and a success stays in place for replays.
            entry.Result.Value.ContinueWith(t =>
            {
                if (t.IsFaulted || t.IsCanceled || !t.Result.IsSuccess) Forget(key, entry);
            }, TaskScheduler.Default);
            throw;
        }
        catch
        {
            if (created) Forget(key, entry);
            throw;
        }
    }

    private static LedgerResult Conflict() => new(409, "application/problem+json",
        "{\"type\":\"about:blank\",\"title\":\"This job id was already used for different content.\",\"status\":409}");

    /// <summary>
    /// Removes the entry only if it is still the same object, so a newer entry stored under the
    /// same key is not discarded.
    /// </summary>
    private void Forget(string key, Entry entry)
    {
        lock (gate)
            if (entries.TryGetValue(key, out var current) && ReferenceEquals(current, entry))
                entries.TryRemove(key, out _);
    }

    /// <summary>
    /// Drops expired entries for all keys, then oldest entries of this key until one slot is free,
    /// for example capacity 3 with 3 held removes the oldest one. A job id still held needs no
    /// slot, so nothing is dropped for it.
    /// </summary>
    private void Trim(DateTimeOffset now, string keyId, string heldKey)
    {
        foreach (var (key, entry) in entries)
            if (now - entry.At > ttl) entries.TryRemove(key, out _);
        var mine = entries.Where(e => e.Value.KeyId == keyId).ToList();
        if (mine.Count < capacityPerKey || entries.ContainsKey(heldKey)) return;
        foreach (var (key, _) in mine.OrderBy(e => e.Value.At).Take(mine.Count - capacityPerKey + 1))
            entries.TryRemove(key, out _);
    }

    private sealed record Entry(string KeyId, string ContentHash, DateTimeOffset At, Lazy<Task<LedgerResult>> Result);
}
