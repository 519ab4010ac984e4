using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.IO;
using JalnoBex.Pdf;
using JalnoBex.Server.Config;
using JalnoBex.Stamping;

namespace JalnoBex.Server.Printing;

/// <summary>
/// Prints a PDF through a GDI+ PrintDocument: each page gets its own paper
/// size, is rendered at ~printer resolution and sent as a GDI+ bitmap.
/// </summary>
public sealed class PdfiumPrintDocumentPrinter : IPdfPrinter
{
    // The isolation probe factory and the renderer. Both optional: no probe
    // by default, and the in-process PDFium renderer.
    private readonly Func<PdfProbe?> _probe;
    private readonly IPdfRenderer _renderer;

    internal PdfiumPrintDocumentPrinter(Func<PdfProbe?>? probe = null, IPdfRenderer? renderer = null)
    {
        _probe = probe ?? (() => null);
        _renderer = renderer ?? new PdfiumRenderer();
    }

    public Task<int> PrintAsync(string pdfPath, string jobName, PrinterOptions printer,
        int maxPages, CancellationToken ct, string? watermark = null)
        => Task.Factory.StartNew(() => Print(pdfPath, jobName, printer, maxPages, ct, watermark), ct,
            TaskCreationOptions.LongRunning, TaskScheduler.Default);

    private int Print(string pdfPath, string jobName, PrinterOptions printer, int maxPages, CancellationToken ct,
        string? watermark)
    {
        // Whole-document check in the isolated worker BEFORE the in-process parse.
        var bytes = File.ReadAllBytes(pdfPath);
        // With no probe configured the factory returns null and this check is skipped.
        _probe()?.Verify(bytes, maxPages, printer.MaxDpi, ct);

        IPdfDoc pdfDoc;
        // Rejections pass through unchanged; an InvalidOperationException becomes a non-retryable
        // print failure; any other error except running out of memory is treated as a bad PDF.
        try { pdfDoc = _renderer.Open(bytes); }
        catch (PdfRejectedException) { throw; }
        catch (InvalidOperationException ex) { throw new PrintFailedException(ex.Message, retryable: false, ex); }
        catch (Exception ex) when (ex is not OutOfMemoryException) { throw new PdfRejectedException("The PDF could not be opened.", ex); }

        using (pdfDoc)
            return PrintDocument(pdfDoc, jobName, printer, maxPages, ct, watermark);
    }

    private static int PrintDocument(IPdfDoc pdfDoc, string jobName,
        PrinterOptions printer, int maxPages, CancellationToken ct, string? watermark)
    {
        var pageCount = pdfDoc.PageCount;
        // A page count of zero is rejected as well as one above the limit.
        if (pageCount < 1 || pageCount > maxPages)
            throw new PdfRejectedException($"The PDF has {pageCount} pages; the limit is {maxPages}.", null);

        using var doc = new PrintDocument { DocumentName = jobName };
        doc.PrinterSettings.PrinterName = printer.SystemName;
        // A printer that is missing now may come back, so this is retryable.
        if (!doc.PrinterSettings.IsValid)
            throw new PrintFailedException("The printer is not available.", retryable: true);

        // Integration-test seam: write the spooled EMF to a file instead
        // of sending it to the printer (never set in the service host).
        var toFile = Environment.GetEnvironmentVariable("JALNOBEX_SERVER_PRINT_TO_FILE");
        if (!string.IsNullOrEmpty(toFile))
        {
            doc.PrinterSettings.PrintToFile = true;
            doc.PrinterSettings.PrintFileName = toFile;
        }
        if (printer.Duplex is { } duplex)
            doc.PrinterSettings.Duplex = duplex ? Duplex.Vertical : Duplex.Simplex;
        // StandardPrintController shows no progress dialog, which a background service cannot
        // display.
        doc.PrintController = new StandardPrintController();
        doc.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);

