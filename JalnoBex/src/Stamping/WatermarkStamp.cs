using System;
using System.Collections.Generic;
using System.Linq;
using App.Watermark;
using JalnoBex.Pdf;

namespace JalnoBex.Stamping;

/// <summary>
/// Thrown when the stamp cannot be placed on a page that otherwise rendered: the caller
/// refuses the page rather than storing one the printer might run without its stamp.
/// </summary>
internal sealed class StampFailedException : Exception
{
    public StampFailedException(string message) : base(message) { }
}

/// <summary>
/// Burns the watermark text into a rendered page, diagonally or as a straight stamp.
/// </summary>
internal static class WatermarkStamp
{
    // Headroom on the measured text width.
    private const float WidthSafety = 1.04f;

    // The text rasteriser: GDI on Windows, PDFium on every other platform.
    private static IWatermarkRasterizer? _rasterizer;

    internal static IWatermarkRasterizer Rasterizer
    {
        // Chosen lazily on first use; a value set beforehand replaces the platform default.
        get => _rasterizer ??= Default();
        set => _rasterizer = value;
    }

    private static IWatermarkRasterizer Default() =>
        OperatingSystem.IsWindows() ? new GdiRasterizer() : new PdfiumTextRasterizer();

    /// <summary>
    /// Stamps the first candidate that lands, from the full text down to its shorter
    /// forms. Returns the failed attempt when nothing fits.
    /// </summary>
    public static StampPlan Apply(
        PixelBuffer buffer, int dpi, string text,
        IWatermarkRasterizer? rasterizer = null)
    {
        // Blank text has no candidate, so the failure comes back at once without calling the
        // rasteriser.
        if (string.IsNullOrWhiteSpace(text))
            return StampPlan.Failure("no watermark");
        rasterizer ??= Rasterizer;

        var last = StampPlan.Failure("no candidate");
        foreach (var candidate in Candidates(text))
        {
            last = ApplyOne(buffer, dpi, candidate, rasterizer);
            // The first candidate that lands wins; later, shorter forms are never drawn over it.
            if (last.Draw) return last;
        }
        // When every candidate fails, the reason of the last attempt is returned.
        return last;
    }

    /// <summary>
    /// Stamps the diagonal when it fits, otherwise the first straight candidate that
    /// lands, and refuses the page instead of printing it when no stamp can be placed.
    /// </summary>
    public static StampPlan ApplyRequired(
        PixelBuffer buffer, int dpi, string text,
        IWatermarkRasterizer? rasterizer = null)
    {
        // Measures the diagonal without writing it, so the straight stamp can still be chosen when
        // the diagonal does not fit.
        DiagonalAttempt? committable = PrepareDiagonal(buffer, dpi, text, rasterizer, out _);
        if (committable is { } done && CellAnalyzer.HasMajorityCoverage(done.Glyph, done.Drawable))
            return done.Commit(buffer);

        // When no diagonal fits, a straight stamp is required; without one the page is refused.
        var stamped = Apply(buffer, dpi, text, rasterizer);
        if (!stamped.Draw)
            throw new StampFailedException(
                $"The stamp \"{text}\" could not be placed on this page ({stamped.Reason}), " +
                "so the page was not printed.");

        // A diagonal that is visible but does not fit whole still goes on the page.
        if (committable is { } fallback && CellAnalyzer.HasMinorCoverage(fallback.Glyph, fallback.Drawable))
            fallback.Commit(buffer);

        return stamped;
    }

    /// <summary>
    /// Stamps the diagonal only, and only when it fits. Returns the failed attempt when
    /// no diagonal landed.
    /// </summary>
    internal static StampPlan ApplyDiagonal(
        PixelBuffer buffer, int dpi, string text,
        IWatermarkRasterizer? rasterizer = null)
    {
        if (PrepareDiagonal(buffer, dpi, text, rasterizer, out var failure) is not { } done)
            return failure;
        if (!CellAnalyzer.HasMajorityCoverage(done.Glyph, done.Drawable))
            return StampPlan.Failure("no room for the diagonal");
        return done.Commit(buffer);
    }

    /// <summary>
    /// A diagonal the rasteriser drew and measured against the page, not yet written.
    /// </summary>
    private readonly record struct DiagonalAttempt(
        StampPlan Plan, byte[] Coverage, byte[] Allow, int Glyph, int Drawable)
    {
        /// <summary>
        /// Writes only the glyph pixels that the allow mask lets through and records the number of
        /// pixels changed.
        /// </summary>
        public StampPlan Commit(PixelBuffer buffer)
        {
            var changed = CellAnalyzer.DarkenCells(
                buffer.AsSpan(), buffer.Width, buffer.Height, buffer.Stride, Plan,
                Coverage, Allow);
            return Plan with { Changed = changed };
        }
    }

