using System.Drawing;

namespace JalnoBex.Pdf;

/// <summary>
/// The checks every page passes before pixels are allocated for it.
/// </summary>
internal static class RenderGuard
{
    /// <summary>Positive and finite in both directions.</summary>
    public static bool IsUsable(SizeF pagePoints) =>
        pagePoints.Width > 0 && pagePoints.Height > 0 &&
        !float.IsInfinity(pagePoints.Width) && !float.IsInfinity(pagePoints.Height);

    /// <summary>
    /// The pixel size of a page at <paramref name="dpi"/> (points × dpi / 72, at least one pixel).
    /// </summary>
    /// <exception cref="PdfRejectedException">The page has no usable size, or its BGRA buffer would not fit an int length.</exception>
    public static (int Width, int Height) PixelSize(SizeF pagePoints, int dpi)
    {
        if (!IsUsable(pagePoints))
            throw new PdfRejectedException("The page has no usable size.");
        var width = Math.Max(1d, Math.Round(pagePoints.Width * (double)dpi / 72d));
        var height = Math.Max(1d, Math.Round(pagePoints.Height * (double)dpi / 72d));
        // Computed in double, so a huge page is refused here instead of overflowing.
        if (width * height * 4 > int.MaxValue)
            throw new PdfRejectedException($"The page is too large to render at {dpi} dpi.");
        return ((int)width, (int)height);
    }
}