        var pageIndex = 0;
        // Read by the spooler error handler to decide whether a retry could print pages twice.
        var started = false;   // first PrintPage event fired
        Exception? failure = null;
        // Each page is sized from its own page size at page setup
        // (QueryPageSettings runs before each page).
        var sizes = new SizeF[pageCount];
        // All page sizes are read before printing starts, so a bad page is rejected before the
        // spooler gets anything.
        try
        {
            for (var i = 0; i < pageCount; i++)
                sizes[i] = pdfDoc.PageSizePoints(i);
        }
        catch (PdfRejectedException) { throw; }
        catch (Exception ex) { throw new PdfRejectedException("The PDF page sizes could not be read.", ex); }

        doc.QueryPageSettings += (_, e) =>
        {
            if (ct.IsCancellationRequested) { e.Cancel = true; return; }
            // pageIndex is advanced only in PrintPage, so here it is the page about to be printed.
            ApplyPaper(e.PageSettings, sizes[pageIndex]);
        };
        doc.PrintPage += (_, e) =>
        {
            started = true;
            // Cancelling the event ends the whole print run, not just this page.
            if (ct.IsCancellationRequested || e.Graphics is null) { e.Cancel = true; return; }
            try
            {
                DrawPage(e, pdfDoc, pageIndex, sizes[pageIndex], printer, watermark, ct);
            }
            catch (Exception ex) { failure = ex; e.Cancel = true; return; }
            pageIndex++;
            e.HasMorePages = pageIndex < pageCount;
        };

        try
        {
            doc.Print();
        }
        catch (Exception ex) when (ex is InvalidPrinterException or System.ComponentModel.Win32Exception)
        {
            // Before the first page the spooler accepted nothing, so a retry
            // cannot create a duplicate printed job.
            throw new PrintFailedException("The spooler rejected the job.", retryable: !started, ex);
        }
        // Cancellation is checked before a stored page failure, so a cancelled job reports
        // cancellation.
        ct.ThrowIfCancellationRequested();
        if (failure is StampFailedException sf) throw new PdfRejectedException(sf.Message, sf);
        if (failure is PdfRejectedException rejected) throw rejected;
        if (failure is not null) throw new PdfRejectedException("A page could not be rendered.", failure);

        // The number of pages actually drawn, lower than the page count when printing stopped
        // early.
        return pageIndex;
    }

    /// <summary>
    /// Selects the paper size and orientation for one page from its size.
    /// </summary>
    private static void ApplyPaper(PageSettings settings, SizeF sizePoints)
    {
        // Match by dimensions, not by paper name.
        var papers = settings.PrinterSettings.PaperSizes.Cast<PaperSize>().ToList();
        var choice = PaperSelection.Choose(sizePoints, papers.Select(p => (p.PaperName, p.Width, p.Height)));
        settings.Landscape = choice.Landscape;
        settings.PaperSize = choice.MatchedName is null
            // A size the printer does not advertise is requested as a custom paper.
            ? new PaperSize("Custom", choice.Width, choice.Height)
            : papers.First(p => p.PaperName == choice.MatchedName && p.Width == choice.Width && p.Height == choice.Height);
    }

    private static void DrawPage(PrintPageEventArgs e, IPdfDoc pdfDoc, int index, SizeF sizePoints,
        PrinterOptions printer, string? watermark, CancellationToken ct)
    {
        var g = e.Graphics!;
        // Render near printer resolution, capped by configuration.
        var dpi = e.PageSettings.PrinterResolution.X;
        if (dpi <= 0) dpi = printer.MaxDpi;
        // The configured maximum is also capped to the 36-1200 range, so a bad setting cannot push
        // rendering outside it.
        dpi = Math.Clamp(Math.Min(dpi, printer.MaxDpi), 36, 1200);

        using var buffer = pdfDoc.Render(index, dpi, ct);
        if (!string.IsNullOrWhiteSpace(watermark)) WatermarkStamp.ApplyRequired(buffer, dpi, watermark, null);

        var hardX = e.PageSettings.HardMarginX;
        var hardY = e.PageSettings.HardMarginY;
        var target = PaperSelection.Target(printer.Scaling, sizePoints,
            e.PageBounds.Size, buffer.Size, hardX, hardY);

        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
        // Display units are hundredths of an inch on printers, the unit Target works in.
        g.PageUnit = GraphicsUnit.Display;
        using var bitmap = PixelBufferGdi.AsBitmap(buffer);
        g.DrawImage(bitmap, target);
    }
}