    private static DiagonalAttempt? PrepareDiagonal(
        PixelBuffer buffer, int dpi, string text,
        IWatermarkRasterizer? rasterizer, out StampPlan failure)
    {
        // Stays the blank-text reason unless a later step records a more specific failure.
        failure = StampPlan.Failure("no watermark");
        if (string.IsNullOrWhiteSpace(text)) return null;
        try
        {
            rasterizer ??= Rasterizer;
            // Trimmed so the measured width matches the text that is drawn.
            text = text.Trim();

            // Adds 4 percent to the width; for example 5.00 em becomes 5.20 em.
            var em = rasterizer.MeasureEm(text) * WidthSafety;
            var plan = DiagonalLayout.FitDiagonal(buffer.Width, buffer.Height, dpi, em);
            if (!plan.Draw)
            {
                failure = plan;
                return null;
            }

            // The text is drawn flat at its own size, then turned onto the page.
            DiagonalLayout.MeasureFontBox(plan.FontPx, em, out var renderWidth, out var renderHeight);
            var flat = plan with { X = 0, Y = 0, Width = renderWidth, Height = renderHeight, AngleDeg = 0f };
            // Rendered flat at the origin with no angle; ImageRotator turns it onto the page
            // afterwards.
            var coverage = rasterizer.RenderCoverage(text, flat);
            // An empty coverage means the font drew nothing, so no diagonal is attempted.
            if (!GlyphCentre(coverage, renderWidth, renderHeight, out var centreX, out var centreY))
            {
                failure = StampPlan.Failure("the engine drew no text");
                return null;
            }

            var glyphMask = ImageRotator.RotateImage(
                coverage, renderWidth, renderHeight, centreX, centreY,
                buffer.Width / 2d, buffer.Height / 2d, plan.AngleDeg,
                plan.X, plan.Y, plan.Width, plan.Height);
            var allow = MaskBuilder.BuildPageMask(
                buffer.AsSpan(), buffer.Width, buffer.Height, buffer.Stride, dpi,
                plan.X, plan.Y, plan.Width, plan.Height);
            var (glyph, drawable) = CellAnalyzer.CountCells(
                buffer.AsSpan(), buffer.Width, buffer.Height, buffer.Stride, plan, glyphMask, allow);
            // Set in advance, so a caller that finds the attempt does not fit reports this reason.
            failure = StampPlan.Failure("no room for the diagonal");
            return new DiagonalAttempt(plan, glyphMask, allow, glyph, drawable);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            failure = StampPlan.Failure("the engine could not draw the diagonal");
            return null;
        }
    }

    /// <summary>
    /// The centre of the inked area of a coverage mask; false when nothing was inked.
    /// </summary>
    private static bool GlyphCentre(byte[] mask, int width, int height, out double centreX, out double centreY)
    {
        var left = width;
        var right = -1;
        var top = height;
        var bottom = -1;
        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                if (mask[y * width + x] == 0) continue;
                if (x < left) left = x;
                if (x > right) right = x;
                if (y < top) top = y;
                if (y > bottom) bottom = y;
            }
        }
        // Centre of the inked box measured from pixel edges; ink in columns 2 to 5 gives a centre
        // of 4.0.
        centreX = (left + right + 1) / 2d;
        centreY = (top + bottom + 1) / 2d;
        // The right edge stays at -1 only when no pixel had ink.
        return right >= 0;
    }

    /// <summary>
    /// The full text first, then its first word and its first eight characters as
    /// shorter fallbacks.
    /// </summary>
    internal static IEnumerable<string> Candidates(string text)
    {
        text = text.Trim();
        yield return text;

        // The split drops empty pieces, so leading separators never yield an empty first word.
        var firstWord = text.Split(new[] { ' ', '-', '_', ':', '/' }, StringSplitOptions.RemoveEmptyEntries)
                            .FirstOrDefault();
        // Words shorter than three characters are skipped, and a word equal to the whole text
        // would repeat the first candidate.
        if (firstWord != null && firstWord.Length >= 3 && firstWord != text)
            yield return firstWord;

        // Skipped when the eight-character prefix equals the first word, which was already tried.
        if (text.Length > 8 && firstWord != text.Substring(0, 8))
            yield return text.Substring(0, 8);
    }

    /// <summary>
    /// Places one candidate as a straight stamp and keeps it only when it shows on the
    /// page, trying the low-tone stamp when the first pass stays invisible.
    /// </summary>
    private static StampPlan ApplyOne(
        PixelBuffer buffer, int dpi, string text,
        IWatermarkRasterizer rasterizer)
    {
        var em = rasterizer.MeasureEm(text) * WidthSafety;
        var span = buffer.AsSpan();
        var plan = StampLayout.FindStampPlan(span, buffer.Width, buffer.Height, buffer.Stride, dpi, em);
        if (!plan.Draw)
            return plan;

        var coverage = rasterizer.RenderCoverage(text, plan);
        // The ink area is the baseline for judging whether enough of the stamp shows after
        // stamping.
        var ink = StampPainter.CountInk(coverage);
        // Kept so that a stamp that stays invisible leaves no ink behind for the next candidate.
        var before = span.ToArray();
        var changed = StampPainter.DrawOnWhite(span, buffer.Width, buffer.Height, buffer.Stride, plan, coverage);
        if (!StampPainter.IsCoverageAdequate(changed, ink))
        {
            // The low-tone pass writes over the same pixels as the first pass.
            changed = StampPainter.DrawAnywhere(span, buffer.Width, buffer.Height, buffer.Stride, plan, coverage);
            if (!StampPainter.IsCoverageAdequate(changed, ink))
            {
                before.CopyTo(span);
                return StampPlan.Failure("the stamp stayed invisible");
            }
        }

        return plan with { Changed = changed };
    }
}
