using System.Collections.Concurrent;

namespace JalnoBex.Client.Core;

/// <summary>
/// Deduplicates files and prints them one at a time.
///
/// Printing is strictly sequential on one worker thread. The directory watcher and a
/// shell file association can announce the same written file several times; a file
/// that is already being printed, or that was handled recently and still carries the
/// same stamp, is not printed again.
/// </summary>
public sealed class PrintDispatcher : IDisposable
{
    /// <summary>The history entry that says a copy of a file that was just handled was ignored.</summary>
    internal const string DuplicateMessage = "Duplicate ignored: this file was just handled.";

    /// <summary>How long a handled file stays recognised as the same print.</summary>
    public static readonly TimeSpan HandledMemory = TimeSpan.FromMinutes(2);

    /// <summary>
    /// How long <see cref="Shutdown" /> waits for the print thread to finish before
    /// cancelling it.
    /// </summary>
    public static readonly TimeSpan ShutdownGrace = TimeSpan.FromMilliseconds(1500);

    /// <summary>What to remember about a file that has been handled.</summary>
    private sealed record Handled(DateTimeOffset At, FileStamp? Stamp, JobOutcome Outcome);

    private readonly JobProcessor _processor;
    private readonly IHistoryLog _history;
    private readonly TimeProvider _time;
    private readonly IFileProbe _probe;
    private readonly BlockingCollection<(string Path, string Key, JobOrigin Origin)> _queue = new();
    private readonly CancellationTokenSource _cts = new();
    private readonly Thread _worker;
    private readonly Lock _gate = new();
    private readonly Dictionary<string, FileStamp?> _active = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Set true by <see cref="Shutdown" /> as its first step, so the worker takes no
    /// further job from the queue.
    /// </summary>
    private volatile bool _stopping;
    private readonly Dictionary<string, Handled> _handled = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _claims = new(StringComparer.OrdinalIgnoreCase);
    private int _shutDown;

    public PrintDispatcher(JobProcessor processor, IHistoryLog history, TimeProvider time, IFileProbe? probe = null)
    {
        _processor = processor;
        _history = history;
        _time = time;
        _probe = probe ?? new DiskFileProbe();
        _worker = new Thread(Work) { IsBackground = true, Name = "JalnoBex worker" };
        _worker.Start();
    }

    /// <summary>True when nothing is printing and nothing is waiting to print.</summary>
    public bool IsIdle
    {
        get { using (_gate.EnterScope()) return _active.Count == 0; }
    }

    public EnqueueResult Enqueue(string path, JobOrigin origin = JobOrigin.Opened)
    {
        // A stopped dispatcher accepts nothing. Checked before anything is recorded.
        if (_queue.IsAddingCompleted)
            return EnqueueResult.Skipped;

        // The key is the file's own name even when a claimed name is announced, so both names
        // count as one file.
        string key = ClaimedFile.OriginalOf(path);
        // The stamp is taken outside the lock; a null stamp makes the file match any earlier
        // stamp.
        FileStamp? stamp = _probe.Stamp(path);
        DateTimeOffset now = _time.GetUtcNow();

        // Decide, and mark the file as active, under one lock.
        string name;
        bool ours;
        using (_gate.EnterScope())
        {
            // Forget files that were handled longer ago than HandledMemory.
            foreach (string stale in _handled.Where(h => now - h.Value.At >= HandledMemory).Select(h => h.Key).ToList())
                _handled.Remove(stale);

            // Stale entries are dropped first, so a file handled exactly HandledMemory ago, 2
            // minutes, is no longer a duplicate.
            if (IsDuplicate(key, stamp, origin))
            {
                // Recorded in the history so the ignored announcement leaves a trace.
                Ignore(key, now);
                return EnqueueResult.Duplicate;
            }

            // Marking the file active inside the same lock as the duplicate check keeps two
            // announcements of one file from both passing.
            _active[key] = stamp;
        }

        name = path;
        if (origin == JobOrigin.Watched && !ClaimedFile.IsClaim(path))
        {
            // Only watched files that are not yet claimed are renamed; on success name holds the
            // claimed path.
            ClaimedFile.ClaimResult claimed = ClaimedFile.TryClaim(path, out name);
            // On failure the active mark is taken back so a later announcement of the same file is
            // not treated as a duplicate.
            if (claimed != ClaimedFile.ClaimResult.Claimed)
            {
                // The file could not be claimed, so nothing is printed for it.
                using (_gate.EnterScope())
                    _active.Remove(key);
                if (claimed == ClaimedFile.ClaimResult.Busy)
                    return EnqueueResult.Busy;
                return EnqueueResult.Skipped;
            }
        }

        ours = ClaimedFile.IsClaim(name);
        // A claim is recorded before queueing so Shutdown can put it back if the worker never
        // reaches it.
        if (ours)
            using (_gate.EnterScope())
                _claims.Add(name);
        try
        {
            _queue.Add((name, key, origin));
        }
        catch (InvalidOperationException)
        {
            // The queue was closed between the check above and this write. What was just
            // recorded is taken back and a claimed file is put back under its own name.
            using (_gate.EnterScope())
            {
                _active.Remove(key);
                _claims.Remove(name);
            }
            if (ours)
                ClaimedFile.Restore(name, 2, 50);
            return EnqueueResult.Skipped;
        }
        return EnqueueResult.Queued;
    }

