using System.Drawing;
using System.Drawing.Printing;
using JalnoBex.Client.Printing.Pdf;
using JalnoBex.Client.Core;
using JalnoBex.Pdf;
using JalnoBex.Stamping;

namespace JalnoBex.Client.Printing;

/// <summary>
/// Renders PDF pages with PDFium and sends them through the Windows spool. The watermark is applied
/// in memory per page and never written to a file.
/// </summary>
public sealed class PdfiumPrinter : IPdfPrinter
{
	/// <summary>
	/// PDF page sizes are in points; 72 points make an inch, so 612 points is 850 hundredths of an
	/// inch.
	/// </summary>
	private const float PointsPerInch = 72f;

	/// <summary>Tolerance, in 1/100 inch, within which a PrintDocument.PaperSize counts as the requested paper.</summary>
	private const float PaperToleranceHundredthsInch = 8f;

	private readonly IPdfRenderer _renderer;

	public PdfiumPrinter(IPdfRenderer? renderer = null)
	{
		_renderer = renderer ?? new PdfiumRenderer();
	}

	private static bool HasWatermark(PrintRequest request) => !string.IsNullOrWhiteSpace(request.Watermark);

	/// <summary>The per-page rendering density: the printer's, capped by the configured limit.</summary>
	internal static int ChooseDpi(int deviceDpi, int maxDpi)
	{
		// Whatever the configuration says, rendering stays between 36 and 1200 dpi.
		var cap = Math.Clamp(maxDpi, 36, 1200);
		// A driver that reports no resolution (zero or negative) is rendered at the cap. Example:
		// device 600, limit 300 gives 300; device 150, limit 300 gives 150.
		return deviceDpi <= 0 ? cap : Math.Clamp(deviceDpi, 36, cap);
	}

	/// <summary>
	/// The rectangle, in hundredths of an inch relative to the printable area's origin, that the page
	/// fills when fitted: aspect preserved, scaled until it fits, and centred.
	/// </summary>
	internal static RectangleF ComputeTarget(SizeF pagePoints, Rectangle pageBounds, float hardMarginX, float hardMarginY, bool fitToPage)
	{
		var widthHundredths = pagePoints.Width / PointsPerInch * 100f;
		var heightHundredths = pagePoints.Height / PointsPerInch * 100f;

		if (!fitToPage)
		{
			// Unfitted pages are placed at the physical paper corner, so the hard margin is
			// subtracted because the graphics origin is the printable area's corner.
			return new RectangleF(-hardMarginX, -hardMarginY, widthHundredths, heightHundredths);
		}

		// The smaller ratio wins so both sides fit. Example: an 850x1100 page in 800x1000 bounds
		// scales by min(0.941, 0.909) = 0.909.
		var scale = Math.Min(pageBounds.Width / widthHundredths, pageBounds.Height / heightHundredths);
		var scaledWidth = widthHundredths * scale;
		var scaledHeight = heightHundredths * scale;

		return new RectangleF(
			-hardMarginX + (pageBounds.Width - scaledWidth) / 2f,
			-hardMarginY + (pageBounds.Height - scaledHeight) / 2f,
			scaledWidth,
			scaledHeight);
	}

	/// <inheritdoc />
	public int Print(byte[] pdf, string jobName, PrintRequest request, CancellationToken ct)
	{
		using IPdfDoc doc = OpenChecked(pdf, request);
		var pageCount = doc.PageCount;
		var pageSizes = new SizeF[pageCount];
		for (var i = 0; i < pageCount; i++)
		{
			pageSizes[i] = doc.PageSizePoints(i);
		}

		using var document = new PrintDocument();
		document.DocumentName = jobName;
		document.PrinterSettings.PrinterName = request.PrinterName;

		if (!document.PrinterSettings.IsValid)
		{
			throw new InvalidOperationException("The printer is not available.");
		}

		// Copies is a short and must be at least one; the request is held to 1..99.
		document.PrinterSettings.Copies = (short)Math.Clamp(request.Copies, 1, 99);

		// Dry-run mode for verification only: send the job to a file instead of a device. Never set by the
		// normal path; enabled by the JALNOBEX_PRINT_TO_FILE environment variable.
		var printToFile = Environment.GetEnvironmentVariable("JALNOBEX_PRINT_TO_FILE");
		if (!string.IsNullOrEmpty(printToFile))
		{
			document.PrinterSettings.PrintToFile = true;
			document.PrinterSettings.PrintFileName = printToFile;
		}

		document.PrintController = new StandardPrintController();
		// Zero margins let the fitted rectangle use PageBounds as the whole sheet.
		document.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);

		var page = 0;
		Exception? failure = null;

		document.QueryPageSettings += (_, e) =>
		{
			if (ct.IsCancellationRequested)
			{
				e.Cancel = true;
				return;
			}

			// QueryPageSettings runs before PrintPage for the same page, and page is only advanced
			// in PrintPage, so both handlers see the same index.
			ApplyPaper(e.PageSettings, pageSizes[page]);
		};

		document.PrintPage += (_, e) =>
		{
			if (ct.IsCancellationRequested || e.Graphics is null)
			{
				e.Cancel = true;
				return;
			}

			try
			{
				DrawRaster(e, doc, page, pageSizes[page], request, ct);
			}
			catch (Exception ex)
			{
				// A print-event handler must never let an exception escape into GDI+.
				failure = ex;
				// Cancelling stops the job with page still pointing at the failed page, which
				// Conclude reads as incomplete.
				e.Cancel = true;
				return;
			}

			// The counter moves only after a page drew successfully, so it ends as the number of
			// pages printed.
			page++;
			e.HasMorePages = page < pageCount;
		};

