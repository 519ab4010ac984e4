using System.Diagnostics;
using Timer = System.Threading.Timer;

namespace JalnoBex.Client.Core;

/// <summary>
/// The silent folder. Watches the user's Downloads folder for <c>.cprint</c> files, decides
/// when one is ready, and hands it to the service. Policy only — the window that hosts it
/// lives in the platform project, so everything here is plain and testable.
/// </summary>
public sealed class DownloadWatcher : IDownloadWatcher, IDisposable
{
    /// <summary>
    /// How far back a scan looks: only files created or last written within this span are
    /// picked up from the folder's listing.
    /// </summary>
    public static readonly TimeSpan StartupWindow = TimeSpan.FromMinutes(10);
    // Coarse safety brake only; never the user-facing policy. Exceeding it records overflow
    // and falls back to directory evidence rather than silently forgetting downloads.
    public const int MaxPending = 64;

    private readonly string _folder;
    // false keeps the file pending so it is tried again on a later pass.
    private readonly Func<string, bool> _handOver;
    private readonly Action<string>? _onGone;
    private readonly IHistoryLog _history;
    private readonly TimeProvider _time;
    private readonly IFileProbe _probe;
    private readonly DownloadReadiness _readiness;
    private readonly TimeSpan _rescanInterval;
    // How many fingerprints to keep; the oldest are forgotten first.
    private readonly int _memoryLimit;
    private readonly Func<int, bool> _isRunningClient;

    // The collections below are guarded by _gate.
    private readonly Lock _gate = new();
    private readonly Dictionary<string, PendingFile> _pending = new(StringComparer.OrdinalIgnoreCase);
    // Recently-seen fingerprints, oldest first.
    private readonly OrderedDictionary<string, FileStamp> _remembered =
        new(StringComparer.OrdinalIgnoreCase);
    // Fingerprints of claims recovered at startup, keyed by the original file name.
    private readonly Dictionary<string, FileStamp> _quiet = new(StringComparer.OrdinalIgnoreCase);
    // Paths whose timeout has already been logged, so each is logged once.
    private readonly HashSet<string> _timedOutLogged = new(StringComparer.OrdinalIgnoreCase);

    private readonly AutoResetEvent _wake = new(false);
    private Thread? _thread;
    private CancellationTokenSource? _cts;
    private FileSystemWatcher? _fsw;
    private Timer? _rescanTimer;
    private volatile bool _rescan;
    private volatile bool _recoverClaims;
    private bool _overflowed;
    private bool _disposed;
    private DateTime _floorUtc = DateTime.MinValue;
    private long _passes;

    public DownloadWatcher(string folder, Func<string, bool> handOver, IHistoryLog history,
        TimeProvider time, IFileProbe? probe = null, Action<string>? onGone = null, TimeSpan? rescanInterval = null,
        int memoryLimit = 1000, TimeSpan? longestWait = null, Func<int, bool>? isRunningClient = null)
    {
        _isRunningClient = isRunningClient ?? ClientProcesses.IsRunningClient;
        _folder = folder;
        _handOver = handOver;
        _onGone = onGone;
        _history = history;
        _time = time;
        _probe = probe ?? new DiskFileProbe();
        _readiness = new DownloadReadiness(_probe, longestWait);
        _rescanInterval = rescanInterval ?? TimeSpan.FromSeconds(30);
        // A limit of zero or less is raised to 1, so at least the latest fingerprint is kept.
        _memoryLimit = Math.Max(1, memoryLimit);
    }

    /// <summary>How many passes the thread has made — the harness polls this instead of sleeping.</summary>
    internal long Passes => Interlocked.Read(ref _passes);

    /// <summary>
    /// Read under the same lock that <see cref="Start"/> and <see cref="Stop"/> write, so a
    /// caller on another thread sees a consistent state.
    /// </summary>
    public bool IsRunning { get { lock (_gate) return _thread is not null; } }

    /// <summary>
    /// Begin watching. The folder's current contents are checked once, right away, so a
    /// download that finished before the app was started is not missed — the user turned
    /// receiving printing on and expects the file they already downloaded.
    /// </summary>
    public void Start() => Start(scanExisting: true);

