/*
 * Runs whole print jobs end to end. Each test writes a .cprint package into a temporary Downloads
 * folder, hands its path to PrintDispatcher and waits until the dispatcher is idle. It then
 * inspects what the fake printer received, the tab-separated history log, the toasts, and whether
 * the file is still on disk. The constructor trusts key bc-key-1 once. Start can rebuild the
 * processor and dispatcher over the same data folder, which shows that seen jobs and printed
 * documents survive a restart. Settings are read through a lambda, so changing _settings affects
 * the next job without a rebuild.
 */
using JalnoBex.Client.Core;
using JalnoBex.Client.Registration;
using JalnoBex.Core;
using JalnoBex.Pdf;
using JalnoBex.Protocol;
using JalnoBex.Server.Tools;

namespace JalnoBex.Client.Tests.Print;

/// <summary>
/// Printing as TrayApp joins it: DownloadWatcher / links / opened files → PrintDispatcher → JobProcessor,
/// with the real history, seen-jobs, trusted-source and retry stores in a data folder. The printer
/// catalog, the printer and the confirmation answer like the real ones, without a screen or a spooler.
/// </summary>
public sealed class PrintTests : IDisposable
{
    private const string Tenant = "11111111-2222-3333-4444-555555555555";
    private static readonly byte[] Secret = Enumerable.Repeat((byte)7, 32).ToArray();

    /// <summary>
    /// A fresh folder per test instance holds the history log, the stores and Downloads; Dispose
    /// removes it.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "jalnobex-print-" + Guid.NewGuid().ToString("N"));
    private readonly string _downloads;
    private readonly ClientSettings _settings = new();
    private readonly Catalog _catalog = new();
    private readonly Printer _printer = new();
    private readonly Answers _confirm = new();
    private readonly Toasts _toasts = new();
    private readonly TrustedSourceStore _sources;
    private readonly RetryStore _retries;
    /// <summary>
    /// Assigned by Start, which the constructor calls.
    /// </summary>
    private JobProcessor _processor = null!;
    private PrintDispatcher _dispatcher = null!;

    public PrintTests()
    {
        _downloads = Directory.CreateDirectory(Path.Combine(_dir, "Downloads")).FullName;
        _sources = new TrustedSourceStore(_dir, new DpapiProtector());
        _retries = new RetryStore(_dir, _sources);
        var source = new Provisioning { Version = 2, TenantId = Tenant, Environment = "Production", UserName = "alice", UserId = "alice-id", KeyId = "bc-key-1", Secret = Secret, Expires = DateTimeOffset.UtcNow.AddDays(7) };
        // Trusts bc-key-1 with Secret, so packages signed by Package verify.
        Assert.Equal(0, SourceCommands.Run(["--add-source", source.ToText()], _sources, new StringWriter(), new StringWriter(), DateTimeOffset.UtcNow));
        Start();
    }

    /// <summary>Builds the processor and dispatcher as TrayApp does; calling it again is a restart.</summary>
    private void Start()
    {
        // The old dispatcher is disposed before it is replaced; the history log and seen-jobs
        // store are recreated over the same folder, so what they saved on disk carries over.
        _dispatcher?.Dispose();
        // KeepHistory is read through a lambda rather than copied, so switching it off in a test
        // takes effect.
        var history = new HistoryLog(_dir, () => _settings.KeepHistory);
        _processor = new JobProcessor(() => _settings, _catalog, _printer, _confirm, _toasts, history,
            new SeenJobsStore(_dir), TimeProvider.System, _sources, _retries);
        _dispatcher = new PrintDispatcher(_processor, history, TimeProvider.System);
    }

