using JalnoBex.Pdf;
using JalnoBex.Server.Config;
using JalnoBex.Stamping;

namespace JalnoBex.Server.Printing.Cups;

/// <summary>
/// Prints a PDF through CUPS: the submitted PDF itself (<see cref="PrinterOptions.RawPdf"/>), or
/// every page rendered, stamped and written as an image PDF, handed to <c>lp</c>.
/// </summary>
internal sealed class CupsPrinter(ICupsRunner runner, Func<PdfProbe?> probe, Func<TimeSpan> submitTimeout,
    IPdfRenderer? renderer = null) : IPdfPrinter
{
    private readonly IPdfRenderer _renderer = renderer ?? new PdfiumRenderer();

    /// <summary>lp's messages (run with LC_ALL=C) for a queue that is missing, paused or unreachable now but may come back.</summary>
    private static readonly string[] Transient =
        ["does not exist", "not accepting", "paused", "offline", "Unable to connect"];

    public Task<int> PrintAsync(string pdfPath, string jobName, PrinterOptions printer,
        int maxPages, CancellationToken ct, string? watermark = null)
        => Task.Run(() => PrintCoreAsync(pdfPath, jobName, printer, maxPages, ct, watermark), ct);

    private async Task<int> PrintCoreAsync(string pdfPath, string jobName, PrinterOptions printer,
        int maxPages, CancellationToken ct, string? watermark)
    {
        // Whole-document check in the isolated worker BEFORE the in-process parse.
        var bytes = await File.ReadAllBytesAsync(pdfPath, ct);
        probe()?.Verify(bytes, maxPages, printer.MaxDpi, ct);

        IPdfDoc doc;
        try { doc = _renderer.Open(bytes); }
        catch (PdfRejectedException) { throw; }
        catch (InvalidOperationException ex) { throw new PrintFailedException(ex.Message, retryable: false, ex); }
        catch (Exception ex) when (ex is not OutOfMemoryException) { throw new PdfRejectedException("The PDF could not be opened.", ex); }

        string? rendered = null;
        try
        {
            int pages;
            List<string> args;
            using (doc)
            {
                pages = doc.PageCount;
                if (pages < 1 || pages > maxPages)
                    throw new PdfRejectedException($"The PDF has {pages} pages; the limit is {maxPages}.", null);
                // A watermark is never dropped: a stamped job always takes the image path.
                var file = printer.RawPdf && string.IsNullOrWhiteSpace(watermark)
                    ? pdfPath
                    : rendered = Render(doc, printer, watermark, ct);
                // Each copy is its own spooled job, so one lp call prints one copy.
                args = CupsArguments.Lp(printer, jobName, 1, doc.PageSizePoints(0), file);
            }

            var result = await runner.RunAsync("lp", args, submitTimeout(), ct);
            if (result.TimedOut) throw new PrintTimeoutException();
            if (!result.Ok)
            {
                var message = (result.StdErr + result.StdOut).Trim();
                throw new PrintFailedException($"lp failed ({result.ExitCode}): {message}",
                    Transient.Any(t => message.Contains(t, StringComparison.OrdinalIgnoreCase)));
            }
            return pages;
        }
        finally
        {
            if (rendered is not null) File.Delete(rendered);
        }
    }

    /// <summary>Every page at MaxDpi, stamped when there is a watermark, each on a sheet its own size; returns the temporary file.</summary>
    private static string Render(IPdfDoc doc, PrinterOptions printer, string? watermark, CancellationToken ct)
    {
        var dpi = Math.Clamp(printer.MaxDpi, 36, 1200);
        // Created owner-only by the runtime; deleted once lp has read it.
        var path = Path.GetTempFileName();
        try
        {
            using var writer = new ImagePdfWriter(File.Create(path));
            for (var i = 0; i < doc.PageCount; i++)
            {
                ct.ThrowIfCancellationRequested();
                var size = doc.PageSizePoints(i);
                using var page = doc.Render(i, dpi, ct);
                // A page that cannot be stamped is refused, never printed bare.
                try { if (!string.IsNullOrWhiteSpace(watermark)) WatermarkStamp.ApplyRequired(page, dpi, watermark); }
                catch (StampFailedException ex) { throw new PdfRejectedException(ex.Message, ex); }
                writer.AddPage(page, size.Width, size.Height);
            }
            writer.Finish();
            return path;
        }
        catch
        {
            File.Delete(path);
            throw;
        }
    }
}
