using System.ComponentModel.DataAnnotations;

using JalnoBex.Server.Platform;

namespace JalnoBex.Server.Config;

/// <summary>
/// The whole configuration of the server, bound from the <c>LocalPrint</c> section of <c>appsettings.json</c> and its overrides.
/// </summary>
public sealed class LocalPrintOptions
{
    public const string Section = "LocalPrint";

    /// <summary>Where the server listens.</summary>
    public ListenOptions Listen { get; set; } = new();

    /// <summary>Which addresses a forwarded header is believed from.</summary>
    public ProxyOptions Proxy { get; set; } = new();

    /// <summary>Limits that refuse work beyond them with 413 or 429.</summary>
    public LimitOptions Limits { get; set; } = new();

    /// <summary>How jobs are submitted to CUPS.</summary>
    public PrintingOptions Printing { get; set; } = new();

    /// <summary>Printers reachable over CUPS.</summary>
    public List<PrinterOptions> Printers { get; set; } = new();

    /// <summary>API keys. An empty list accepts no key at all.</summary>
    public List<ApiKeyOptions> ApiKeys { get; set; } = new();

    /// <summary>Where the produced pages are kept, and the output mode.</summary>
    public OutputOptions Output { get; set; } = new();

    /// <summary>Where the server keeps the queue.</summary>
    public SpoolOptions Spool { get; set; } = new();

    /// <summary>Connecting the server to the cloud by entering a code.</summary>
    public PairingOptions Pairing { get; set; } = new();
}

/// <summary>Listening addresses.</summary>
public sealed class ListenOptions
{
    /// <summary>The HTTPS listener, with its certificate. Null disables it.</summary>
    public HttpsOptions? Https { get; set; }

    /// <summary>
    /// A plain HTTP listener <b>on the loopback address only</b>, for a reverse proxy the same machine runs.
    /// The encryption is then the proxy's.
    /// </summary>
    public int? LoopbackHttpPort { get; set; }
}

/// <summary>The HTTPS listener.</summary>
public sealed class HttpsOptions
{
    public int Port { get; set; } = 8443;

    /// <summary>Certificate in the store: the subject given at registration, or part of it.</summary>
    public string CertSubject { get; set; } = "";

    /// <summary>Which store the certificate is in (the Windows certificate stores).</summary>
    public string Store { get; set; } = "My";

    /// <summary>LocalMachine or CurrentUser.</summary>
    public string Location { get; set; } = "LocalMachine";

    /// <summary>Certificate file.</summary>
    public string? CertFile { get; set; }
    public string? KeyFile { get; set; }

    /// <summary>A certificate file that also holds the key (a <c>.pfx</c>) and the file with its password.</summary>
    public string? PfxFile { get; set; }
    public string? PfxPasswordFile { get; set; }
}

/// <summary>Which proxy addresses the forwarded headers are believed from.</summary>
public sealed class ProxyOptions
{
    /// <summary>The reverse proxy's addresses.</summary>
    public List<string> KnownProxies { get; set; } = new();
}

/// <summary>Limits of the service.</summary>
public sealed class LimitOptions
{
    /// <summary>The largest request body accepted (base64 makes a 50 MiB PDF about 67 MiB).</summary>
    public long MaxBodyBytes { get; set; } = 70L * 1024 * 1024;

    public int MaxConcurrentConnections { get; set; } = 100;
    public int AuthFailuresPerMinute { get; set; } = 10;

    /// <summary>The largest admitted document.</summary>
    public long MaxPdfBytes { get; set; } = 50L * 1024 * 1024;

    /// <summary>The most pages a document may have.</summary>
    public int MaxPages { get; set; } = 500;

    /// <summary>The most active jobs a printer may have.</summary>
    public int MaxQueuePerPrinter { get; set; } = 50;

    /// <summary>The most bytes the spool directory may take in all.</summary>
    public long SpoolMaxBytes { get; set; } = 2L * 1024 * 1024 * 1024;

    /// <summary>The most connections at the same time from one machine.</summary>
    public int MaxConnectionsPerIp { get; set; } = 20;

    /// <summary>The most bytes the stored output pages may take.</summary>
    public long OutputMaxBytes { get; set; } = 2L * 1024 * 1024 * 1024;

    /// <summary>The most documents one request may carry.</summary>
    public int MaxDocumentsPerRequest { get; set; } = 50;

    /// <summary>How long a job is kept at most.</summary>
    public TimeSpan MaxJobAge { get; set; } = TimeSpan.FromHours(24);

    /// <summary>
    /// How long submissions with the same <c>Idempotency-Key</c> return the same job.
    /// </summary>
    public TimeSpan IdempotencyTtl { get; set; } = TimeSpan.FromHours(24);

    /// <summary>The most idempotency results kept.</summary>
    public int IdempotencyCapacity { get; set; } = 2000;
}

/// <summary>How jobs are submitted to CUPS.</summary>
public sealed class PrintingOptions
{
    /// <summary>The print mode.</summary>
    public PrintMode Mode { get; set; }

    public bool AllowDirectSystemNames { get; set; }