    public void Dispose()
    {
        _dispatcher.Dispose();
        // An IOException from files still in use is ignored so cleanup cannot fail the test.
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    private string Package(string file, bool signed = true, Guid? id = null, params string[] printers)
    {
        // With no printers given, there is one document for Office; otherwise document i goes to
        // printers[i] and is named Invoice i+1.pdf with i+1 pages.
        printers = printers.Length == 0 ? ["Office"] : printers;
        // Each package gets a new job id unless one is passed, which is how a repeated job is
        // made.
        byte[] bytes = DocumentWriter.Write(signed ? "bc-key-1" : null, signed ? Secret : null, (id ?? Guid.NewGuid()).ToString(),
            DateTimeOffset.UtcNow.AddMinutes(-1), Tenant, "Production", "", "Invoices",
            printers.Select((p, i) => new CprintDocument($"Invoice {i + 1}.pdf", new PrintHints(p, 1, false), TestPdf.Create(i + 1, "Invoice"))).ToList(),
            "COPY", JobView.FormatVersion, "CRONUS");
        string path = Path.Combine(_downloads, file);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    private void Print(string path, JobOrigin origin = JobOrigin.Opened)
    {
        // Enqueue must accept the path; the test then blocks until every queued job is finished.
        Assert.Equal(EnqueueResult.Queued, _dispatcher.Enqueue(path, origin));
        WaitFor(() => _dispatcher.IsIdle);
    }

    private static void WaitFor(Func<bool> done, int seconds = 15)
    {
        // Polls every 50 ms and fails with "timed out" after the limit, 15 s by default.
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!done())
        {
            Assert.True(DateTime.UtcNow < until, "timed out");
            Thread.Sleep(50);
        }
    }

    /// <summary>History lines as (outcome, document, printer, message).</summary>
    private List<string[]> History()
    {
        string path = Path.Combine(_dir, "history.log");
        // Lines are split on tabs and columns 1, 2, 3 and 9 are kept; with no file, as when
        // history is off, the result is an empty list.
        return File.Exists(path) ? File.ReadAllLines(path).Select(l => l.Split('\t')).Select(c => new[] { c[1], c[2], c[3], c[9] }).ToList() : [];
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void OpenedSignedPackage_PrintsWithWatermark_AndIsDeletedOrKept(bool delete)
    {
        _settings.DeleteFileAfterPrint = delete;
        string path = Package("invoice.cprint");

        Print(path);

        // A printer job line reads printer|copies|watermark|job name|pages.
        Assert.Equal(["Office|1|COPY|Invoice 1.pdf|1"], _printer.Jobs);
        Assert.Equal(["Printed", "Invoice 1.pdf", "Office", "Printed 1 page(s) on Office."], History().Single());
        Assert.Equal(!delete, File.Exists(path));
        Assert.Equal("Info|Printed|Invoice 1.pdf: Printed 1 page(s) on Office.", _toasts.All.Single());
    }

    [Theory]
    [InlineData(false, JobOrigin.Opened, SignatureChecker.NotConnectedMessage)]
    [InlineData(true, JobOrigin.Opened, null)]
    [InlineData(true, JobOrigin.Watched, JobProcessor.UnsignedNotForPickedUpFiles)]
    [InlineData(true, JobOrigin.Link, JobProcessor.UnsignedNotForPickedUpFiles)]
    public void UnsignedPackage_PrintsOnlyWhenAllowedAndOpened(bool allowUnsigned, JobOrigin origin, string? refusal)
    {
        _settings.AllowUnsigned = allowUnsigned;
        string path = Package("unsigned.cprint", signed: false);

        Print(path, origin);

        // Only the opened package prints when unsigned files are allowed; without permission it
        // gets the not-connected message, and watched or linked files are refused even when
        // allowed.
        Assert.Equal(refusal is null ? 1 : 0, _printer.Jobs.Count);
        Assert.Equal(refusal is null ? "Printed" : "Refused", History().Single()[0]);
        if (refusal is not null)
            Assert.Equal("Error|Print job not printed|" + refusal, _toasts.All.Single());
        // Opened and refused for good: deleted; from the watcher or printed: as the outcome decides.
        Assert.Equal(origin == JobOrigin.Watched, File.Exists(path));
    }

    [Fact]
    public void PackageAlreadyPrinted_IsRefusedAfterARestart()
    {
        // Both packages share this job id; the restart shows that the seen-jobs record comes from
        // disk.
        var id = Guid.NewGuid();
        Print(Package("first.cprint", id: id));
        Start();

        Print(Package("again.cprint", id: id));

        Assert.Single(_printer.Jobs);
        // The second line is the refusal, with the job name in the document column and no printer.
        Assert.Equal(["Refused", "Invoices", "", "This job has already been printed."], History()[1]);
    }

    [Fact]
    public void Link_PrintsTheNamedFileFromDownloads_AndANameWithAPathIsRefused()
    {
        Package("from link.cprint");
        // The encoded ../ in the name makes the link unparseable, so no path outside Downloads is
        // produced.
        Assert.Null(UriCommand.Parse("jalnobex://print?name=..%2Ffrom%20link.cprint"));

        var link = UriCommand.Parse("jalnobex://print?name=from%20link.cprint")!;
        // Resolves the bare file name inside the Downloads folder.
        string path = UriCommand.ResolveInDownloads(link.FileName!, _downloads);
        Assert.True(LaunchArguments.IsAcceptableLocalPath(path));
        Print(path, JobOrigin.Link);

        Assert.Equal("Printed", History().Single()[0]);
        // Under the default settings a file printed from a link is removed.
        Assert.False(File.Exists(path));
    }

    [Fact]
    public void Watcher_PrintsACompletedDownload_AndFollowsTheSwitch()
    {
        // A Busy answer tells the watcher the file was not taken; vanished files are reported to
        // the dispatcher, and the folder is rescanned every 500 ms.
        using var watcher = new DownloadWatcher(_downloads, p => _dispatcher.Enqueue(p, JobOrigin.Watched) != EnqueueResult.Busy,
            new HistoryLog(_dir, () => true), TimeProvider.System, onGone: _dispatcher.NoteVanished, rescanInterval: TimeSpan.FromMilliseconds(500));
        watcher.Start();

        // A download in progress is not touched; once renamed it is printed and deleted.
        string partial = Package("watched.cprint.crdownload");
        // 1.5 s allows three rescans, and the .crdownload file is still not printed.
        Thread.Sleep(1500);
        Assert.Empty(_printer.Jobs);
        // Dropping the .crdownload suffix turns it into a completed .cprint download.
        string done = partial.Substring(0, partial.Length - ".crdownload".Length);
        File.Move(partial, done);
        WaitFor(() => _printer.Jobs.Count == 1 && !File.Exists(done) && _dispatcher.IsIdle);

        watcher.SetEnabled(false);
        string ignored = Package("while off.cprint");
        Thread.Sleep(1500);
        Assert.True(File.Exists(ignored));

        // Re-enabling does not pick up the file created while the watcher was off; only the file
        // created afterwards is printed.
        watcher.SetEnabled(true);
        string later = Package("after on.cprint");
        WaitFor(() => _printer.Jobs.Count == 2 && !File.Exists(later) && _dispatcher.IsIdle);
        Assert.True(File.Exists(ignored));

        // A Downloads folder that is removed and made again is still watched.
        Directory.Delete(_downloads, true);
        Directory.CreateDirectory(_downloads);
        string remade = Package("after remake.cprint");
        WaitFor(() => _printer.Jobs.Count == 3 && !File.Exists(remade) && _dispatcher.IsIdle);
    }

    [Fact]
    public void Confirmation_PrinterAndCopiesChosenThereAreHonoured()
    {
        _settings.ConfirmBeforePrint = true;
        // The dialog answer overrides the package's Office hint with Lab and three copies.
        _confirm.Pick = new Confirmation("Lab", 3);

        Print(Package("confirm.cprint"));

        // The dialog was shown the job name, the proposed printer and the allowed installed
        // printers.
        Assert.Equal("Invoices|Office|Office,Lab", _confirm.Asked.Single());
        Assert.Equal(["Lab|3|COPY|Invoice 1.pdf|1"], _printer.Jobs);
    }

    [Theory]
    [InlineData(1, "Invoices|Office|Office,Lab")]
    [InlineData(2, "group|Invoice 1.pdf:Office,Invoice 2.pdf:Lab")]
    public void Confirmation_CancelCancels(int documents, string asked)
    {
        _settings.ConfirmBeforePrint = true;
        // One document gets the single-job dialog and two get the group dialog; a null Pick and a
        // false group answer both cancel.
        string path = Package("cancel.cprint", printers: new[] { "Office", "Lab" }.Take(documents).ToArray());

        Print(path);

        Assert.Equal(asked, _confirm.Asked.Single());
        Assert.Empty(_printer.Jobs);
        Assert.Equal("Cancelled", History().Single()[0]);
        // A cancelled job leaves its file in place.
        Assert.True(File.Exists(path));
    }

    [Fact]
    public void PartialPrint_SavesASignedRetryCopy_ThatPrintsOnceThePrinterWorks()
    {
        // Attic is installed but not allowed, and Lab fails when printing, so the three documents
        // end printed, failed and refused.
        _catalog.Printers = ["Office", "Lab", "Attic"];
        _settings.AllowedPrinters = ["Office", "Lab"];
        _printer.FailOn = "Lab";
        string path = Package("three.cprint", printers: ["Office", "Lab", "Attic"]);

        Print(path);

        Assert.Equal(["Printed", "Failed", "Refused"], History().Select(h => h[0]));
        Assert.Equal("Printing failed: The printer is not available.", History()[1][3]);
        Assert.Contains("not in the list of allowed printers", History()[2][3]);
        // Exactly one retry copy is pending, and the original file is gone.
        string retry = Assert.Single(_retries.Pending());
        Assert.False(File.Exists(path));

        _printer.FailOn = null;
        Print(retry);

        // Only the failed Lab document went into the retry copy; the refused Attic document was
        // not retried.
        Assert.Equal(["Office|1|COPY|Invoice 1.pdf|1", "Lab|1|COPY|Invoice 2.pdf|2"], _printer.Jobs);
        Assert.Equal(["Printed"], History().Skip(3).Select(h => h[0]));
        // Printing the retry copy clears it from pending.
        Assert.Empty(_retries.Pending());
    }

    [Fact]
    public void KeepHistoryOff_AppendsNothing()
    {
        _settings.KeepHistory = false;

        Print(Package("quiet.cprint"));

        Assert.Single(_printer.Jobs);
        // With history off the log file is not even created.
        Assert.False(File.Exists(Path.Combine(_dir, "history.log")));
    }

    [Fact]
    public void FileFromAnUnknownSource_IsKept_AndNotOfferedForRetry()
    {
        string path = Package("later.cprint");
        // Removing the key leaves the package's signer unknown.
        _sources.Remove("bc-key-1");

        Print(path);

        Assert.Empty(_printer.Jobs);
        Assert.True(File.Exists(path));
        // The original file is kept and is not listed among pending retries.
        Assert.DoesNotContain(path, _retries.Pending());
    }

    [Fact]
    public void DocumentsPrintedBefore_AreSkipped_WhenTheFileIsOpenedAgain()
    {
        // The file is kept so it can be opened again, and Lab fails only on the first run.
        _settings.DeleteFileAfterPrint = false;
        _printer.FailOn = "Lab";
        string path = Package("per-document.cprint", printers: ["Office", "Lab"]);
        Print(path);

        _printer.FailOn = null;
        // The restart shows that the per-document printed state is read back from disk.
        Start();
        Print(path);

        Assert.Equal(["Office|1|COPY|Invoice 1.pdf|1", "Lab|1|COPY|Invoice 2.pdf|2"], _printer.Jobs);
        // The third history line refuses the Office document printed before; the fourth is Invoice
        // 2 now printed on Lab.
        Assert.Equal(["Refused", "Already printed."], new[] { History()[2][0], History()[2][3] });
        Assert.Equal("Printed", History()[3][0]);
    }

    [Fact]
    public void WatchedRefusals_ToastFiveTimes_ThenOneSummary()
    {
        // Shortens the window in which watched refusals are toasted one by one.
        _processor.WatchedToastWindow = TimeSpan.FromSeconds(5);
        // Seven unsigned packages from the watcher are all refused.
        for (int i = 0; i < 7; i++)
            Print(Package($"unsigned {i}.cprint", signed: false), JobOrigin.Watched);

        Assert.Equal(5, _toasts.All.Count);
        // After the window, the remaining two refusals arrive as one summary toast.
        WaitFor(() => _toasts.All.Count == 6);
        Assert.Equal("Error|Print job not printed|2 more files were refused, see History.", _toasts.All.Last());
    }

    [Fact]
    public void Dispatcher_IgnoresTheSameFileWhileActiveAndAfterItPrinted()
    {
        _settings.DeleteFileAfterPrint = false;
        string path = Package("twice.cprint");
        // Blocks the fake printer so the first job stays active while the same path is queued
        // again.
        _printer.Hold.Reset();

        Assert.Equal(EnqueueResult.Queued, _dispatcher.Enqueue(path));
        Assert.Equal(EnqueueResult.Duplicate, _dispatcher.Enqueue(path));
        _printer.Hold.Set();
        WaitFor(() => _dispatcher.IsIdle);
        // After printing, the unchanged file is still a duplicate, even from another origin.
        Assert.Equal(EnqueueResult.Duplicate, _dispatcher.Enqueue(path, JobOrigin.Link));

        Assert.Single(_printer.Jobs);
        // Sorted so the check does not depend on write order.
        Assert.Equal(["Ignored", "Ignored", "Printed"], History().Select(h => h[0]).OrderBy(o => o));
        // A changed file is taken again, and the seen job stops a second copy.
        File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddMinutes(1));
        Print(path);
        Assert.Equal("This job has already been printed.", History().Last()[3]);
        Assert.Single(_printer.Jobs);
    }

    /// <summary>What WindowsPrinterCatalog answers on a machine with two queues.</summary>
    private sealed class Catalog : IPrinterCatalog
    {
        /// <summary>
        /// Tests replace this list to change the installed printers; the Windows default is the
        /// first entry.
        /// </summary>
        public IReadOnlyList<string> Printers = ["Office", "Lab"];
        public IReadOnlyList<string> Installed() => Printers;
        public string? WindowsDefault() => Printers[0];
    }

    /// <summary>Opens each PDF with PDFium as PdfiumPrinter does and "prints" its pages.</summary>
    private sealed class Printer : IPdfPrinter
    {
        public readonly List<string> Jobs = [];
        /// <summary>
        /// Starts set, so printing runs unless a test resets it; Wait honours the job's
        /// cancellation token.
        /// </summary>
        public readonly ManualResetEventSlim Hold = new(true);
        /// <summary>
        /// Printing to this printer name throws, as an unavailable printer would.
        /// </summary>
        public string? FailOn;

        public int Print(byte[] pdf, string jobName, PrintRequest request, CancellationToken ct)
        {
            Hold.Wait(ct);
            if (request.PrinterName == FailOn)
                throw new InvalidOperationException("The printer is not available.");
            // The page count comes from opening the PDF, so each job line shows the pages actually
            // present.
            using var doc = new PdfiumRenderer().Open(pdf);
            // Locked because the dispatcher prints away from the test thread.
            lock (Jobs)
                Jobs.Add($"{request.PrinterName}|{request.Copies}|{request.Watermark}|{jobName}|{doc.PageCount}");
            return doc.PageCount;
        }
    }

    /// <summary>The user's answers to UiConfirmation's dialogs.</summary>
    private sealed class Answers : IConfirmation
    {
        public Confirmation? Pick;
        public readonly List<string> Asked = [];

        public Confirmation? Confirm(JobView job, string printer, List<string> allowedInstalled)
        {
            Asked.Add($"{job.Name}|{printer}|{string.Join(",", allowedInstalled)}");
            // A null Pick cancels the job.
            return Pick;
        }

        public bool ConfirmGroup(JobView job, List<PlannedDocument> plan)
        {
            Asked.Add("group|" + string.Join(",", plan.Select(p => p.Name + ":" + p.Printer)));
            // Always declines, so every grouped job is cancelled.
            return false;
        }
    }

    private sealed class Toasts : INotifier
    {
        public readonly List<string> All = [];
        /// <summary>
        /// Each entry reads level|title|message; locked because toasts may be added from another
        /// thread.
        /// </summary>
        public void Info(string title, string message) { lock (All) All.Add($"Info|{title}|{message}"); }
        public void Error(string title, string message) { lock (All) All.Add($"Error|{title}|{message}"); }
    }
}
