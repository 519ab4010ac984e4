/*
 * Checks the print path's rules through an in-process PrintServer and by calling CupsArguments and
 * FileNameSanitizer directly. In the server tests, Lp answers each call with the exit code and
 * message the test sets, and records every call. The assertions therefore rest on the HTTP status
 * together with how many lp calls were made and what they received. The cases cover retries on
 * transient errors, the poison limit, per-printer capacity, raw PDF hand-off, lp's argument order,
 * name and option checks, and document name cleaning.
 */
using System.Drawing;
using System.Net;
using JalnoBex.Server.Config;
using JalnoBex.Server.Printing.Cups;
using JalnoBex.Server.Security;
using JalnoBex.Server.Tools;
using Microsoft.Extensions.Configuration;

namespace JalnoBex.Tests.Server;

/// <summary>The rules the print path rests on: retries, the poison limit, capacity, lp's arguments, RawPdf.</summary>
public class PrintRuleTests
{
    [Theory]
    [InlineData("Destination \"Office\" is not accepting jobs.", 200, 2)] // transient, then printed
    [InlineData("lp: Unsupported document-format", 502, 1)]               // permanent: no retry
    public async Task ALpFailure_IsRetriedOnlyWhenTransient(string firstError, int status, int calls)
    {
        using var server = new PrintServer();
        // Only the call where n is 1 fails, with the given text; every later lp call exits 0 with
        // no message.
        server.Lp.Answer = n => n == 1 ? (1, firstError) : (0, "");

        var response = await server.Client().PostAsync("/api/print/cprint", PrintServer.Body(PrintServer.Package()));

        Assert.Equal(status, (int)response.StatusCode);
        // The call count is what tells the cases apart: a transient message gives a second,
        // successful call (200), while a permanent one stops after one call with 502.
        Assert.Equal(calls, server.Lp.Calls.Count);
    }

    [Fact]
    public void ConfiguredRetryDelays_ReplaceTheDefault()
    {
        // Index 0 binds a one-entry list. Asserting the whole list is exactly one second shows
        // that configured delays replace the default ones rather than being added after them.
        var config = new ConfigurationBuilder().AddInMemoryCollection([new("LocalPrint:Printing:RetryDelays:0", "00:00:01")]).Build();
        Assert.Equal([TimeSpan.FromSeconds(1)], config.GetSection("LocalPrint").Get<LocalPrintOptions>()!.Printing.RetryDelays);
    }

    [Fact]
    public async Task APrinterIsNoLongerUsed_AfterPoisonJobLimitFailedJobs()
    {
        // Every lp call fails with an abort message. With a limit of 2, all three posts answer
        // 502, but lp is called only twice: the third job is refused without reaching lp. One call
        // per job also means this message is not retried.
        using var server = new PrintServer(o => o.Printing.PoisonJobLimit = 2);
        server.Lp.Answer = _ => (1, "lp: job aborted by the printer");
        var client = server.Client();

        for (var i = 0; i < 3; i++)
            Assert.Equal(HttpStatusCode.BadGateway,
                (await client.PostAsync("/api/print/cprint", PrintServer.Body(PrintServer.Package()))).StatusCode);

        Assert.Equal(2, server.Lp.Calls.Count);
    }

    [Fact]
    public async Task ABatchBeyondAPrintersCapacity_IsRefusedWith429()
    {
        var release = new TaskCompletionSource();
        // The mode is async and each printer holds at most one queued job. Gate is the unfinished
        // release task, so the first job stays held and keeps the only slot.
        using var server = new PrintServer(o => (o.Printing.Mode, o.Limits.MaxQueuePerPrinter) = (PrintMode.Async, 1));
        server.Lp.Gate = release.Task;
        var client = server.Client();

        var first = await client.PostAsync("/api/print/cprint", PrintServer.Body(PrintServer.Package()));
        var second = await client.PostAsync("/api/print/cprint", PrintServer.Body(PrintServer.Package()));
        // Completes the gate so the held job can finish before the server is disposed.
        release.SetResult();

        Assert.Equal(HttpStatusCode.Accepted, first.StatusCode);
        Assert.Equal(HttpStatusCode.TooManyRequests, second.StatusCode);
        Assert.NotNull(second.Headers.RetryAfter);
    }

