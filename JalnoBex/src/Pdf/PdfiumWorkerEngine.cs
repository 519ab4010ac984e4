/*
 * Hosts one pdfium document inside the worker process and answers the open, page-size and render
 * requests that PdfWorkerLoop reads from standard input. Open must come first, because later calls
 * go through Require, which throws when no document is loaded. Rejections raised by pdfium are
 * rethrown as PdfRejectedByEngineException.
 */
using System;
using JalnoBex.Isolation;

namespace JalnoBex.Pdf;

/// <summary>
/// Runs in the isolated worker process: owns one pdfium document and answers its queries.
/// </summary>
internal sealed class PdfiumWorkerEngine : IPdfWorkerEngine, IDisposable
{
    private IPdfDoc? _doc;

    public static int RunWorker()
    {
        // Speaks to the parent over the redirected stdio.
        return PdfWorkerLoop.Run(Console.OpenStandardInput(), Console.OpenStandardOutput(),
                                 new PdfiumWorkerEngine());
    }

    public int Open(byte[] pdf)
    {
        // The previous document is closed and cleared before the new one opens. If the new one is
        // rejected, later queries then fail in Require instead of answering for the old file.
        _doc?.Dispose();
        _doc = null;
        try
        {
            _doc = new PdfiumRenderer().Open(pdf);
        }
        catch (PdfRejectedException ex)
        {
            throw new PdfRejectedByEngineException(ex.Message, ex);
        }
        return _doc.PageCount;
    }

    public (float Width, float Height) PageSize(int page)
    {
        var size = Require().PageSizePoints(page);
        return (size.Width, size.Height);
    }

    public RenderedPage Render(int page, int dpi)
    {
        PixelBuffer buffer;
        try
        {
            buffer = Require().Render(page, dpi);
        }
        catch (PdfRejectedException ex)
        {
            throw new PdfRejectedByEngineException(ex.Message, ex);
        }
        return new RenderedPage(buffer.Width, buffer.Height, buffer.Stride,
                                buffer.Scan0, buffer);
    }

    private IPdfDoc Require() =>
        _doc ?? throw new PdfRejectedByEngineException("No document is open.", null);

    public void Dispose() => _doc?.Dispose();
}
