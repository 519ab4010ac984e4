using System.Text.RegularExpressions;

namespace JalnoBex.Client.Core;

/// <summary>
/// Exclusive claiming of a delivered job file before printing it.
///
/// A short-lived lock file next to the job guards a rename to a claim name that carries the claiming
/// process id, a per-user identity, the claim time and a random suffix. Only one process can win that
/// rename. A claim that cannot be printed is restored to its original name. When the original name is
/// taken, it goes to a <c>.refused.cprint</c> sibling instead.
/// </summary>
public static class ClaimedFile
{
    private const string CprintExtension = ".cprint";

    /// <summary>A stable short hash of machine and user, written into every claim name.</summary>
    public static string Identity { get; } = ComputeIdentity(Environment.MachineName, UserId());

    /// <summary>
    /// A lock older than this is treated as abandoned by a process that exited without releasing it, and may
    /// be taken over.
    /// </summary>
    public static TimeSpan StaleLockAge { get; } = TimeSpan.FromMinutes(1);

    private static string UserId()
    {
        try
        {
            return (OperatingSystem.IsWindows() ? System.Security.Principal.WindowsIdentity.GetCurrent().User?.Value : null)
                ?? Environment.UserName;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException)
        {
            return Environment.UserName;
        }
    }

    /// <summary>
    /// The machine name is upper-cased so case differences in it give the same identity, while the
    /// user part is hashed as given. Only the first 8 hex digits of the SHA-256 are kept, which is
    /// exactly what the claim-name pattern accepts for the id group.
    /// </summary>
    public static string ComputeIdentity(string machine, string user)
        => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
                System.Text.Encoding.UTF8.GetBytes(machine.ToUpperInvariant() + "|" + user)))
            [..8].ToLowerInvariant();

    /// <summary>
    /// The time is written as 8 lowercase hex digits of Unix seconds, for example 1700000000
    /// becomes 6553f100. The random part is 12 hex digits, so the whole name matches ClaimName.
    /// </summary>
    public static string NameFor(string original, int pid, string identity, DateTimeOffset at, string? random = null)
        => $"{original}.printing-{pid}-{identity}-{at.ToUnixTimeSeconds():x8}-{random ?? Guid.NewGuid().ToString("N")[..12]}";

    public static bool IsClaim(string path) => ClaimName.IsMatch(path);

    /// <summary>Everything the claim-name shape says about a claimed file, without touching the disk.</summary>
    public static ClaimInfo? Describe(string path)
    {
        // The id and time groups are optional together, so a name without them still parses, and
        // Identity and ClaimedAt come back as null.
        var m = ClaimName.Match(path);
        if (!m.Success || !int.TryParse(m.Groups["pid"].Value, out var pid)) return null;
        return new ClaimInfo(
            pid,
            m.Groups["id"].Success ? m.Groups["id"].Value : null,
            m.Groups["ts"].Success ? DateTimeOffset.FromUnixTimeSeconds(Convert.ToInt64(m.Groups["ts"].Value, 16)) : null);
    }

    public sealed record ClaimInfo(int Pid, string? Identity, DateTimeOffset? ClaimedAt);

    /// <summary>
    /// Takes over a lock only if it is stale: the old lock is deleted and a new one is created exclusively,
    /// so of two processes that try at the same time only one can create it. The new lock is opened for
    /// deletion-on-close, so the disk entry goes when its handle does.
    /// </summary>
    private static FileStream? TakeOverStaleLock(string path)
    {
        var lockPath = LockName(path);
        try
        {
            // An existing lock that is younger than StaleLockAge means another claimer is active,
            // so no takeover happens.
            if (DateTime.UtcNow - File.GetCreationTimeUtc(lockPath) < StaleLockAge) return null;
            // A fresh lock belongs to a live claimer and is left alone; only a stale one is removed.
            File.Delete(lockPath);
            // CreateNew fails if a rival recreated the lock after the delete, so at most one of
            // the racing processes gets a handle.
            return new FileStream(lockPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>The original file name behind a claim, or the path itself when it is not a claim.</summary>
    public static string OriginalOf(string path)
    {
        var m = ClaimName.Match(path);
        return m.Success ? m.Groups["orig"].Value : path;
    }

    /// <summary>Whether a path bears a name Restore gives a refused claim.</summary>
    public static bool IsRefusedName(string path) => RefusedName.IsMatch(path);

    private static string LockName(string path) => path + ".claiming";

    public static ClaimResult TryClaim(string path, out string claimed)
    {
        // The claim name is built before locking so that the pid and time describe this attempt.
        // Another process's lock never sees this name.
        claimed = NameFor(path, Environment.ProcessId, Identity, DateTimeOffset.UtcNow);
        FileStream? guardian = null;
        try
        {
            try
            {
                // CreateNew is the mutual exclusion. A second claimer gets an IOException and goes
                // to the stale-lock path.
                guardian = new FileStream(LockName(path), FileMode.CreateNew, FileAccess.Write,
                    FileShare.None, 1, FileOptions.DeleteOnClose);
            }
            catch (DirectoryNotFoundException)
            {
                // The folder vanished between the caller's existence check and here: a missing file, not a
                // rejected job.
                return ClaimResult.Gone;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // When the lock cannot be created but the job is gone, the job was already claimed
                // or removed, not contended.
                if (!File.Exists(path)) return ClaimResult.Gone;
                // Another claimer holds the lock unless it is stale, in which case it is taken over.
                guardian = TakeOverStaleLock(path);
                if (guardian is null) return ClaimResult.Busy;
            }
            // The job is checked again under the lock because another claimer may have renamed it
            // before this lock was created.
            if (!File.Exists(path)) return ClaimResult.Gone;

            try { File.Move(path, claimed); return ClaimResult.Claimed; }
            catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
            { return ClaimResult.Gone; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            { return File.Exists(path) ? ClaimResult.Busy : ClaimResult.Gone; }
        }
        finally
        { guardian?.Dispose(); }
    }

    public enum ClaimResult { Claimed, Gone, Busy }

    /// <summary>
    /// Best-effort rename of a claimed file back to its original name. When that name cannot be used, the
    /// claim goes to a <c>.refused.cprint</c> sibling, and then to numbered ones. Returns the new path.
    /// When no rename succeeds, or the claim has vanished, it returns the claim path itself.
    /// </summary>
    public static string Restore(string claimed, int attempts = 8, int firstDelayMs = 100)
    {
        if (!IsClaim(claimed) || !File.Exists(claimed)) return claimed;
        var basePath = OriginalOf(claimed);
        // Names explicitly, not by stripping twice: the original already ends in the .cprint extension.
        var stem = basePath[..^CprintExtension.Length];
        List<string> targets =
        [
            basePath,
            stem + ".refused.cprint",
            // Past that, numbered siblings 2 to 9; if all are taken the claim keeps its own name.
            .. Enumerable.Range(2, 8).Select(i => $"{stem}.refused-{i}{CprintExtension}"),
        ];

        // A rename refused for a moment, for example by a scanner still holding the file, is retried with a
        // growing delay before giving up.
        var delay = firstDelayMs;
        for (var attempt = 0; attempt < attempts; attempt++)
        {
        foreach (var target in targets)
        {
            // Targets are tried in order, so the original name is preferred and a refused sibling
            // is used only when that name is taken.
            try { File.Move(claimed, target); return target; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // If the claim vanished, there is nothing left to restore, so the claim path is
                // returned unchanged.
                if (!File.Exists(claimed)) return claimed;
            }
        }
            if (attempt < attempts - 1)
            {
                Thread.Sleep(delay);
                // The delay doubles up to a cap of 2000 ms, for example 100, 200, 400 and so on.
                delay = Math.Min(delay * 2, 2000);
            }
        }
        return claimed;
    }

    /// <summary>
    /// The pattern is case-insensitive, so the hex groups also match upper-case digits.
    /// </summary>
    private static readonly Regex ClaimName = new(@"^(?<orig>.+\.cprint)\.printing-(?<pid>\d+)(?:-(?<id>[0-9a-f]{8})-(?<ts>[0-9a-f]{8}))?-[0-9a-f]{12}$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    private static readonly Regex RefusedName = new(@"\.refused(-\d+)?\.cprint$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
}
