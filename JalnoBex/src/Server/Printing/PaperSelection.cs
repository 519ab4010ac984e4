using JalnoBex.Server.Config;

namespace JalnoBex.Server.Printing;

/// <summary>
/// A print failure that may be transient (printer offline, queue paused):
/// <see cref="Retryable"/> tells the dispatcher to leave the job for a later
/// drain instead of failing it.
/// </summary>
public sealed class PrintFailedException(string message, bool retryable, Exception? inner = null)
    : Exception(message, inner)
{
    public bool Retryable { get; } = retryable;
}

/// <summary>
/// A page's paper choice: orientation, size in hundredths of an inch, and the
/// name of the printer's paper when one matched.
/// </summary>
public readonly record struct PaperChoice(bool Landscape, int Width, int Height, string? MatchedName)
{
    /// <summary>
    /// True when no advertised paper matched and the size was synthesized from the page.
    /// </summary>
    public bool IsCustom => MatchedName is null;
}

public static class PaperSelection
{
    public const float PointsPerInch = 72f;

    /// <summary>
    /// Largest difference, in hundredths of an inch per dimension, at which a printer's
    /// paper counts as the page's size.
    /// </summary>
    public const float ToleranceHundredthsInch = 8f;

    /// <param name="printerPapers">
    /// The papers the target printer advertises (name, width, height), portrait, in hundredths of an inch.
    /// The nearest one within tolerance is picked; otherwise the page's own size is used.
    /// </param>
    public static PaperChoice Choose(System.Drawing.SizeF sizePoints, IEnumerable<(string Name, int Width, int Height)> printerPapers)
    {
        // A square page counts as portrait.
        var landscape = sizePoints.Width > sizePoints.Height;
        // Points to hundredths of an inch: 612 pt / 72 * 100 = 850 for a US Letter width.
        var pageWidth = sizePoints.Width / PointsPerInch * 100f;
        var pageHeight = sizePoints.Height / PointsPerInch * 100f;
        // Printer papers are listed portrait, so the short side is compared with Width whatever
        // the page orientation.
        var (w, h) = landscape ? (pageHeight, pageWidth) : (pageWidth, pageHeight);      // short side along Width

        // Both sides must be within 8 hundredths; among those, the smallest summed difference
        // wins, and on a tie the printer's own list order decides.
        var match = printerPapers
            .Where(p => Math.Abs(p.Width - w) <= ToleranceHundredthsInch
                        && Math.Abs(p.Height - h) <= ToleranceHundredthsInch)
            .OrderBy(p => Math.Abs(p.Width - w) + Math.Abs(p.Height - h))
            .Cast<(string Name, int Width, int Height)?>()
            .FirstOrDefault();
        // The Cast to a nullable lets FirstOrDefault return null when nothing matched instead of a
        // zeroed tuple.
        return match is { } size
            ? new PaperChoice(landscape, size.Width, size.Height, size.Name)
            : new PaperChoice(landscape, (int)Math.Round(w), (int)Math.Round(h), null);
    }

    /// <summary>
    /// Draw target for one page: Actual is the exact page size offset by the
    /// hard margins; otherwise the bitmap is fitted into the page bounds and centered.
    /// </summary>
    public static System.Drawing.RectangleF Target(PageScaling scaling,
        System.Drawing.SizeF sizePoints, System.Drawing.Size pageBounds,
        System.Drawing.Size bitmapPixels, float hardX, float hardY)
    {
        if (scaling == PageScaling.Actual)
        {
            // Shifting by the hard margins puts the origin at the paper edge, so Actual size
            // prints unscaled from the corner.
            return new System.Drawing.RectangleF(
                -hardX, -hardY,
                sizePoints.Width / PointsPerInch * 100f,
                sizePoints.Height / PointsPerInch * 100f);
        }

        // One scale for both axes keeps the aspect ratio; e.g. bounds 800x1100 and bitmap
        // 1600x2000 give scale 0.5 (800/1600 = 0.5 and 1100/2000 = 0.55; the smaller wins),
        // leaving a vertical gap that centering splits.
        var scale = Math.Min((float)pageBounds.Width / bitmapPixels.Width,
                             (float)pageBounds.Height / bitmapPixels.Height);
        var w = bitmapPixels.Width * scale;
        var h = bitmapPixels.Height * scale;
        return new System.Drawing.RectangleF(
            -hardX + (pageBounds.Width - w) / 2f,
            -hardY + (pageBounds.Height - h) / 2f,
            w, h);
    }
}