    [Theory]
    [InlineData(true, null, true)]     // the submitted PDF itself
    [InlineData(true, "COPY", false)]  // a watermark is never dropped: rendered and stamped
    [InlineData(false, null, false)]
    public async Task RawPdf_HandsTheSubmittedPdfToLp_UnlessItMustBeStamped(bool raw, string? watermark, bool same)
    {
        var pdf = TestPdf.Create(1, "Raw");
        using var server = new PrintServer(o => o.Printers[0].RawPdf = raw);

        await server.Client().PostAsync("/api/print/cprint", PrintServer.Body(PrintServer.Package(pdf, watermark: watermark)));

        // Lp's Copy file is compared with the submitted bytes. They match only when RawPdf is on
        // and no watermark is set. Assert.Single also requires exactly one lp call per post.
        Assert.Equal(same, pdf.SequenceEqual(File.ReadAllBytes(Assert.Single(server.Lp.Calls).Copy)));
    }

    [Theory]
    [InlineData(595, 842, PageScaling.FitToPage, null, "media=A4", "print-scaling=fit")]
    [InlineData(792, 612, PageScaling.Actual, null, "media=Letter", "print-scaling=none")]
    [InlineData(288, 144, PageScaling.FitToPage, null, "media=Custom.144x288", "print-scaling=fit")]
    [InlineData(595, 842, PageScaling.FitToPage, "Custom.100x50mm", "media=Custom.100x50mm", "print-scaling=fit")]
    public void LpArguments_NameQueueCopiesMediaScaling_ThenTheConfiguredOptions(
        float width, float height, PageScaling scaling, string? cupsMedia, string media, string fit)
    {
        // The lp call "print-scaling=auto" is a configured option. The expected order below is
        // queue, copies, title, media, scaling, then configured options, then the file path last.
        var printer = new PrinterOptions { SystemName = "Office", Scaling = scaling, CupsMedia = cupsMedia, CupsOptions = ["print-scaling=auto"] };

        // Media follows the page size regardless of orientation: 595x842 gives A4 and 792x612
        // gives Letter. An unlisted 288x144 gives Custom.144x288, smaller side first. A set
        // CupsMedia replaces the derived value.
        var args = CupsArguments.Lp(printer, "Invoice.pdf", 2, new SizeF(width, height), "/tmp/job.pdf");

        Assert.Equal(["-d", "Office", "-n", "2", "-t", "Invoice.pdf", "-o", media, "-o", fit,
            "-o", "print-scaling=auto", "/tmp/job.pdf"], args);
    }

    [Theory]
    [InlineData("Office-2_a.b", true, true, false)]
    [InlineData("media=A4", false, false, true)]
    [InlineData("Office 2", false, false, false)]
    [InlineData("a=b c", false, false, false)]
    [InlineData("Office\n", false, false, false)]
    [InlineData("=x", false, false, false)]
    public void CupsNamesAndOptions_AreCheckedBeforeTheyReachLp(string text, bool queue, bool media, bool option)
    {
        // A queue name and a media value pass only as a plain token of letters, digits, '-', '_'
        // and '.'. An extra option needs a key=value form. Spaces, newlines and an empty key fail
        // all three checks.
        Assert.Equal(queue, CupsArguments.IsValidQueue(text));
        Assert.Equal(media, CupsArguments.IsValidMedia(text));
        Assert.Equal(option, CupsArguments.IsValidExtraOption(text));
    }

    [Theory]
    [InlineData("Invoice 42.pdf", "Invoice 42.pdf")]
    [InlineData("..\\..\\Windows/evil\u0001.PDF", "....Windowsevil.pdf")]
    [InlineData("  ", "document.pdf")]
    [InlineData(null, "document.pdf")]
    public void DocumentNames_LoseSeparatorsAndControls_AndSanitisingTwiceChangesNothing(string? name, string expected)
    {
        // Backslashes, slashes and control characters are dropped, and ".PDF" becomes ".pdf".
        // Blank or null input gives "document.pdf". Running the result through again must change
        // nothing.
        Assert.Equal(expected, FileNameSanitizer.Sanitize(name));
        Assert.Equal(expected, FileNameSanitizer.Sanitize(FileNameSanitizer.Sanitize(name)));
        // A 300-character name is cut to 100 characters.
        Assert.Equal(100, FileNameSanitizer.Sanitize(new string('x', 300)).Length);
    }
}
