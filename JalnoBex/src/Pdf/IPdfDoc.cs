/*
 * Open PDF document giving its page count and page sizes in points, and rendering pages to pixel
 * buffers with optional cancellation.
 */
using System.Drawing;

namespace JalnoBex.Pdf;

public interface IPdfDoc : IDisposable
{
    int PageCount { get; }

    SizeF PageSizePoints(int page);

    PixelBuffer Render(int page, int dpi, CancellationToken ct = default);
}