		// Cancellation aborts PDFium's own loop instead of waiting for the next page boundary: a
		// timeout must not leave a spooled copy behind.
		var registration = ct.Register(() => (doc as IAbortablePdfDoc)?.Abort());

		try
		{
			document.Print();
		}
		catch (Exception ex) when (ex is InvalidPrinterException or System.ComponentModel.Win32Exception)
		{
			throw new InvalidOperationException($"The spooler rejected the job: {ex.Message}", ex);
		}
		finally
		{
			registration.Dispose();
		}

		// Print returns normally even when a handler cancelled, so the outcome is decided from
		// what the handlers recorded.
		return Conclude(page, pageCount, failure, ct);
	}

	/// <summary>Interprets what the print handler reported. A job that stopped between pages is a cancellation, not a success.</summary>
	internal static int Conclude(int page, int pageCount, Exception? failure, CancellationToken ct)
	{
		if (failure is null && page >= pageCount)
		{
			return page;
		}

		// Cancellation takes precedence over a render failure raised by the abort it caused.
		ct.ThrowIfCancellationRequested();
		if (failure is OperationCanceledException)
		{
			throw failure;
		}

		if (failure is PdfRejectedException rejected)
		{
			throw rejected;
		}

		if (failure is not null)
		{
			throw new PdfRejectedException("A page could not be rendered.", failure);
		}

		// Reached only when the job stopped early with no failure recorded and no cancellation
		// requested, such as a page with no graphics surface.
		throw new OperationCanceledException($"The print job stopped after {page} of {pageCount} page(s).");
	}

	/// <summary>Opens the PDF and refuses, before any page is printed, one that breaks the limits.</summary>
	private IPdfDoc OpenChecked(byte[] pdf, PrintRequest request)
	{
		IPdfDoc? doc = null;

		try
		{
			doc = _renderer.Open(pdf);

			// An empty document or one over the limit is refused before any paper is spooled.
			if (doc.PageCount < 1 || doc.PageCount > request.MaxPages)
			{
				throw new PdfRejectedException($"The PDF has {doc.PageCount} pages; the limit is {request.MaxPages}.");
			}

			// Prove up front that every page fits the pixel budget even at the top of the allowed range.
			var maxDpi = ChooseDpi(request.MaxDpi, request.MaxDpi);
			for (var page = 0; page < doc.PageCount; page++)
			{
				RenderGuard.PixelSize(doc.PageSizePoints(page), maxDpi);
			}

			return doc;
		}
		catch (Exception ex) when (ex is not PdfRejectedException and not InvalidOperationException)
		{
			doc?.Dispose();
			throw new PdfRejectedException("The PDF could not be opened (it may be damaged or password protected).", ex);
		}
		catch
		{
			doc?.Dispose();
			throw;
		}
	}

	/// <summary>
	/// Sets the job's paper to the page's own size: the driver repaginates otherwise, and page N prints at the
	/// size of page N.
	/// </summary>
	private static void ApplyPaper(PageSettings settings, SizeF sizePoints)
	{
		// A square page counts as portrait.
		var landscape = sizePoints.Width > sizePoints.Height;

		var widthHundredths = sizePoints.Width / PointsPerInch * 100f;
		var heightHundredths = sizePoints.Height / PointsPerInch * 100f;
		// Paper sizes are listed portrait, so a landscape page is matched with its sides swapped.
		var (pw, ph) = landscape ? (heightHundredths, widthHundredths) : (widthHundredths, heightHundredths);

		settings.Landscape = landscape;

		var match = settings.PrinterSettings.PaperSizes
			.Cast<PaperSize>()
			.FirstOrDefault(p => Math.Abs(p.Width - pw) <= PaperToleranceHundredthsInch
				&& Math.Abs(p.Height - ph) <= PaperToleranceHundredthsInch);

		// Without a listed paper within 8/100 inch on both sides, a custom size rounded to whole
		// hundredths is used.
		settings.PaperSize = match ?? new PaperSize("Custom", (int)Math.Round(pw), (int)Math.Round(ph));
	}

	private static void DrawRaster(
		PrintPageEventArgs e,
		IPdfDoc doc,
		int index,
		SizeF sizePoints,
		PrintRequest request,
		CancellationToken ct)
	{
		var graphics = e.Graphics!;
		var dpi = ChooseDpi(e.PageSettings.PrinterResolution.X, request.MaxDpi);

		using PixelBuffer buffer = doc.Render(index, dpi, ct);

		// The stamp is painted into the buffer before it becomes a surface, and is required whenever the
		// request carries one: a page that could not be stamped is never printed without it.
		if (HasWatermark(request))
		{
			try
			{
				WatermarkStamp.ApplyRequired(buffer, dpi, request.Watermark);
			}
			catch (StampFailedException ex)
			{
				throw new PdfRejectedException(ex.Message, ex);
			}
		}

		var target = ComputeTarget(sizePoints, e.PageBounds, e.PageSettings.HardMarginX, e.PageSettings.HardMarginY, request.FitToPage);

		graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
		// Display units on a printer are hundredths of an inch, matching the target rectangle.
		graphics.PageUnit = GraphicsUnit.Display;

		using Bitmap bitmap = PixelBufferGdi.AsBitmap(buffer);

		graphics.DrawImage(bitmap, target);
	}

}