    public void NoteVanished(string path)
    {
        string key = ClaimedFile.OriginalOf(path);
        DateTimeOffset now = _time.GetUtcNow();
        // Decide and act in one lock.
        using (_gate.EnterScope())
        {
            // Nothing is logged unless the file is printing now or was printed within
            // HandledMemory.
            if (!_active.ContainsKey(key)
                && (!_handled.TryGetValue(key, out var handled)
                    || now - handled.At >= HandledMemory || handled.Outcome != JobOutcome.Printed))
                return;

            Ignore(key, now);
        }
    }

    /// <summary>
    /// Records "answered; prints nothing for it" in the history.
    /// Called with the gate held.
    /// </summary>
    private void Ignore(string key, DateTimeOffset now)
        => _history.Append(new HistoryEntry(now, Guid.Empty, Path.GetFileName(key), null, 0, HistoryKind.Ignored, DuplicateMessage));

    /// <summary>
    /// A file that is already active is always a duplicate. A recently printed file is a
    /// duplicate when its stamp is unchanged or cannot be compared; a recently ignored
    /// file only when it comes from the watcher and its stamp is unchanged or cannot be
    /// compared.
    /// </summary>
    private bool IsDuplicate(string key, FileStamp? stamp, JobOrigin origin)
    {
        if (_active.ContainsKey(key))
            return true;

        if (!_handled.TryGetValue(key, out var handled))
            return false;

        // Without a stamp on either side the file cannot be told apart, so it counts as the same.
        bool sameFile = stamp is null || handled.Stamp is null
                        || stamp.Value == handled.Stamp.Value;

        // A printed file is a duplicate from any origin when the stamps match.
        if (handled.Outcome == JobOutcome.Printed)
            return sameFile;

        // An ignored file is refused again only from the watcher; a file opened by hand gets
        // another attempt.
        return origin == JobOrigin.Watched && sameFile;
    }

    private void Work()
    {
        try
        {
            foreach ((string path, string key, JobOrigin origin) in _queue.GetConsumingEnumerable())
            {
                // Jobs still queued when Shutdown starts are dropped without being processed.
                if (_stopping)
                    break;

                JobResult? result = null;
                try
                {
                    // Cancellation escapes this try and ends the loop through the outer catch.
                    result = _processor.Process(path, origin, _cts.Token);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // The job's identity is unknown after a throw, so the entry carries a
                    // placeholder name; result stays null and the file is not remembered as
                    // handled.
                    _history.Append(new HistoryEntry(
                        _time.GetUtcNow(), Guid.Empty, "(unknown)", null, 0, HistoryKind.Failed, ex.Message));
                }
                finally
                {
                    // A claimed file that is still there is put back under its own name.
                    if (ClaimedFile.IsClaim(path) && File.Exists(path))
                        ClaimedFile.Restore(path, 8, 100);
                }

                using (_gate.EnterScope())
                {
                    _claims.Remove(path);
                    // The stamp recorded at enqueue time is kept, not a fresh one, so a change
                    // made while printing shows up as a different file.
                    FileStamp? enteredStamp = _active.GetValueOrDefault(key);
                    _active.Remove(key);
                    // Only a printed or ignored file is remembered as handled.
                    if (result?.Outcome is JobOutcome.Printed or JobOutcome.Ignored)
                        _handled[key] = new Handled(_time.GetUtcNow(), enteredStamp, result.Outcome);
                }
            }
        }
        catch (OperationCanceledException)
        {
            // shutting down
        }
    }

    /// <summary>Stops the print thread and disposes the dispatcher, giving it the default grace to finish.</summary>
    public void Dispose() => Shutdown(ShutdownGrace);

    /// <summary>
    /// Stops printing: the queue is closed, the worker is given <paramref name="grace" />
    /// to finish and is then cancelled, and any claimed file still recorded is put back
    /// under its own name. Idempotent, and safe to race with <see cref="Enqueue" />.
    /// </summary>
    public void Shutdown(TimeSpan grace)
    {
        // Only the first call proceeds; later or concurrent calls return at once.
        if (Interlocked.Exchange(ref _shutDown, 1) == 1)
            return;

        // Set before closing the queue so the worker stops even if it is already holding a taken
        // item.
        _stopping = true;
        _processor.ShuttingDown = true;
        _queue.CompleteAdding();
        // The print thread cannot wait for itself.
        if (!ReferenceEquals(Thread.CurrentThread, _worker))
            _worker.Join(grace);
        // Cancelled only after the grace, so a job that finishes within it is not interrupted.
        _cts.Cancel();

        // Whatever is still recorded as claimed is put back, so no document is left
        // under its claimed name across a stop.
        string[] claims;
        using (_gate.EnterScope())
            claims = _claims.ToArray();
        // Runs after the worker may have been cancelled, so claims it left behind are restored
        // here.
        foreach (string claim in claims)
            if (ClaimedFile.IsClaim(claim) && File.Exists(claim))
                ClaimedFile.Restore(claim, 2, 50);
    }
}
