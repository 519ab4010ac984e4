/*
 * Sizes one stamp turned to the angle of the page diagonal. It finds the largest font whose
 * rotated text box fits the page less a margin that grows with dpi, then returns a plan for that
 * box centred on the page and clipped to it, or a failure plan.
 */
using System;

namespace App.Watermark;

public static class DiagonalLayout
{
    public const double GutterPt = 3.0;

    public const float MinDiagonalPt = 8f;

    public const long MaxAreaPixels = 64000000L;

    public static StampPlan FitDiagonal(int widthPx, int heightPx, int dpi, float textWidthEm)
    {
        if (widthPx < 1 || heightPx < 1 || dpi < 1 || !(textWidthEm > 0f))
        {
            return StampPlan.Failure("invalid input");
        }
        double angle = Math.Atan2(heightPx, widthPx);
        double cos = Math.Cos(angle);
        double sin = Math.Sin(angle);
        double margin = 0.11811023622047245 * dpi + 2.0;
        // Each bound is the font size at which the rotated box, whose width and height both scale
        // with fontPx, exactly fills one axis, and the smaller bound wins. For 3000x4000 px at 300
        // dpi with textWidthEm 10: cos 0.6, sin 0.8 and margin about 37.4 give 2925.1/7 = 417.9
        // and 3925.1/8.75 = 448.6, so fontPx is 417.9.
        double fontPx = Math.Min((widthPx - 2.0 * margin) / (textWidthEm * cos + StampLayout.LineHeightFactor * sin), (heightPx - 2.0 * margin) / (textWidthEm * sin + StampLayout.LineHeightFactor * cos));
        if (!(fontPx > 0.0) || double.IsInfinity(fontPx))
        {
            return StampPlan.Failure("page too small for the diagonal");
        }
        if (fontPx * 72.0 / dpi < MinDiagonalPt)
        {
            return StampPlan.Failure("page too small for a diagonal of 8 pt");
        }
        MeasureFontBox((float)fontPx, textWidthEm, out var textWidthPx, out var textHeightPx);
        double halfWidth = (textWidthPx * cos + textHeightPx * sin) / 2.0;
        double halfHeight = (textWidthPx * sin + textHeightPx * cos) / 2.0;
        int left = Math.Max(0, (int)Math.Floor(widthPx / 2.0 - halfWidth));
        int top = Math.Max(0, (int)Math.Floor(heightPx / 2.0 - halfHeight));
        int right = Math.Min(widthPx, (int)Math.Ceiling(widthPx / 2.0 + halfWidth));
        int bottom = Math.Min(heightPx, (int)Math.Ceiling(heightPx / 2.0 + halfHeight));
        // The clipped box and the unrotated text box are both capped, and the long casts keep the
        // products from overflowing int.
        if ((long)(right - left) * (bottom - top) > MaxAreaPixels || (long)textWidthPx * textHeightPx > MaxAreaPixels)
        {
            return StampPlan.Failure("page too large for the diagonal");
        }
        return new StampPlan(Draw: true, left, top, right - left, bottom - top, (float)fontPx, Faint: false, ScanMode.Thorough, Clean: true, "ok", 0, (float)(angle * 180.0 / Math.PI));
    }

    public static void MeasureFontBox(float fontPx, float textWidthEm, out int widthPx, out int heightPx)
    {
        widthPx = Math.Max(1, (int)Math.Ceiling(textWidthEm * fontPx));
        heightPx = Math.Max(1, (int)Math.Ceiling(fontPx * StampLayout.LineHeightFactor));
    }
}
