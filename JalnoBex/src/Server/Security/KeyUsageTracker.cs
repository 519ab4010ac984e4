using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace JalnoBex.Server.Security;

/// <summary>A key that has never been used can be revoked quietly; one another client still depends
/// on should be taken out deliberately. Remembered per key so the manager can show, in the key list
/// and ahead of any revoke, whether the key was ever used. In memory while serving (the hot path
/// must not write to disk) and flushed periodically; a crash loses at most the last interval.</summary>
public sealed class KeyUsageTracker(TimeProvider? time = null)
{
    private readonly TimeProvider clock = time ?? TimeProvider.System;
    private readonly ConcurrentDictionary<string, DateTimeOffset> lastUsed = new(StringComparer.OrdinalIgnoreCase);
    private int dirty;

    /// <summary>Called per use of a key id; empty ids and ids over 128 characters are ignored.</summary>
    public void Record(string keyId)
    {
        // Ids over 128 characters are skipped, which keeps the table and the file from growing
        // from oversized ids.
        if (string.IsNullOrEmpty(keyId) || keyId.Length > 128) return;
        lastUsed[keyId] = clock.GetUtcNow();
        // The flag is set after the time is stored, so a Flush that clears it either sees this
        // write or leaves the flag set for the next pass.
        Volatile.Write(ref dirty, 1);
    }

    public DateTimeOffset? LastUsed(string keyId) =>
        lastUsed.TryGetValue(keyId, out var t) ? t : null;

    /// <summary>Merges the in-memory times into the file and writes it when something changed; false
    /// otherwise. A failed write puts the times back on the next pass instead of losing them — the
    /// keys do not carry this state, so nothing else would ever record it again.</summary>
    public bool Flush(ServerPaths paths)
    {
        // The flag is cleared before reading, so a Record that arrives during the write sets it
        // again and is flushed next time.
        if (Interlocked.Exchange(ref dirty, 0) == 0) return false;
        try
        {
            var merged = KeyUsageFile.Read(paths);
            // In-memory times override the file, and ids only in the file are kept. Nothing is
            // ever removed from the file.
            foreach (var (id, time) in lastUsed) merged[id] = time;
            KeyUsageFile.Write(paths, merged);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // Only the listed I/O and JSON errors restore the flag; any other exception propagates
            // and leaves it cleared.
            Volatile.Write(ref dirty, 1);
            return false;
        }
    }
}

/// <summary>key-usage.json: { "<id>": "<UTC time of last use>", ... }.</summary>
public static class KeyUsageFile
{
    public static Dictionary<string, DateTimeOffset> Read(ServerPaths paths)
    {
        var usage = new Dictionary<string, DateTimeOffset>(StringComparer.OrdinalIgnoreCase);
        try
        {
            if (!File.Exists(paths.KeyUsageFile)) return usage;
            // A file that is not a JSON object, such as an array, is treated as empty. Entries
            // that are not parseable time strings are skipped one by one.
            if (JsonNode.Parse(File.ReadAllText(paths.KeyUsageFile)) is not JsonObject root) return usage;
            foreach (var (id, node) in root)
                if (node is JsonValue v && v.TryGetValue<string>(out var text) &&
                    DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var t))
                    usage[id] = t;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // Unreadable: treat as empty and let the next flush rewrite it; the keys are untouched.
        }
        return usage;
    }

    public static void Write(ServerPaths paths, IReadOnlyDictionary<string, DateTimeOffset> usage)
    {
        var root = new JsonObject();
        foreach (var (id, time) in usage.OrderBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase))
            root[id] = time.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
        Platform.UnixSecurity.CreateDirectory(paths.DataDir);
        AtomicFile.Write(paths.KeyUsageFile, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    }
}
