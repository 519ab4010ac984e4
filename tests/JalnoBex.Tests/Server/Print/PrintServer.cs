/*
 * Starts the real server with printing routed through the CUPS printer code into FakeLp. Options
 * are overridden after normal configuration: two queues, one mapped to a system printer that is
 * not installed, and one API key allowed on both. Spool, output and every file lp receives all
 * live under Dir. Client() adds the matching key, and Body and Package build request content.
 */
using System.Collections.Concurrent;
using System.Net.Http.Headers;
using JalnoBex.Core;
using JalnoBex.Protocol;
using JalnoBex.Server.Api;
using JalnoBex.Server.Config;
using JalnoBex.Server.Printing;
using JalnoBex.Server.Printing.Cups;
using JalnoBex.Server.Security;
using JalnoBex.Server.Tools;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;

namespace JalnoBex.Tests.Server;

/// <summary>
/// The server as Program.cs joins it, printing through the real CUPS printer into <see cref="Lp"/>,
/// which stands where the lp command would be and keeps every file handed to it.
/// </summary>
internal sealed class PrintServer : WebApplicationFactory<Program>
{
    /// <summary>
    /// Plain text of the key; only its hash goes into the options, so the header from Client() is
    /// accepted.
    /// </summary>
    public const string Key = "print-test-key";
    public string Dir { get; }
    public FakeLp Lp { get; }
    private readonly Action<LocalPrintOptions> _configure;
    private readonly Func<PdfProbe?> _probe;

    public PrintServer(Action<LocalPrintOptions>? configure = null, string? dir = null, FakeLp? lp = null, Func<PdfProbe?>? probe = null)
    {
        // Passing an existing dir lets a test point a new server at the same folders; none is
        // deleted here.
        Dir = dir ?? Directory.CreateTempSubdirectory("srvprint").FullName;
        Lp = lp ?? new FakeLp(Dir);
        _configure = configure ?? (_ => { });
        _probe = probe ?? (() => null);
    }

    public string Spool => Path.Combine(Dir, "Spool");
    public string Output => Path.Combine(Dir, "Output");

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseEnvironment("Testing");
        builder.ConfigureServices(services =>
        {
            // PostConfigure runs after every Configure, so these values replace whatever
            // appsettings holds, and _configure runs last so a test's own changes win.
            services.PostConfigure<LocalPrintOptions>(o =>
            {
                o.Listen.LoopbackHttpPort = 5999;
                o.Spool.Path = Spool;
                o.Output.Folder = Output;
                // A single zero delay, so a retry doesn't slow the test down.
                o.Printing.RetryDelays = [TimeSpan.Zero];
                // Back maps to system name Gone, which the installed list below lacks, giving a
                // queue whose printer is missing.
                o.Printers = [new() { Queue = "Office", SystemName = "Office" }, new() { Queue = "Back", SystemName = "Gone" }];
                o.ApiKeys = [new() { Id = "k1", KeyHash = ApiKeyStore.Hash(Key), AllowedPrinters = ["Office", "Back"] }];
                _configure(o);
            });
            services.AddSingleton<IInstalledPrinters>(new Installed(["Office"]));
            // FakeLp ignores the timeout passed on to it.
            services.AddSingleton<IPdfPrinter>(new CupsPrinter(Lp, _probe, () => TimeSpan.FromSeconds(30)));
        });
    }

    public HttpClient Client()
    {
        var client = CreateClient();
        client.DefaultRequestHeaders.Add("X-ApiKey", Key);
        return client;
    }

    public static ByteArrayContent Body(byte[] package, string type = PrintEndpoints.CprintContentType)
    {
        var content = new ByteArrayContent(package);
        content.Headers.ContentType = new MediaTypeHeaderValue(type);
        return content;
    }

    /// <summary>A .cprint package of one document, written by the project's writer.</summary>
    public static byte[] Package(byte[]? pdf = null, string printer = "Office", int copies = 1, string? watermark = null) =>
        DocumentWriter.Write(null, null, Guid.NewGuid().ToString(), DateTimeOffset.UtcNow, "tenant", "Production", printer,
            "Test job", [new CprintDocument("Invoice.pdf", new PrintHints(printer, copies, false), pdf ?? TestPdf.Create(1, "Test"))],
            watermark, JobView.FormatVersion);

    private sealed class Installed(string[] names) : IInstalledPrinters
    {
        public IReadOnlyCollection<string> Names() => names;
    }
}

/// <summary>Stands where lp would be: keeps a copy of each file and answers with <see cref="Answer"/>.</summary>
internal sealed class FakeLp(string dir) : ICupsRunner
{
    public ConcurrentQueue<(IReadOnlyList<string> Args, string Copy)> Calls { get; } = new();

    /// <summary>Per call number (from 1): exit code and error text.</summary>
    public Func<int, (int Code, string Error)> Answer { get; set; } = _ => (0, "");

    /// <summary>Awaited before answering, so a test can hold a print in progress.</summary>
    public Task Gate { get; set; } = Task.CompletedTask;

    public async Task<CupsResult> RunAsync(string tool, IReadOnlyList<string> arguments, TimeSpan timeout, CancellationToken ct)
    {
        var copy = Path.Combine(dir, $"lp-{Guid.NewGuid():N}.pdf");
        // Takes the last argument as the file path and copies it, so the file is kept even if the
        // server later removes its spool copy.
        File.Copy(arguments[^1], copy);
        Calls.Enqueue((arguments, copy));
        // The copy and the call record exist before this wait, so a test holding Gate can already
        // inspect them; the token ends the wait even if Gate never completes.
        await Gate.WaitAsync(ct);
        // Count is read after the enqueue, so the first call asks Answer for 1.
        var (code, error) = Answer(Calls.Count);
        return new CupsResult(code, "", error);
    }
}