    /// <summary>
    /// Begin watching without the startup scan. Whatever is already sitting in the folder
    /// is left alone; only downloads from here on are picked up.
    /// </summary>
    public void StartWithoutScan() => Start(scanExisting: false);

    /// <summary>
    /// Switch receiving on or off. Switching on does not pick up files already in the folder.
    /// </summary>
    public void SetEnabled(bool on)
    {
        if (on)
        {
            StartWithoutScan();
            return;
        }
        Stop();
    }

    private void Start(bool scanExisting)
    {
        lock (_gate)
        {
            if (_thread is not null || _disposed) return;
            _cts = new CancellationTokenSource();
            var token = _cts.Token;
            // A start without scan sets the floor to now, so ScanRecent skips anything written
            // before this moment, even within the startup window.
            _floorUtc = scanExisting ? DateTime.MinValue : _time.GetUtcNow().UtcDateTime;
            _rescan = scanExisting;
            // The one time the watcher looks at leftover claims: at startup, after a crash
            // or reinstall. Later rescans leave claims alone.
            _recoverClaims = scanExisting;
            _thread = new Thread(() => Loop(token)) { IsBackground = true, Name = "JalnoBex download watcher" };
            _thread.Start();
        }
        TryAttach();
        // Change notifications are not delivered reliably on a network share, and a watcher stops
        // for good when its folder is removed, so the folder is safety-rescanned on a timer,
        // watcher or not.
        _rescanTimer = new Timer(_ => { _rescan = true; Wake(); }, null, _rescanInterval, _rescanInterval);
        Wake(); // pick up the files already waiting
    }

    /// <summary>
    /// Turn the watcher off. Idempotent and safe from any thread. Everything found but not
    /// yet sent is abandoned: with receiving printing off the user has said no. The file
    /// stays in the folder.
    /// </summary>
    public void Stop()
    {
        Thread thread;
        CancellationTokenSource? cts;
        lock (_gate)
        {
            var current = _thread;
            if (current is null) return;
            _thread = null;
            cts = _cts; _cts = null;
            cts?.Cancel();
            _pending.Clear();
            // The recovery fingerprints are cleared along with pending files. A later start
            // without scan does not recover claims again.
            _quiet.Clear();
            _overflowed = false;
            thread = current;
        }
        _rescanTimer?.Dispose(); _rescanTimer = null;
        Detach();
        Wake(); // unblock the thread so it exits promptly
        // Stopping from the watcher's own thread cannot join it; that thread sees the
        // cancellation and leaves its loop without waiting on the token again.
        if (ReferenceEquals(thread, Thread.CurrentThread) || thread.Join(TimeSpan.FromSeconds(2)))
            cts?.Dispose(); // a thread still running owns the token until it actually ends
    }

    public void Dispose()
    {
        // Setting the flag under the lock before Stop means a Start that races with Dispose sees
        // it and refuses to spawn a new thread.
        lock (_gate) _disposed = true;
        Stop();
        _wake.Dispose();
    }

    private void Wake()
    {
        // Wake can be called by a timer or a watcher event after Dispose has closed the event
        // handle. That case is ignored.
        try { _wake.Set(); } catch (ObjectDisposedException) { }
    }

