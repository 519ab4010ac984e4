namespace JalnoBex.Client.Core;

/// <summary>
/// Whether a freshly appeared file can still be a transfer in progress, isolated from the clock
/// and the filesystem so the readiness rule is testable without either.
///
/// A file with a known partial-download suffix, or with a <c>.part</c> sibling, is still downloading.
/// Otherwise, a file is ready once its size is non-zero and unchanged since the previous check and it can
/// be opened without a writer. The open test runs last. A file that does not become ready within the longest
/// wait is given up on.
///
/// Freshness is judged by elapsed time alone, not by the file's timestamps.
/// </summary>
public interface IFileProbe
{
    bool Exists(string path);
    long Length(string path);
    /// <summary>Whether the file can be opened for read without asking anyone else to let it go.</summary>
    bool OpensWithoutWriter(string path);
    /// <summary>A change marker that catches same-size rewrites; null when the file cannot be inspected.</summary>
    FileStamp? Stamp(string path);
}

public sealed class DiskFileProbe : IFileProbe
{
    public bool Exists(string path) => File.Exists(path);
    public long Length(string path)
    {
        // Returns -1 on error, which never counts as stable because stability needs a length above
        // zero.
        try { return new FileInfo(path).Length; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return -1; }
    }
    public FileStamp? Stamp(string path)
    {
        try
        {
            var info = new FileInfo(path);
            return info is { Exists: true } ? new FileStamp(info.Length, info.LastWriteTimeUtc) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    public bool OpensWithoutWriter(string path)
    {
        try
        {
            // Share.Read refuses writers, not readers: another reader holding the file does not block it.
            using var _ = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }
}

public sealed class PendingFile(string path, long startedMs)
{
    public string Path { get; } = path;
    public long StartedMs { get; } = startedMs;
    /// <summary>
    /// MinValue marks a file that has never been checked. LastLength starts at -1, so the first
    /// check can never be Ready.
    /// </summary>
    public long LastCheckMs { get; set; } = long.MinValue;
    public long LastLength { get; set; } = -1;
}

public sealed class DownloadReadiness(IFileProbe probe, TimeSpan? longestWait = null)
{
    private static readonly string[] PartialSuffixes =
        [".crdownload", ".part", ".partial", ".download", ".tmp"];

    /// <summary>How often a pending file is re-examined.</summary>
    public static readonly TimeSpan CheckInterval = TimeSpan.FromMilliseconds(500);

    // How long a file may stay unready before it is given up on.
    public static readonly TimeSpan LongestWait = TimeSpan.FromMinutes(2);

    public static bool HasPartialSuffix(string path) =>
        PartialSuffixes.Any(s => path.EndsWith(s, StringComparison.OrdinalIgnoreCase));

    public Readiness Check(PendingFile file, long nowMs)
    {
        file.LastCheckMs = nowMs;

        if (!probe.Exists(file.Path)) return Readiness.Gone;

        var readable = false;
        // A partial suffix or a .part sibling means a transfer is still in progress, so only the
        // timeout applies.
        if (!HasPartialSuffix(file.Path) && !probe.Exists(file.Path + ".part"))
        {
            var length = probe.Length(file.Path);
            // Readiness needs two checks in a row with the same non-zero length, for example 0
            // then 5000 then 5000, which is ready on the third.
            var stable = length > 0 && length == file.LastLength;
            file.LastLength = length;
            // The open test runs last, and only on a stable, non-empty file.
            readable = stable && probe.OpensWithoutWriter(file.Path);
        }
        else
        {
            // Resetting the length forces two fresh equal readings once the partial marker
            // disappears.
            file.LastLength = -1;
        }

        if (readable) return Readiness.Ready;

        var waited = nowMs - file.StartedMs;
        // With the default wait, a file still unready 120000 ms after StartedMs is reported as
        // TimedOut.
        return waited < (long)(longestWait ?? LongestWait).TotalMilliseconds
            ? Readiness.Waiting
            : Readiness.TimedOut;
    }
}
