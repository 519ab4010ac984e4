using System.ComponentModel;
using System.Diagnostics;

namespace JalnoBex.Client.Core;

/// <summary>
/// Restores claims whose owner is gone, so their files become visible to the next sweep again.
/// </summary>
public static class ClaimRecovery
{
    /// <summary>How old a claim of another machine or user must be before it counts as abandoned.</summary>
    public static readonly TimeSpan StaleAfter = JobProcessor.DefaultPrintTimeLimit + TimeSpan.FromMinutes(10);

    public static IReadOnlyList<string> Recover(
        string folder,
        Func<int, bool> isRunningClient,
        DateTimeOffset? now = null,
        string? identity = null,
        TimeSpan? staleAfter = null,
        int? ownPid = null,
        DateTimeOffset? processStart = null,
        Action<string>? beforeRestore = null,
        bool? networkFolder = null)
    {
        var restored = new List<string>();
        var at = now ?? DateTimeOffset.UtcNow;
        var ownIdentity = identity ?? ClaimedFile.Identity;
        var staleAge = staleAfter ?? StaleAfter;
        var pid = ownPid ?? Environment.ProcessId;
        var started = processStart ?? ProcessStart();
        var network = networkFolder ?? IsNetworkFolder(folder);
        try
        {
            if (!Directory.Exists(folder)) return restored;
            foreach (var path in Directory.EnumerateFiles(folder, "*.cprint.printing-*", SearchOption.TopDirectoryOnly))
            {
                var info = ClaimedFile.Describe(path);
                if (info is null) continue;

                bool abandoned;
                // An unstamped claim on a local folder is treated as this machine's, because on a
                // network share it could come from any machine.
                if (info.Identity == ownIdentity || (info.Identity is null && !network))
                {
                    // Claims of this machine and user are judged by their process. The own pid with a claim from before
                    // this process started belongs to an earlier run that happened to have the same pid.
                    var earlierRun = info.Pid == pid && info.ClaimedAt is { } stamped && stamped.AddSeconds(2) < started;
                    abandoned = earlierRun || !IsRunning(isRunningClient, info.Pid);
                }
                else
                {
                    // Processes of other machines or users cannot be seen, so only age counts.
                    var claimedAt = info.ClaimedAt ?? SafeWriteTime(path);
                    abandoned = at - claimedAt >= staleAge;
                }

                if (!abandoned) continue;
                beforeRestore?.Invoke(path);
                // Three attempts keep the sweep short, and a failed restore is tried again on the
                // next sweep.
                var result = ClaimedFile.Restore(path, 3, 100);
                // A result that is still a claim name means no rename took place.
                if (!ClaimedFile.IsClaim(result)) restored.Add(result);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A folder that cannot be listed has nothing more to recover in this sweep.
        }
        return restored;
    }

    public static bool IsNetworkFolder(string folder)
    {
        if (folder.StartsWith(@"\\", StringComparison.Ordinal)) return true;
        try
        {
            var root = Path.GetPathRoot(folder);
            return !string.IsNullOrEmpty(root) && new DriveInfo(root).DriveType == DriveType.Network;
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    private static bool IsRunning(Func<int, bool> isRunningClient, int pid)
    {
        try
        {
            return isRunningClient(pid);
        }
        catch (Exception)
        {
            // If the check itself fails, the claim is treated as live, so it is left in place
            // rather than taken over.
            return true;
        }
    }

    private static DateTimeOffset SafeWriteTime(string path)
    {
        try
        {
            return File.GetLastWriteTimeUtc(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return DateTimeOffset.UtcNow;
        }
    }

    private static DateTimeOffset ProcessStart()
    {
        try
        {
            using var process = Process.GetCurrentProcess();
            return process.StartTime.ToUniversalTime();
        }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception)
        {
            // MinValue makes every own-pid claim look newer than the start, so no claim counts as
            // an earlier run.
            return DateTimeOffset.MinValue;
        }
    }
}
