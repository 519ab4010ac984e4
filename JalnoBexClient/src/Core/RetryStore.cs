using JalnoBex.Core;
using JalnoBex.Protocol;

namespace JalnoBex.Client.Core;

/// <summary>
/// Holds retrievable copies of jobs that found no printer.
///
/// A copy is a signed document file written to the retry folder, signed with this PC's
/// local key under the local retry source, so it can be printed later through the
/// ordinary path.
/// </summary>
public sealed class RetryStore : IRetryStore
{
    public RetryStore(string directory, TrustedSourceStore keys)
    {
        _directory = directory;
        _keys = keys;
        _kept = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        _gate = new Lock();
    }

    /// <summary>Where the copies are kept; created only when one is actually written.</summary>
    public string RetryDirectory => Path.Combine(_directory, "retry");

    /// <summary>
    /// Writes a signed copy of the job holding only the documents at the given indexes.
    /// Returns the path of the copy, or null when it could not be written.
    /// </summary>
    public string? Save(JobView job, IReadOnlyList<int> indexes, DateTimeOffset now)
    {
        try
        {
            // The local key is requested with true before anything is written, so a key failure
            // leaves no file behind.
            byte[] key = _keys.LocalKey(true);
            string name = Guid.NewGuid().ToString("D");

            // Each index must be valid for job.Documents; an index out of range throws, and that
            // exception is not caught below.
            var retained = indexes.Select(i => job.Documents[i]).ToList();
            // Signed under the "local-retry" key id, which SignatureChecker accepts without a
            // tenant or environment.
            byte[] package = DocumentWriter.Write(
                Signer.LocalRetry, key, name, now,
                job.Tenant ?? "", job.Environment ?? "",
                job.Printer ?? "", job.Name, retained, job.Watermark, job.Format, job.Company);

            Directory.CreateDirectory(RetryDirectory);
            // Only the first 8 characters of the GUID are used, so two copies could share a name
            // and the later write replaces the earlier.
            string path = Path.Combine(RetryDirectory, "retry-" + name[..8] + ".cprint");
            File.WriteAllBytes(path, package);
            return path;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException)
        {
            return null;
        }
    }

    /// <summary>Remembers a kept copy so it is offered again while it exists.</summary>
    public void NoteKept(string path)
    {
        lock (_gate)
            _kept.Add(path);
    }

    /// <summary>
    /// Every retry copy: the files in the retry folder, oldest first, followed by the
    /// remembered copies that still exist and are not already listed.
    /// </summary>
    public IReadOnlyList<string> Pending()
    {
        var paths = new List<string>();
        try
        {
            // Sorting by last write time puts the oldest copies first, so they are retried first.
            if (Directory.Exists(RetryDirectory))
                paths.AddRange(Directory.GetFiles(RetryDirectory, "*.cprint").OrderBy(File.GetLastWriteTimeUtc));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // unreadable folder: retry this session's copies anyway
        }

        lock (_gate)
        {
            // Copies deleted since they were noted are dropped here, so they are no longer
            // remembered.
            _kept.RemoveWhere(p => !File.Exists(p));
            foreach (string p in _kept)
                if (!paths.Contains(p, StringComparer.OrdinalIgnoreCase))
                    paths.Add(p);
        }
        return paths;
    }

    private string _directory;
    private TrustedSourceStore _keys;
    private readonly HashSet<string> _kept;
    private readonly Lock _gate;
}

/// <summary>
/// Keeps nothing, for processors that run without retry copies.
/// </summary>
public sealed class NullRetryStore : IRetryStore
{
    /// <summary>Keeps nothing; always reports that no copy was written.</summary>
    public string? Save(JobView job, IReadOnlyList<int> indexes, DateTimeOffset now) => null;

    /// <summary>Keeps nothing, so there is nothing to remember.</summary>
    public void NoteKept(string path) { }

    /// <summary>Nothing is ever kept, so there is nothing to offer again.</summary>
    public IReadOnlyList<string> Pending() => Array.Empty<string>();
}