    private void TryAttach()
    {
        lock (_gate)
        {
            if (_fsw is not null || _thread is null) return;
            try
            {
                if (!Directory.Exists(_folder)) return;
                var w = new FileSystemWatcher(_folder, "*")
                {
                    IncludeSubdirectories = false,
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
                    InternalBufferSize = 64 * 1024,
                };
                w.Created += (_, e) => Candidate(e.FullPath);
                w.Changed += (_, e) => Candidate(e.FullPath);
                w.Renamed += (_, e) => Candidate(e.FullPath);
                w.Error += (_, _) => { _rescan = true; Wake(); }; // buffer overflow: rescan instead
                w.EnableRaisingEvents = true;
                _fsw = w;
            }
            catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException or PlatformNotSupportedException)
            {
                // No watcher — the folder is missing, a drive is gone, or the platform
                // refuses. The rescan timer still picks files up, so receiving keeps
                // working without live detection.
                _fsw = null;
            }
        }
    }

    private void Detach()
    {
        FileSystemWatcher? w;
        lock (_gate) { w = _fsw; _fsw = null; }
        w?.Dispose();
    }

    private static bool IsPrintFile(string path) =>
        path.EndsWith(".cprint", StringComparison.OrdinalIgnoreCase) && !ClaimedFile.IsRefusedName(path);

    /// <summary>
    /// First startup only. Remembers the fingerprint of a recovered claim under the
    /// original file name, so a change event for the unchanged file is not taken as new.
    /// </summary>
    private void NoteRecovering(string claimed)
    {
        var stamp = _probe.Stamp(claimed);
        if (stamp is null) return;
        lock (_gate) _quiet[ClaimedFile.OriginalOf(claimed)] = stamp.Value;
    }

    private void Candidate(string path, bool fromScan = false)
    {
        if (!IsPrintFile(path)) return;
        var stamp = _probe.Stamp(path);
        var track = false;
        lock (_gate)
        {
            // Ignoring a path that is already pending keeps repeated change events from resetting
            // its readiness clock.
            if (_thread is null || _pending.ContainsKey(path)) return;
            // A recovered file that has not changed since recovery is picked up only by a
            // scan; a change event with the same size and time is ignored.
            if (!fromScan && stamp is not null && _quiet.TryGetValue(path, out var recovered)
                && stamp.Value.Length == recovered.Length && stamp.Value.TimeUtc == recovered.TimeUtc)
                return;
            // Fingerprint rather than a bare name: a file that reuses the name with new
            // contents is still picked up.
            if (stamp is not null && _remembered.TryGetValue(path, out var seen)
                && stamp.Value.Length == seen.Length && stamp.Value.TimeUtc == seen.TimeUtc)
                return;
            // Over the cap, the path is not tracked. The overflow flag makes a later full scan
            // find it again.
            if (_pending.Count >= MaxPending) { _overflowed = true; return; }
            _pending[path] = new PendingFile(path, Environment.TickCount64);
            track = true;
        }
        if (track) Wake();
    }

    private void Remember(string path, FileStamp stamp)
    {
        lock (_gate)
        {
            // Removing the key first and then re-adding it moves the path to the newest end.
            // Eviction from index 0 then drops the least recently remembered entry.
            _remembered.Remove(path);
            _remembered[path] = stamp;
            while (_remembered.Count > _memoryLimit) _remembered.RemoveAt(0);
        }
    }

    private void ScanRecent()
    {
        // Only files created or written within the startup window are candidates; no file
        // count limits the scan. MaxPending remains the coarse brake: a pass above it records
        // overflow and the folder is scanned again once the pending list has drained.
        var cutoff = _time.GetUtcNow().UtcDateTime - StartupWindow;
        // After a start without scan, nothing older than that start is picked up.
        if (_floorUtc > cutoff) cutoff = _floorUtc;
        try
        {
            if (!Directory.Exists(_folder)) return;
            foreach (var path in Directory.EnumerateFiles(_folder, "*.cprint", SearchOption.TopDirectoryOnly))
            {
                if (!IsPrintFile(path)) continue;
                var info = new FileInfo(path);
                if (!info.Exists) continue;
                // A file is skipped only when both its creation time and its last write time are
                // older than the cutoff. A copied-in file with an old write time but a fresh
                // creation time still counts.
                if (info.CreationTimeUtc < cutoff && info.LastWriteTimeUtc < cutoff) continue;
                Candidate(path, fromScan: true);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* next rescan */ }
    }

    private void Loop(CancellationToken ct)
    {
        var waits = new[] { _wake, ct.WaitHandle };
        var interval = (long)DownloadReadiness.CheckInterval.TotalMilliseconds;
        while (!ct.IsCancellationRequested)
        {
            int wait;
            lock (_gate)
            {
                if (_pending.Count == 0) wait = -1;
                else
                {
                    var now = Environment.TickCount64;
                    // Sleep until the earliest pending file is due for its next check, but never
                    // more than one check interval. A file that has never been checked counts as
                    // due now (0 ms). Example: a 500 ms interval, last checked at 10,000 and now
                    // 10,200 gives a wait of 300 ms. With nothing pending, -1 waits until a wake
                    // or a cancellation.
                    wait = (int)Math.Clamp(_pending.Values.Min(p =>
                        p.LastCheckMs == long.MinValue ? 0 : p.LastCheckMs + interval - now), 0, interval);
                }
            }
            // Index 1 is the cancellation handle. A wake on index 0, or a timeout, falls through
            // to a pass.
            if (WaitHandle.WaitAny(waits, wait) == 1) return; // cancelled
            Interlocked.Increment(ref _passes);
            if (_rescan)
            {
                _rescan = false;
                // After a watcher error or a removed folder, a new watcher is attached here once the
                // folder is reachable again, in place of the old one.
                Detach();
                TryAttach(); // the watcher object rearms nothing itself once it errors or loses the queue
                if (_recoverClaims)
                {
                    _recoverClaims = false;
                    // This runs before ScanRecent, so the fingerprints of recovered claims are
                    // noted before the scan meets the same files.
                    ClaimRecovery.Recover(_folder, _isRunningClient, beforeRestore: NoteRecovering);
                }
                ScanRecent();
            }
            CheckPending(ct, interval);
        }
    }

    private void CheckPending(CancellationToken ct, long interval)
    {
        var now = Environment.TickCount64;
        List<PendingFile> todo;
        lock (_gate)
            todo = _pending.Values.Where(p => p.LastCheckMs == long.MinValue || now - p.LastCheckMs >= interval).ToList();
        foreach (var file in todo)
        {
            if (ct.IsCancellationRequested) return;
            switch (_readiness.Check(file, now))
            {
                case Readiness.TimedOut:
                    Remove(file);
                    TimedOut(file);
                    break;
                case Readiness.Gone:
                    Remove(file);
                    if (ct.IsCancellationRequested) return;
                    _onGone?.Invoke(file.Path);
                    break;
                case Readiness.Ready:
                    // The stamp is taken before the hand-over, so the remembered fingerprint
                    // matches the contents that were read. If the file is rewritten later with a
                    // new size or time, it is picked up as new.
                    var stamp = _probe.Stamp(file.Path); // snapshot what was read
                    if (ct.IsCancellationRequested) return;
                    if (stamp is not null) Remember(file.Path, stamp.Value);
                    // A false result leaves the entry pending, and it is checked again after one
                    // interval. The fingerprint is already remembered, but the pending check in
                    // Candidate comes first, so retries still happen.
                    if (Deliver(file.Path)) Remove(file); // otherwise kept and retried later
                    break;
            }
        }
        lock (_gate)
        {
            // After an overflow, rescan the folder only once the pending list has fully drained.
            // That way the downloads that were turned away are recovered from the directory
            // instead of lost.
            if (!(_overflowed && _pending.Count == 0)) return;
            _overflowed = false;
        }
        ScanRecent();
    }

    private void TimedOut(PendingFile file)
    {
        var stamp = _probe.Stamp(file.Path);
        if (stamp is not null) Remember(file.Path, stamp.Value);
        bool log;
        // HashSet.Add returns false for a path that was already logged. A file that times out
        // again on a later pass therefore writes at most one history entry.
        lock (_gate) log = _timedOutLogged.Add(file.Path);
        if (log) _history.Append(new HistoryEntry(_time.GetUtcNow(), Guid.Empty, Path.GetFileName(file.Path), null, 0, HistoryKind.Ignored,
            "The download did not finish within 2 minutes. The file was left alone."));
    }

    private void Remove(PendingFile file)
    {
        lock (_gate) _pending.Remove(file.Path);
    }

    private bool Deliver(string path)
    {
        try { return _handOver(path); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A failed hand-over is recorded with its reason and the file is dropped from
            // the pending list; it stays in the folder.
            _history.Append(new HistoryEntry(_time.GetUtcNow(), Guid.Empty, Path.GetFileName(path), null, 0, HistoryKind.Failed, ex.Message));
            // Returning true removes the file from pending. A hand-over that throws is therefore
            // not retried, unlike one that returns false.
            return true;
        }
    }
}
