using System;

namespace App.Watermark;

public static class DiagonalLayout
{
    public const double GutterPt = 3.0;

    public const float MinDiagonalPt = 8f;

    public const long MaxAreaPixels = 64000000L;

    public static StampPlan FitDiagonal(int widthPx, int heightPx, int dpi, float pageDiagonalDegrees)
    {
        if (widthPx < 1 || heightPx < 1 || dpi < 1 || !(pageDiagonalDegrees > 0f))
        {
            return StampPlan.Failure("invalid input");
        }
        // Text runs along the page diagonal; the angle comes from the page's own aspect ratio.
        double num = Math.Atan2((double)heightPx, (double)widthPx);
        double num2 = Math.Cos(num);
        double num3 = Math.Sin(num);
        // Margin is 3 mm plus 2 px, kept on each side.
        double num4 = 0.11811023622047245 * dpi + 2.0;
        double num5 = 1.25;
        // Largest font size whose rotated box (text width factor times font, by 1.25 times font)
        // fits inside both margins.
        double num6 = Math.Min(((double)widthPx - 2.0 * num4) / ((double)pageDiagonalDegrees * num2 + num5 * num3), ((double)heightPx - 2.0 * num4) / ((double)pageDiagonalDegrees * num3 + num5 * num2));
        // This also rejects NaN and a negative result when the margins exceed the page.
        if (!(num6 > 0.0) || double.IsInfinity(num6))
        {
            return StampPlan.Failure("page too small for the diagonal");
        }
        if (num6 * 72.0 / (double)dpi < 8.0)
        {
            return StampPlan.Failure("page too small for a diagonal of 8 pt");
        }
        MeasureFontBox((float)num6, pageDiagonalDegrees, out var widthPx2, out var heightPx2);
        // Half-extents of the rotated box. The plan box is centred on the page and clipped to it.
        double num7 = ((double)widthPx2 * num2 + (double)heightPx2 * num3) / 2.0;
        double num8 = ((double)widthPx2 * num3 + (double)heightPx2 * num2) / 2.0;
        int num9 = Math.Max(0, (int)Math.Floor((double)widthPx / 2.0 - num7));
        int num10 = Math.Max(0, (int)Math.Floor((double)heightPx / 2.0 - num8));
        int num11 = Math.Min(widthPx, (int)Math.Ceiling((double)widthPx / 2.0 + num7));
        int num12 = Math.Min(heightPx, (int)Math.Ceiling((double)heightPx / 2.0 + num8));
        // Both the page box and the unrotated text bitmap are capped at 64 million pixels.
        if ((long)(num11 - num9) * (long)(num12 - num10) > 64000000L || (long)widthPx2 * (long)heightPx2 > 64000000L)
        {
            return StampPlan.Failure("page too large for the diagonal");
        }
        return new StampPlan(Draw: true, num9, num10, num11 - num9, num12 - num10, (float)num6, Faint: false, ScanMode.Thorough, Clean: true, "ok", 0, (float)(num * 180.0 / Math.PI));
    }

    public static void MeasureFontBox(float fontPx, float pageDiagonalDegrees, out int widthPx, out int heightPx)
    {
        widthPx = Math.Max(1, (int)Math.Ceiling((double)(pageDiagonalDegrees * fontPx)));
        heightPx = Math.Max(1, (int)Math.Ceiling((double)fontPx * 1.25));
    }
}
