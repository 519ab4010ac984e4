/*
 * Drives the print server over HTTP through PrintServer, a test host whose fake lp records each
 * call's arguments and the file it was handed. The tests cover listing printers and their
 * availability, and printing in sync mode with a watermark stamp and an idempotent replay. They
 * also cover following a job in async mode, the output modes, and the HTTP status for each kind of
 * refusal. The rest resume a spooled job after a restart, fail a job after its attempts and purge
 * it, run the test-print command without a target, and refuse a PDF that the separate worker
 * process cannot read.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using JalnoBex.Isolation;
using JalnoBex.Pdf;
using JalnoBex.Server.Api;
using JalnoBex.Server.Config;
using JalnoBex.Server.Printing;
using JalnoBex.Server.Spool;
using JalnoBex.Server.Tools;
using Microsoft.Extensions.DependencyInjection;

namespace JalnoBex.Tests.Server;

/// <summary>The print API's jobs, through the server as Program.cs joins it.</summary>
public class PrintApiTests
{
    [Fact]
    public async Task Printers_ListTheKeysQueuesWithAvailability()
    {
        using var server = new PrintServer();
        var client = server.Client();

        // The plain list holds names in this order. With detail=1 each entry is an object whose
        // "available" flag is true for Office and false for Back.
        Assert.Equal(["Office", "Back"], await client.GetFromJsonAsync<string[]>("/api/printers"));
        var detail = await client.GetFromJsonAsync<JsonElement[]>("/api/printers?detail=1");
        Assert.Equal([true, false], detail!.Select(p => p.GetProperty("available").GetBoolean()));
    }

    [Fact]
    public async Task Sync_PrintsEveryPageStampedThroughLp_AndAReplayGivesTheSameAnswer()
    {
        // A key at its capacity still replays the job id it holds.
        using var server = new PrintServer(o => o.Limits.IdempotencyCapacity = 1);
        var client = server.Client();
        var package = PrintServer.Package(TestPdf.Create(2, "Invoice"), watermark: "COPY");

        var first = await client.PostAsync("/api/print/cprint", PrintServer.Body(package));
        var replay = await client.PostAsync("/api/print/cprint", PrintServer.Body(package));

        Assert.Equal(HttpStatusCode.OK, first.StatusCode);
        Assert.Equal("printed", (await first.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("state").GetString());
        // The replay returns the very same body and the replay header, and only one lp call is
        // ever made.
        Assert.Equal(await first.Content.ReadAsStringAsync(), await replay.Content.ReadAsStringAsync());
        Assert.True(replay.Headers.Contains("X-Idempotent-Replay"));
        var (args, copy) = Assert.Single(server.Lp.Calls);
        // lp gets the printer with -d and the copy count with -n.
        Assert.Equal(["-d", "Office", "-n", "1"], args.Take(4));
        // The recorded copy is the file lp was given, read back with PDFium to check that both
        // pages survived stamping.
        using var doc = new PdfiumRenderer().Open(File.ReadAllBytes(copy));
        Assert.Equal(2, doc.PageCount);
        // The stamp adds far more ink than the page's one line of text.
        using var plain = new PdfiumRenderer().Open(TestPdf.Create(2, "Invoice"));
        Assert.True(Ink(doc.Render(0, 50)) > 2 * Ink(plain.Render(0, 50)));
    }

    [Fact]
    public async Task Async_AnswersQueued_AndTheJobCanBeFollowed()
    {
        using var server = new PrintServer(o => o.Printing.Mode = PrintMode.Async);
        var client = server.Client();

        var response = await client.PostAsync("/api/print/cprint", PrintServer.Body(PrintServer.Package()));
        var body = await response.Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal(HttpStatusCode.Accepted, response.StatusCode);
        Assert.Equal("queued", body.GetProperty("state").GetString());

        var id = body.GetProperty("jobs")[0].GetString();
        string? state = null;
        // Polls up to 100 times, 50 ms apart (about five seconds), stopping as soon as the job
        // reads "printed".
        for (var i = 0; i < 100 && state != "printed"; i++, await Task.Delay(50))
            state = (await client.GetFromJsonAsync<JsonElement>($"/api/jobs/{id}")).GetProperty("state").GetString();
        Assert.Equal("printed", state);
        // A job id the server never issued gives 404.
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/api/jobs/unknown")).StatusCode);
    }

    [Theory]
    [InlineData(OutputMode.SaveToFolder, "saved", 0)]
    [InlineData(OutputMode.Both, "printed", 1)]
    public async Task OutputModes_SaveTheFile_AndPrintOnlyWhenAsked(OutputMode mode, string state, int prints)
    {
        // SaveToFolder answers "saved" with no lp call, and Both answers "printed" with one.
        // Either way, exactly one PDF lands in the output folder.
        using var server = new PrintServer(o => o.Output.Mode = mode);
        var response = await server.Client().PostAsync("/api/print/cprint", PrintServer.Body(PrintServer.Package()));

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal(state, (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("state").GetString());
        Assert.Single(Directory.GetFiles(server.Output, "*.pdf"));
        Assert.Equal(prints, server.Lp.Calls.Count);
    }

    public static TheoryData<string, int> Refusals() => new()
    {
        { "no key", 401 }, { "content type", 415 }, { "too large", 413 }, { "corrupt", 400 },
        { "unknown queue", 404 }, { "encrypted", 422 }, { "copies", 422 }, { "spool full", 429 }, { "output full", 507 },
    };

    [Theory]
    [MemberData(nameof(Refusals))]
    public async Task Refusals_AnswerTheirStatus_AndPrintNothing(string what, int status)
    {
        using var server = new PrintServer(o =>
        {
            // The limit of 200,000 bytes for both body and PDF makes the 250,000-byte "too large"
            // body give 413, while the small test PDFs pass.
            o.Limits.MaxBodyBytes = o.Limits.MaxPdfBytes = 200_000;
            o.Limits.MaxQueuePerPrinter = 3;
            if (what == "spool full") o.Limits.SpoolMaxBytes = 100;
            // Output is limited to 100 bytes, and Both makes the job write there, so the output
            // check is reached.
            if (what == "output full") (o.Output.Mode, o.Limits.OutputMaxBytes) = (OutputMode.Both, 100);
        });
        // The "no key" case uses CreateClient instead of Client(), so the request goes out without
        // the key that Client() adds and is refused with 401.
        var client = what == "no key" ? server.CreateClient() : server.Client();
        var pdf = TestPdf.Create(1, "Test");
        var package = what switch
        {
            "too large" => new byte[250_000],
            "corrupt" => "PK not a zip"u8.ToArray(),
            "unknown queue" => PrintServer.Package(printer: "Nowhere"),
            "encrypted" => PrintServer.Package([.. pdf, .. "trailer << /Encrypt 9 0 R >>\n%%EOF\n"u8]),
            "copies" => PrintServer.Package(copies: 4),
            _ => PrintServer.Package(),
        };

        var response = await client.PostAsync("/api/print/cprint",
            PrintServer.Body(package, what == "content type" ? "text/plain" : PrintEndpoints.CprintContentType));

        Assert.Equal(status, (int)response.StatusCode);
        // No refusal may reach the printer, whatever its status.
        Assert.Empty(server.Lp.Calls);
    }

    [Fact]
    public async Task AJobSpooledWhenTheServerStops_PrintsAfterRestart()
    {
        // Every lp call fails with "not accepting jobs". Five attempts and a one-hour retry delay
        // keep the job spooled after its first failure.
        var lp = new FakeLp(Directory.CreateTempSubdirectory("srvprint").FullName) { Answer = _ => (1, "Destination \"Office\" is not accepting jobs.") };
        string dir;
        using (var first = new PrintServer(o => (o.Printing.Mode, o.Printing.MaxAttempts, o.Printing.RetryDelays) = (PrintMode.Async, 5, [TimeSpan.FromHours(1)]), lp: lp))
        {
            dir = first.Dir;
            await first.Client().PostAsync("/api/print/cprint", PrintServer.Body(PrintServer.Package()));
            // Waits up to 200 times 20 ms for the first failed attempt; the first server is then
            // disposed with the job still spooled.
            for (var i = 0; i < 200 && lp.Calls.IsEmpty; i++) await Task.Delay(20);
        }

        // The second server reuses the first one's directory and brings its own fake lp, whose
        // single call shows the job was resumed from the spool.
        using var second = new PrintServer(dir: dir);
        _ = second.Services; // starts the host, which resumes the spool
        for (var i = 0; i < 100 && second.Lp.Calls.IsEmpty; i++) await Task.Delay(50);
        Assert.Single(second.Lp.Calls);
    }

    [Fact]
    public async Task AJobWhosePrinterIsGone_FailsAfterMaxAttempts_IsKeptFailed_ThenRetentionRemovesIt()
    {
        // With three attempts and zero retention days, the failed job can be purged at once. The
        // request gets its answer only after all three attempts fail, and that answer is 502.
        using var server = new PrintServer(o => (o.Printing.MaxAttempts, o.Spool.FailedRetentionDays) = (3, 0));
        server.Lp.Answer = _ => (1, "lp: The printer or class does not exist.");
        var client = server.Client();

        var response = await client.PostAsync("/api/print/cprint", PrintServer.Body(PrintServer.Package()));

        Assert.Equal(HttpStatusCode.BadGateway, response.StatusCode);
        Assert.Equal(3, server.Lp.Calls.Count);
        var spool = server.Services.GetRequiredService<SpoolStore>();
        Assert.Equal(SpoolStatus.Failed, Assert.Single(spool.ReadAll()).Status);
        // PurgeFailed reports one removed job, and the spool is then empty.
        Assert.Equal(1, spool.PurgeFailed());
        Assert.Empty(spool.ReadAll());
    }

    [Fact]
    public async Task TestPrintWithoutATarget_ExitsWith2()
    {
        // --test-print with no printer or target exits with 2.
        Assert.Equal(2, await CliCommands.RunAsync(["--test-print"], new LocalPrintOptions()));
    }

    [Fact]
    public async Task APdfTheWorkerProcessRefuses_IsRefusedWith422_NotPrinted()
    {
        var warnings = new List<string>();
        // Starts the server binary from the test output folder with --pdf-worker, so PDFs are
        // checked in a separate process.
        var worker = new WorkerCommand(Path.Combine(AppContext.BaseDirectory, "JalnoBexServer"), ["--pdf-worker"]);
        using var server = new PrintServer(probe: () => new PdfProbe(worker, WorkerBudget.Default, warnings.Add));
        // Passes the server's structural check; PDFium in the worker cannot read it.
        var damaged = "%PDF-1.4\n1 0 obj << /Type /Page >> endobj\nbroken\n%%EOF\n"u8.ToArray();

        var response = await server.Client().PostAsync("/api/print/cprint", PrintServer.Body(PrintServer.Package(damaged)));

        Assert.Equal(422, (int)response.StatusCode);
        Assert.Empty(server.Lp.Calls);
        Assert.Empty(warnings); // the memory limit was applied
    }

    private static int Ink(PixelBuffer page)
    {
        using (page)
        {
            var span = page.AsSpan();
            var ink = 0;
            // Counts the pixels whose first byte in each 4-byte pixel is below 250, that is,
            // pixels not near white in that channel. The using block disposes the buffer
            // afterwards.
            for (var i = 0; i < span.Length; i += 4) if (span[i] < 250) ink++;
            return ink;
        }
    }
}
