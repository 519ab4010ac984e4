using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using JalnoBex.Server.Platform;

namespace JalnoBex.Server.Security;

/// <summary>What a redeemed pairing code grants: the queues the new key may use and the label it was created with.</summary>
public sealed record PairingGrant(string CodeId, string? Label, IReadOnlyList<string> Queues);

/// <summary>How a pairing code is written and read back.</summary>
public static class PairingCodes
{
    /// <summary>Crockford's base-32 letters: no I, L, O or U, so nothing is misread aloud.</summary>
    internal const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

    /// <summary>12 characters of 5 bits each: 60 bits.</summary>
    internal const int Length = 12;

    internal static string New() => new(RandomNumberGenerator.GetItems<char>(Alphabet, Length));

    /// <summary>The code in groups of four for reading aloud, e.g. <c>7KQ2-M9XD-4HPB</c>.</summary>
    public static string Format(string code) => string.Join("-", code.Chunk(4).Select(c => new string(c)));

    /// <summary>The bare code from what a person typed (separators, spaces and case ignored); null when it cannot be a code.</summary>
    internal static string? Normalize(string? typed)
    {
        var code = new string((typed ?? "").Where(c => c != '-' && !char.IsWhiteSpace(c)).ToArray()).ToUpperInvariant();
        return code.Length == Length && code.All(Alphabet.Contains) ? code : null;
    }

    internal static string Hash(string code) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(code)));
}

/// <summary>
/// One-time pairing codes, kept in the data folder as hashes only. The service redeems them and the
/// command line creates them, so every change happens under a lock file both processes take.
/// </summary>
public sealed class PairingStore(ServerPaths paths, TimeProvider time)
{
    private static readonly object Gate = new();
    private static readonly TimeSpan LockWait = TimeSpan.FromSeconds(10);

    private sealed record Entry(string Id, string Hash, List<string> Queues, string? Label, DateTimeOffset ValidUntil);

    /// <summary>Stores a new code; throws <see cref="PairingStoreException"/> when <paramref name="maxOutstanding"/> unexpired codes already exist.</summary>
    public (string Code, string CodeId, DateTimeOffset ValidUntil) Create(IReadOnlyList<string> queues, string? label, TimeSpan lifetime, int maxOutstanding) =>
        WithLock(() =>
        {
            var entries = Load();
            if (entries.Count >= maxOutstanding)
                throw new PairingStoreException($"There are already {entries.Count} unused pairing codes (Pairing:MaxOutstandingCodes is {maxOutstanding}). " +
                    "Use one or wait until one expires.");
            var code = PairingCodes.New();
            var entry = new Entry(Convert.ToHexString(RandomNumberGenerator.GetBytes(4)).ToLowerInvariant(), PairingCodes.Hash(code),
                [.. queues], label, time.GetUtcNow() + lifetime);
            Save([.. entries, entry]);
            return (code, entry.Id, entry.ValidUntil);
        });

    /// <summary>
    /// The grant of a valid code, or null for a missing, malformed, expired or used one. The code is
    /// consumed only when <paramref name="accept"/> returns true; otherwise it stays redeemable.
    /// </summary>
    public PairingGrant? Redeem(string? code, Func<PairingGrant, bool> accept)
    {
        if (PairingCodes.Normalize(code) is not { } bare)
            return null;
        var hash = PairingCodes.Hash(bare);
        return WithLock(() =>
        {
            var entries = Load();
            var entry = entries.FirstOrDefault(e => e.Hash == hash);
            if (entry is null)
                return null;
            var grant = new PairingGrant(entry.Id, entry.Label, entry.Queues);
            if (!accept(grant))
                return null;
            entries.Remove(entry);
            Save(entries);
            return grant;
        });
    }

    /// <summary>Runs <paramref name="action"/> while holding the lock file, which the service and the command line share.</summary>
    public T WithLock<T>(Func<T> action)
    {
        lock (Gate)
        {
            using var held = AcquireLockFile();
            return action();
        }
    }

    /// <summary>Changes whenever the codes change (the file's write time), in this process or another.</summary>
    public long Generation() => File.GetLastWriteTimeUtc(paths.PairingFile).Ticks;

    private FileStream AcquireLockFile()
    {
        // Real time, not the injected clock: the wait is for another process, whatever the clock says.
        var deadline = Environment.TickCount64 + (long)LockWait.TotalMilliseconds;
        try
        {
            UnixSecurity.CreateDirectory(paths.DataDir);
            while (true)
            {
                try
                {
                    return new FileStream(paths.PairingLockFile, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                }
                catch (IOException) when (Environment.TickCount64 < deadline)
                {
                    Thread.Sleep(50);
                }
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            throw new PairingStoreException($"Could not lock {paths.PairingLockFile}: {e.Message}", e);
        }
    }

    /// <summary>The unexpired codes; expired ones are left out and so dropped by the next save.</summary>
    private List<Entry> Load()
    {
        try
        {
            if (!File.Exists(paths.PairingFile))
                return [];
            var now = time.GetUtcNow();
            return (JsonSerializer.Deserialize<List<Entry>>(File.ReadAllText(paths.PairingFile)) ?? [])
                .Where(e => e.ValidUntil > now).ToList();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            throw new PairingStoreException($"Could not read {paths.PairingFile}: {e.Message}", e);
        }
    }

    private void Save(List<Entry> entries)
    {
        try
        {
            AtomicFile.Write(paths.PairingFile, JsonSerializer.Serialize(entries));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            throw new PairingStoreException($"Could not write {paths.PairingFile}: {e.Message}", e);
        }
    }
}
