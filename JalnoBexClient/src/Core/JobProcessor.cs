using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using JalnoBex.Core;
using JalnoBex.Pdf;
using Timer = System.Threading.Timer;

namespace JalnoBex.Client.Core;

public sealed class JobProcessor(
    Func<ClientSettings> settings,
    IPrinterCatalog catalog,
    IPdfPrinter printer,
    IConfirmation confirmation,
    INotifier notifier,
    IHistoryLog history,
    ISeenJobs seen,
    TimeProvider time,
    ISourceKeys sourceKeys,
    IRetryStore retries)
{
    // The message of a document skipped because it printed before.
    private const string AlreadyPrinted = "Already printed.";

    /// <summary>
    /// The refusal shown for a file that was not opened by the user and
    /// carries no verified signature.
    /// </summary>
    internal const string UnsignedNotForPickedUpFiles =
        "This file was not sent by a Business Central you have connected to this PC. In Business Central, choose Connect This PC (Anslut den här datorn) on the Cloud Printers page (Molnskrivare). Open the file yourself to print it.";

    /// <summary>
    /// The explanation that goes with such a refusal in History.
    /// </summary>
    private const string UnsignedNotForPickedUpFilesDetail =
        "Files picked up from the Downloads folder or started by a link print only with a verified signature, even when unsigned documents are allowed.";

    /// <summary>
    /// The deadline that turns a print which never comes back into a failure
    /// the tray menu's retry entry can pick up.
    /// </summary>
    public static readonly TimeSpan DefaultPrintTimeLimit = TimeSpan.FromMinutes(20);

    /// <summary>The grace a printing token gets to stop before the loop moves on.</summary>
    private static readonly TimeSpan CancelGrace = TimeSpan.FromSeconds(5);

    private readonly Lock _toastGate = new();
    private long _toastWindowStartMs = long.MinValue;
    private int _toastsInWindow;
    private int _suppressedToasts;
    private Timer? _toastFlush;

    /// <summary>
    /// Set while the client shuts down: from then on every notification is dropped.
    /// </summary>
    public volatile bool ShuttingDown;

    /// <summary>
    /// Five refusals inside half a minute get their own toasts; the rest of a
    /// watched-folder flood collapses into one summary toast.
    /// </summary>
    internal const int WatchedToastBurst = 5;
    internal TimeSpan WatchedToastWindow { get; set; } = TimeSpan.FromSeconds(30);

    private INotifier? _toasts;

    private INotifier Toasts => _toasts ??= new GatedNotifier(notifier, () => ShuttingDown);

    /// <summary>
    /// How long a driver call may take before the client walks away from it.
    /// Zero or less disables the limit.
    /// </summary>
    internal TimeSpan PrintTimeLimit { get; set; } = DefaultPrintTimeLimit;

    // Printings that were abandoned at their deadline, by document and by
    // printer name; neither is started again while one is still running.
    private readonly ConcurrentDictionary<Guid, PrintRun> _abandonedDocuments = new();
    private readonly ConcurrentDictionary<string, int> _abandonedPerPrinter =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// One driver call on its own thread. The record is written under the lock
    /// so the two recorders cannot interleave: if the driver returns while the
    /// client is walking away, exactly one of them puts the document away again.
    /// </summary>
    private sealed class PrintRun
    {
        public int Pages;
        public Exception? Error;
        public bool Completed;
        public bool Abandoned;
        public Guid Key;
        public readonly ManualResetEventSlim Done = new(false);
        public string Printer = "";
    }

    /// <summary>
    /// Passes notifications on until the client shuts down.
    /// </summary>
    private sealed class GatedNotifier(INotifier inner, Func<bool> closed) : INotifier
    {
        public void Info(string title, string message)
        {
            if (!closed())
                inner.Info(title, message);
        }

        public void Error(string title, string message)
        {
            if (!closed())
                inner.Error(title, message);
        }
    }

    /// <summary>
    /// Reads, validates and prints one file, then decides whether to keep it and
    /// records the outcome. When the setting allows deleting files, a file is
    /// deleted if it printed completely, was refused for good, or had its failed
    /// documents saved for a retry; otherwise it stays in the folder.
    /// </summary>
    public JobResult Process(string path, CancellationToken ct = default) =>
        Process(path, JobOrigin.Opened, ct);

    public JobResult Process(string path, JobOrigin origin, CancellationToken ct = default)
    {
        // The settings are read once so that the whole pass, including the delete decision below,
        // works from one snapshot.
        ClientSettings cfg = settings();
        bool watched = origin == JobOrigin.Watched;
        // A watched file that has already vanished is refused quietly, since another pass or the
        // user may have moved it.
        if (!IsAcceptablePath(path, out string? pathError))
            return Refuse(pathError!, null, null, quiet: watched && !File.Exists(path), origin: origin);

        JobResult result;
        try
        {
            // Cancellation is the only exception that escapes Process; every other exception
            // becomes a refusal that keeps the file.
            result = Run(path, cfg, origin, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // An unforeseen exception is recorded as a refusal and the file is kept.
            result = Refuse("An unexpected problem stopped this file (" + ex.GetType().Name +
                            "). The file was not printed.", null, null, keepFile: true, origin: origin);
        }

        // Only these three cases may delete a file: a full print, a permanent refusal of a file
        // that was not watched, or a partial print whose failed documents were saved.
        bool mayDelete = cfg.DeleteFileAfterPrint && result.Outcome == JobOutcome.Printed;
        if (cfg.DeleteFileAfterPrint && result.Outcome == JobOutcome.Refused
            && !result.KeepFile && !watched)
            mayDelete = true; // refused for good, so keeping it changes nothing.
                              // A watched file is never swept on a refusal.
        if (cfg.DeleteFileAfterPrint && result.Outcome == JobOutcome.Partial
            && result.RetryFile != null) // the failed documents were put aside,
            mayDelete = true;                 // so the original can go

        if (mayDelete)
        {
            TryDelete(path);
        }
        else
        {
            // A claimed file gets its own name back, and a file kept after an
            // unfinished print is noted for the retry store.
            if (ClaimedFile.IsClaim(path))
            {
                // Restore returns the original name, and the retry note below uses that name
                // rather than the claim name.
                path = ClaimedFile.Restore(path);
            }
            // File.Exists guards the case where the restored file is already gone, so no missing
            // path is noted.
            if (result.Outcome is JobOutcome.Partial or JobOutcome.Failed or JobOutcome.Cancelled && File.Exists(path))
            {
                retries.NoteKept(path);
            }
        }

        return result;
    }

    private JobResult Run(string path, ClientSettings cfg, JobOrigin origin, CancellationToken ct)
    {
        byte[] bytes;
        // Twenty attempts at the reader's default 250 ms delay comes to about 5 s.
        const int readAttempts = 20; // ~5 s overall with the default delay
        try
        {
            bytes = FileReader.ReadBounded(path, cfg.Limits.MaxFileBytes, readAttempts);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JobRejectedException)
        {
            // A file that is too large arrives here as JobRejectedException, so it is refused
            // without the keep flag.
            return Refuse("The file could not be read: " + ex.Message, null, origin: origin);
        }

        CprintJob raw;
        try
        {
            raw = CprintJob.Parse(bytes, cfg.Limits);
        }
        catch (JobRejectedException ex)
        {
            // The exception decides whether the file is worth keeping.
            return Refuse(ex.Message, null, keepFile: ex.KeepFile, origin: origin);
        }

        var signature = SignatureChecker.Check(raw, cfg, sourceKeys);
        if (signature.Status == SignatureStatus.Rejected)
            return Refuse(signature.Message, null, keepFile: signature.KeepFile, origin: origin, detail: signature.Detail);

        // Only a file the user opened deliberately may print without a
        // verified signature.
        if (origin != JobOrigin.Opened && signature.Status != SignatureStatus.Verified)
        {
            // The detail keeps the checker's own message next to the general rule, so History
            // shows why the signature did not count.
            string detail = UnsignedNotForPickedUpFilesDetail + " " + signature.Message;
            return Refuse(UnsignedNotForPickedUpFiles, null, origin: origin, detail: detail);
        }

        // A verified local-retry copy is exempt from the age limit.
        bool localRetry = signature.Status == SignatureStatus.Verified
            && string.Equals(raw.Signer?.Kind, Signer.LocalRetry, StringComparison.Ordinal);

        // A limit of zero hours or less turns the age check off, as does a verified local-retry
        // copy.
        TimeSpan maxAge = !localRetry && cfg.MaxJobAgeHours > 0
            ? TimeSpan.FromHours(cfg.MaxJobAgeHours)
            : TimeSpan.Zero;

        JobView job;
        try
        {
            job = JobView.FromCprint(raw, cfg.Limits, time.GetUtcNow(), maxAge);
        }
        catch (JobRejectedException ex)
        {
            // See the parse check above for why the keep decision lives
            // in the exception, not here.
            return Refuse(ex.Message, null, keepFile: ex.KeepFile, origin: origin);
        }

        var envReason = TrustPolicy.Evaluate(job, cfg);
        if (envReason != null)
            return Refuse(envReason, job, origin: origin);

        // A job that was already printed is not printed again if its file comes
        // back. Per DOCUMENT as well when a job carries several: re-opening a
        // file that partially printed before must not produce a second copy of
        // the pages that did print.
        if (seen.HasSeen(job.Id))
            return Refuse(
                "This job has already been printed.", job, quiet: origin == JobOrigin.Watched, origin: origin);
        // With a single document the job id itself is the seen key; only a job with several
        // documents uses per-document keys.
        int n = job.Documents.Count;
        bool multi = n > 1;

        var catalogInstalled = catalog.Installed();
        var catalogDefault = catalog.WindowsDefault();
        var plan = new List<PlannedDocument>();
        var docNames = new string[n];
        var choices = new string[n]; // the printer each document WOULD go to, or null
        var results = new DocumentResult[n];
        for (int i = 0; i < n; i++)
        {
            var doc = job.Documents[i];
            var name = RedactText.Value(doc.Name, 100);
            docNames[i] = name;

            // A document skipped as already printed keeps a null choice, so it is left out of
            // routedIndexes and never sent again.
            if (multi && seen.HasSeen(DocumentKey(job, i)))
            {
                results[i] = new DocumentResult(i, name, JobOutcome.Refused, AlreadyPrinted, 0);
                plan.Add(new PlannedDocument(i, name, null, doc.Printing.Copies, doc.Pdf.Length, AlreadyPrinted));
                continue;
            }

            PrinterChoice choice = PrinterResolver.Resolve(doc.Printing, cfg, catalogInstalled, catalogDefault);
            if (choice.Name == null)
            {
                results[i] = new DocumentResult(i, name, JobOutcome.Refused, choice.Error, 0);
                plan.Add(new PlannedDocument(i, name, null, doc.Printing.Copies, doc.Pdf.Length, choice.Error));
                continue;
            }
            choices[i] = choice.Name;
            plan.Add(new PlannedDocument(i, name, choice.Name, doc.Printing.Copies, doc.Pdf.Length, null));
        }

        // The copies each document prints, which a single-document confirmation
        // may change, and the documents that have a printer to go to.
        var requestCopies = job.Documents.Select(d => d.Printing.Copies).ToArray();
        // routedIndexes holds the indices of the documents that resolved to a printer.
        var routedIndexes = Enumerable.Range(0, n).Where(i => choices[i] != null).ToList();

        // With no printer for any document, Finish records every document as refused without
        // asking for confirmation.
        if (routedIndexes.Count == 0)
            return Finish(job, Complete(results), choices);

        bool approvalRequired = cfg.ConfirmBeforePrint || job.Documents.Any(d => d.Printing.RequiresConfirmation);
        if (approvalRequired && !multi)
        {
            // The user may only pick an installed printer that is allowed.
            var installed = catalogInstalled
                .Where(p => PrinterResolver.IsAllowed(p, cfg)).ToList();
            // choices[0] cannot be null here, because routedIndexes is not empty and there is only
            // one document.
            var pick = confirmation.Confirm(job, choices[0]!, installed);
            // A single document is the whole file: cancelling it cancels the print.
            if (pick == null)
                return Cancel(job, choices[0]);
            // The pick is checked against the allowed list again, so a confirmation result outside
            // that list is refused.
            if (!installed.Contains(pick.PrinterName, StringComparer.OrdinalIgnoreCase))
                return Refuse("The selected printer is not allowed.", job, pick.PrinterName);
            choices[0] = pick.PrinterName;
            // Copies are clamped to 1..99 whatever the dialog returns; for example 0 becomes 1 and
            // 150 becomes 99.
            requestCopies[0] = Math.Clamp(pick.Copies, 1, 99);
        }
        else if (approvalRequired)
        {
            // A set of documents is confirmed as a whole, with the plan as resolved.
            if (!confirmation.ConfirmGroup(job, plan))
                return Cancel(job, null);
        }

        // Remember the key that vouched for this job, unless the job is a
        // local-retry copy.
        if (signature.Status == SignatureStatus.Verified && raw.Signer is { } verified
            && verified.Kind != Signer.LocalRetry)
        {
            (sourceKeys as IVerifiedKeySink)
                ?.KeyVerified(verified.SourceIdentity, verified.MachinePin, verified.Kind);
        }
        // Once one document is cancelled, every later document is recorded as cancelled rather
        // than started.
        bool cancelled = false;
        for (int k = 0; k < routedIndexes.Count; k++)
        {
            int i = routedIndexes[k];
            var name = docNames[i];
            // Work still to do, but cancelled: the entries say the print was
            // cancelled, not that the driver refused the page.
            if (cancelled || ct.IsCancellationRequested)
            {
                cancelled = true;
                results[i] = new DocumentResult(i, name, JobOutcome.Cancelled, "Printing was cancelled.", 0);
                continue;
            }

            try
            {
                var request = new PrintRequest(
                    choices[i], requestCopies[i], cfg.FitToPage, cfg.MaxPages, cfg.MaxDpi, job.Watermark);
                int pages = PrintWithinLimit(job, i, name, choices[i], multi, request, ct);
                // A multi-document file is marked per DOCUMENT here; the job id
                // is added once every document is done.
                seen.Add(multi ? DocumentKey(job, i) : job.Id);
                // The seen mark is added before the result is stored, so a crash after a print
                // still stops a second copy.
                results[i] = new DocumentResult(i, name, JobOutcome.Printed,
                    $"Printed {pages} page(s) on {choices[i]}.", pages);
            }
            catch (OperationCanceledException)
            {
                // Nothing more is started after a cancellation; documents
                // already done stay done.
                cancelled = true;
                results[i] = new DocumentResult(i, name, JobOutcome.Cancelled, "Printing was cancelled.", 0);
            }
            catch (PdfRejectedException ex)
            {
                results[i] = new DocumentResult(i, name, JobOutcome.Refused, ex.Message, 0);
            }
            catch (Exception ex)
            {
                results[i] = new DocumentResult(i, name, JobOutcome.Failed, "Printing failed: " + ex.Message, 0);
            }
        }

        return Finish(job, Complete(results), choices);
    }

    /// <summary>
    /// Runs one driver call with a deadline. A driver that answers on its own
    /// comes straight back; one that holds its call is given the limit and then
    /// walked away from — the call keeps running on its own thread, which lets
    /// it finish eventually, while the caller moves on.
    /// </summary>
    private int PrintWithinLimit(JobView job, int index, string name,
        string printerName, bool multi, PrintRequest request, CancellationToken ct)
    {
        var pdf = job.Documents[index].Pdf;
        // This key must match the one used for the seen-set, so an abandoned document and a later
        // retry are recognised as the same document.
        var key = multi ? DocumentKey(job, index) : job.Id;
        // A document already abandoned in this process is never started again
        // while its earlier call is still running.
        if (_abandonedDocuments.ContainsKey(key))
            throw new InvalidOperationException(
                "An earlier print of this document did not finish and may still come out (a Save as dialog may be open). It was not printed again; close that dialog first.");

        // Nor is anything sent to a printer that still has an abandoned call.
        if (_abandonedPerPrinter.TryGetValue(printerName, out int stranded) && stranded > 0)
            throw new InvalidOperationException(
                "An earlier print on " + printerName + " did not finish and is still waiting (a Save as dialog may be open). Close it first; nothing was sent to the printer.");

        // With no limit the driver runs on the calling thread and there is no abandonment
        // bookkeeping at all.
        if (PrintTimeLimit <= TimeSpan.Zero)
            return printer.Print(pdf, name, request, ct);

        var run = new PrintRun { Key = key, Printer = printerName };
        // Linked so that when the pass is cancelled, the driver call sees the
        // cancellation as well.
        var own = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The call runs on a background thread, so a driver that hangs does not keep the process
        // alive at exit.
        new Thread(() =>
        {
            int pages = 0;
            Exception? error = null;
            try { pages = printer.Print(pdf, name, request, own.Token); }
            catch (Exception ex) { error = ex; }
            bool late;
            lock (run)
            {
                run.Pages = pages;
                run.Error = error;
                run.Completed = true;
                late = run.Abandoned;
                // If the caller has already walked away, the worker thread clears the abandonment
                // records itself, under the same lock that Abandon takes.
                if (late) Forget(run);
            }
            run.Done.Set();
            // A late success is still recorded as printed, so reopening the file does not print
            // the document twice.
            if (late && error == null) NotePrintedLate(job, index, name, printerName, multi, pages);
        })
        { IsBackground = true, Name = "JalnoBex print" }.Start();

        // The wait returns index 0 only when the driver finished; a cancellation or the deadline
        // gives any other result.
        bool finished = WaitHandle.WaitAny([run.Done.WaitHandle, ct.WaitHandle], PrintTimeLimit) == 0;
        if (!finished && ct.IsCancellationRequested)
        {
            // A print that honours the token stops shortly after it; one that
            // never does keeps its abandonment record and the client moves on.
            finished = run.Done.Wait(CancelGrace);
            if (!finished)
            {
                Abandon(run, own);
                throw new OperationCanceledException(ct);
            }
        }
        if (!finished)
        {
            Abandon(run, own);
            lock (run)
                // The driver may have answered in the instant between the
                // deadline and the bookkeeping above. Once the run is marked
                // abandoned, the worker records a late print itself.
                if (run.Completed && !run.Abandoned) finished = true;
        }
        if (!finished)
            throw new TimeoutException(
                "The printer did not finish within " + Describe(PrintTimeLimit) +
                ". A Save as dialog may be waiting for an answer. The file was kept; use 'Retry failed prints' in the tray menu.");

        // The driver call is over, so its token source is released from the caller's token.
        own.Dispose();

        // The driver's exception is rethrown with its original stack, so the catch blocks in Run
        // classify it as usual.
        if (run.Error != null)
            ExceptionDispatchInfo.Capture(run.Error).Throw();
        return run.Pages;
    }

    private void Forget(PrintRun run)
    {
        _abandonedDocuments.TryRemove(run.Key, out _);
        // The per-printer count never drops below zero, even if Forget runs for a printer whose
        // count was never raised.
        _abandonedPerPrinter.AddOrUpdate(run.Printer, 0,
            static (_, n) => Math.Max(0, n - 1));
    }

    private void Abandon(PrintRun run, CancellationTokenSource own)
    {
        lock (run)
        {
            // Abandoned is set only if the worker has not completed; otherwise nothing is recorded
            // and the worker's Forget never runs.
            run.Abandoned = !run.Completed;
            if (run.Abandoned)
            {
                _abandonedDocuments[run.Key] = run;
                _abandonedPerPrinter.AddOrUpdate(run.Printer, 1, static (_, n) => n + 1);
            }
        }
        // Cancelling can run callbacks registered on the token; exceptions they throw are ignored.
        try { own.Cancel(); }
        catch (AggregateException) { }
    }

    private static string Describe(TimeSpan span)
    {
        // Whole minutes are rounded, for example 20 minutes gives "20 minutes" and 90 s gives "2
        // minutes"; under a minute the text shows at least "1 seconds".
        if (span.TotalMinutes >= 1) return $"{(int)Math.Round(span.TotalMinutes)} minutes";
        return $"{Math.Max(1, (int)Math.Round(span.TotalSeconds))} seconds";
    }

    /// <summary>
    /// The driver came back after the time limit had passed: the document is
    /// marked as printed and History says it came late.
    /// </summary>
    private void NotePrintedLate(JobView job, int index, string name,
        string printerName, bool multi, int pages)
    {
        seen.Add(multi ? DocumentKey(job, index) : job.Id);
        history.Append(new HistoryEntry(
            time.GetUtcNow(), job.Id, name, printerName, pages,
            JobOutcome.Printed.ToString(),
            $"Printed {pages} page(s) on {printerName}, after the time limit had passed.",
            job.Tenant, job.Environment, job.Company));
    }

    /// <summary>
    /// The per-document results as a fresh array.
    /// </summary>
    private static DocumentResult[] Complete(DocumentResult[] results) =>
        results.ToArray();

    private JobResult Finish(JobView job, DocumentResult[] results, string?[] choices)
    {
        bool multi = results.Length > 1;
        int printed = results.Count(r => r.Outcome == JobOutcome.Printed);
        int failed = results.Count(r => r.Outcome == JobOutcome.Failed);
        var keep = results.Where(r => r.Outcome is JobOutcome.Failed or JobOutcome.Cancelled)
            .Select(r => r.Index).ToList();
        int pages = results.Sum(r => r.Pages);

        // Failed or cancelled documents decide the outcome: Partial if anything printed, otherwise
        // Failed before Cancelled. Without them the result is Printed if anything printed, else
        // Refused.
        JobOutcome outcome = keep.Count > 0
            ? (printed > 0 ? JobOutcome.Partial : failed > 0 ? JobOutcome.Failed : JobOutcome.Cancelled)
            : printed > 0 ? JobOutcome.Printed : JobOutcome.Refused;

        string? retryFile = null;
        // Only a Partial outcome saves a retry file; Failed and Cancelled keep the original file
        // instead.
        if (outcome == JobOutcome.Partial)
            retryFile = retries.Save(job, keep, time.GetUtcNow());

        // The job id is marked only after every document of a multi-document job is printed or
        // refused, so a file with documents still to retry can be opened again.
        if (multi && !keep.Any())
            seen.Add(job.Id);

        var now = time.GetUtcNow();
        foreach (var r in results)
            history.Append(new HistoryEntry(now, job.Id, r.Name, choices[r.Index], r.Pages,
                r.Outcome.ToString(), r.Message, job.Tenant, job.Environment, job.Company));

        string message;
        if (!multi)
        {
            message = results[0].Message;
            if (outcome == JobOutcome.Printed)
                Toasts.Info("Printed", results[0].Name + ": " + message);
            else if (outcome != JobOutcome.Cancelled)
                Toasts.Error("Print job not printed", message);
        }
        else
        {
            // "Already printed." is not a problem and is not reported as one.
            int already = results.Count(r => r.Message == AlreadyPrinted);
            // The message is compared against AlreadyPrinted, so an already-printed document never
            // counts as a problem.
            var problems = results.Where(r => r.Outcome != JobOutcome.Printed && r.Message != AlreadyPrinted).ToList();
            var sb = new System.Text.StringBuilder($"Printed {printed} of {results.Length} documents ({pages} page(s)).");
            if (already > 0) sb.Append($" {already} already printed earlier.");
            foreach (var p in problems)
                sb.Append($" {p.Name}: {p.Message}");
            if (outcome == JobOutcome.Partial)
                sb.Append(retryFile == null
                    ? " The failed documents could not be saved for a retry; open the file again to print them."
                    : " The failed documents were kept; use 'Retry failed prints' in the tray menu.");
            else if (keep.Count > 0)
                sb.Append(" Open the file again or use 'Retry failed prints' in the tray menu.");
            message = sb.ToString();
            if (outcome == JobOutcome.Printed && !problems.Any())
                Toasts.Info("Printed", message);
            else if (outcome != JobOutcome.Cancelled)
                Toasts.Error(outcome == JobOutcome.Printed ? "Print job completed with problems" : "Print job not completed", message);
        }

        // keepFile is false here; whether the file is kept follows from the outcome and the retry
        // file in Process.
        return new JobResult(outcome, message, pages, results, retryFile, KeepFile: false);
    }

    private JobResult Cancel(JobView job, string? printerName)
    {
        history.Append(new HistoryEntry(time.GetUtcNow(), job.Id, job.Name, printerName, 0,
            JobOutcome.Cancelled.ToString(), "Printing was cancelled.", job.Tenant, job.Environment, job.Company));
        return new JobResult(JobOutcome.Cancelled, "Printing was cancelled.");
    }

    private JobResult Refuse(string message, JobView? job, string? printerName = null,
        bool keepFile = false, bool quiet = false, JobOrigin origin = JobOrigin.Opened,
        string? detail = null)
    {
        if (keepFile)
            message += " The file was kept; open it again once this is resolved.";
        // The detail goes to History only; the toast shows just the message.
        string historyMessage = string.IsNullOrEmpty(detail) ? message : $"{message} ({detail})";
        history.Append(new HistoryEntry(time.GetUtcNow(), job?.Id ?? Guid.Empty,
            job == null ? "(unreadable)" : job.Name, printerName, 0, JobOutcome.Refused.ToString(), historyMessage,
            job?.Tenant, job?.Environment, job?.Company));
        if (!quiet)
        {
            if (origin == JobOrigin.Watched) WatchedRefusalToast(message);
            else Toasts.Error("Print job not printed", message);
        }
        return new JobResult(JobOutcome.Refused, message, KeepFile: keepFile);
    }

    /// <summary>
    /// The rate guard. A broken or hostile writer can fill a watched folder
    /// with refusals faster than anyone reads them; five get their own toasts
    /// and the rest become one toast that counts them.
    /// </summary>
    private void WatchedRefusalToast(string message)
    {
        long now = Environment.TickCount64;
        long windowMs = (long)WatchedToastWindow.TotalMilliseconds;
        using (_toastGate.EnterScope())
        {
            // long.MinValue marks that no window is open; a tick difference of windowMs or more
            // starts a new window.
            if (_toastWindowStartMs == long.MinValue || now - _toastWindowStartMs >= windowMs)
            {
                _toastWindowStartMs = now;
                _toastsInWindow = 0;
            }
            if (_toastsInWindow < WatchedToastBurst)
            {
                _toastsInWindow++;
                Toasts.Error("Print job not printed", message);
                return;
            }
            _suppressedToasts++;
            // One timer per window: it fires windowMs after the first suppressed toast and reports
            // the count.
            _toastFlush ??= new Timer(_ => FlushSuppressedToasts(), null, windowMs, Timeout.Infinite);
        }
    }

    private void FlushSuppressedToasts()
    {
        int count;
        using (_toastGate.EnterScope())
        {
            count = _suppressedToasts;
            _suppressedToasts = 0;
            _toastFlush?.Dispose();
            _toastFlush = null;
            // Open the next window: a flood that keeps going still gets its
            // own toasts-and-one-summary cycle per window.
            _toastWindowStartMs = long.MinValue;
        }
        if (count > 0)
            Toasts.Error("Print job not printed", $"{count} more files were refused, see History.");
    }

    /// <summary>
    /// A document's own name in the seen-set: the job id hashed together with
    /// the document's position.
    /// </summary>
    internal static Guid DocumentKey(JobView job, int index)
    {
        // The 20 bytes are the 16-byte job id followed by the 4-byte index; the first 16 bytes of
        // the SHA-256 hash become the key, so the same job and position always give the same key.
        Span<byte> material = stackalloc byte[16 + 4];
        job.Id.TryWriteBytes(material);
        BitConverter.TryWriteBytes(material[16..], index);
        return new Guid(SHA256.HashData(material).AsSpan(0, 16).ToArray());
    }

    // -- helpers ----------------------------------------------------------------

    public static bool IsAcceptablePath(string path, out string? error)
    {
        error = null;
        // Paths longer than 1024 characters or containing a NUL character are refused before
        // touching the file system.
        if (string.IsNullOrWhiteSpace(path) || path.Length > 1024 || path.IndexOf('\0') >= 0)
        {
            error = "The file path is not valid.";
            return false;
        }
        if (!string.Equals(Path.GetExtension(path), ".cprint", StringComparison.OrdinalIgnoreCase) && !ClaimedFile.IsClaim(path))
        {
            error = "Only .cprint files are accepted.";
            return false;
        }
        if (!File.Exists(path))
        {
            error = "The file does not exist.";
            return false;
        }
        return true;
    }

    /// <summary>
    /// Deletes a finished file, waiting out a short-lived lock held by Explorer
    /// or an antivirus scanner. Gives up once the file is gone or the attempts
    /// run out. Only .cprint files and claimed files are ever deleted.
    /// </summary>
    internal static void TryDelete(string path, int attempts = 8, int firstDelayMs = 100)
    {
        if (!string.Equals(Path.GetExtension(path), ".cprint", StringComparison.OrdinalIgnoreCase)
            && !ClaimedFile.IsClaim(path))
            return;
        // The delay doubles between attempts, capped at two seconds.
        int delay = firstDelayMs;
        for (int i = 0; i < attempts; i++)
        {
            try
            {
                File.Delete(path);
                return;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // The loop stops early once the file is gone; it sleeps only when another attempt
                // is left. Delays go 100, 200, 400 ms and so on, up to 2 s.
                if (i == attempts - 1 || !File.Exists(path))
                    break;
                Thread.Sleep(delay);
                delay = Math.Min(delay * 2, 2000);
            }
        }
    }
}