    /// <summary>How long <c>lp</c> may take, including waiting on a busy printer, before the runner cancels it.</summary>
    public TimeSpan SubmitTimeout { get; set; } = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Reads the submitted PDF once, in a separate process, before it is given to <c>lp</c>.
    /// </summary>
    public bool PdfCheckEnabled { get; set; } = true;

    /// <summary>Time granted per page of the document when it is checked.</summary>
    public TimeSpan PdfCheckPageTimeout { get; set; } = TimeSpan.FromSeconds(60);

    /// <summary>
    /// The memory limit applied to the PDF check's process, in megabytes.
    /// </summary>
    public int PdfCheckMemoryMb { get; set; } = 2048;

    /// <summary>Attempts in total for a transient CUPS failure.</summary>
    public int MaxAttempts { get; set; } = 2;

    /// <summary>Delays between attempts, in order; 5 seconds when none is set.</summary>
    public TimeSpan[] RetryDelays { get; set; } = [];

    /// <summary>
    /// After this many jobs of one printer have failed, the printer is no longer used by the queue: a queue that
    /// accepts a document and aborts it every time would otherwise hold up everything behind it.
    /// </summary>
    public int PoisonJobLimit { get; set; } = 3;
}

/// <summary>A printer offered to the cloud.</summary>
public sealed class PrinterOptions
{
    /// <summary>Whether the printer is in use.</summary>
    public bool Enabled { get; set; } = true;

    /// <summary>The cloud's name for the printer</summary>
    public string Queue { get; set; } = "";

    /// <summary>The CUPS queue name.</summary>
    public string SystemName { get; set; } = "";

    public string? Description { get; set; }

    /// <summary>Shown in the administration only.</summary>
    public bool? Duplex { get; set; }

    /// <summary>Shown in the administration only.</summary>
    public string? PaperSource { get; set; }

    /// <summary>How the pages are fitted to the sheet.</summary>
    public PageScaling Scaling { get; set; }

    /// <summary>Sends the submitted PDF itself instead of the PDF engine's pages.</summary>
    public bool RawPdf { get; set; }

    /// <summary>
    /// The <c>PageSize</c> keyword of the installed driver's PPD, where its name for the sheet differs.
    /// </summary>
    public string? CupsMedia { get; set; }

    /// <summary>
    /// Options added to the <c>lp</c> command, as <c>-o Name[=Value]</c> entries, one device setting per entry:
    /// what a driver installed on the server leaves to local options, such as the cutter or the feeder.
    /// </summary>
    public List<string>? CupsOptions { get; set; }

    /// <summary>The dots per inch at most.</summary>
    public int MaxDpi { get; set; } = 300;
}

/// <summary>An API key. Only its hash is stored; the clear text never is.</summary>
public sealed class ApiKeyOptions
{
    /// <summary>Shown in the error messages instead of the name; never part of the key itself.</summary>
    public string Id { get; set; } = "";
    public string Label { get; set; } = "";
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// SHA-256, in base64, of the clear-text key. Printed by <c>--generate-key</c>, or written
    /// by pairing.
    /// </summary>
    public string KeyHash { get; set; } = "";

    public DateTimeOffset? CreatedUtc { get; set; }

    /// <summary>Printer names the key may print on; an empty list grants no printer.</summary>
    public List<string> AllowedPrinters { get; set; } = new();
}

/// <summary>The output pages.</summary>
public sealed class OutputOptions
{
    /// <summary>Where the produced pages are written.</summary>
    public string Folder { get; set; } = Path.Combine(HostPlatform.DefaultDataDir(), "Output");

    public OutputMode Mode { get; set; }

    /// <summary>Days the pages are kept under <see cref="Folder"/>.</summary>
    public int RetentionDays { get; set; } = 7;
}

/// <summary>Where the server keeps the queue.</summary>
public sealed class SpoolOptions
{
    /// <summary>
    /// The full name System.IO.Path is needed because this property is itself named Path.
    /// </summary>
    public string Path { get; set; } = System.IO.Path.Combine(HostPlatform.DefaultDataDir(), "Spool");

    /// <summary>Days a failed job is kept.</summary>
    public int FailedRetentionDays { get; set; } = 7;
}

/// <summary>Connecting the server to the cloud by entering a code.</summary>
public sealed class PairingOptions
{
    /// <summary>How long the printed code stays valid.</summary>
    public TimeSpan CodeLifetime { get; set; } = TimeSpan.FromMinutes(10);

    public int MaxOutstandingCodes { get; set; } = 5;

    /// <summary>Abuse is bounded by counting failures.</summary>
    public int FailuresPerIp { get; set; } = 5;
    public TimeSpan FailureWindow { get; set; } = TimeSpan.FromMinutes(10);
    public int GlobalFailures { get; set; } = 50;

    public List<string> ExpectedHosts { get; set; } = new();

    public bool RequireHostMatch { get; set; } = true;

    /// <summary>The rate and burst of pairing attempts accepted.</summary>
    public double AttackRatePerSecond { get; set; } = 2.0;
    public int AttackBurst { get; set; } = 3;
}
