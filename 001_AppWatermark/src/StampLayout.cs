using System;
using System.Collections.Generic;

namespace App.Watermark;

public static class StampLayout
{
    public const float MaxFontSize = 8f;

    public const float MinFontSize = 5f;

    public const float PaddingPt = 4f;

    public const double LineHeightFactor = 1.25;

    public const double AspectFactor = 1.5;

    public const double MaxFillRatio = 0.95;

    public const int WhiteThreshold = 240;

    public const byte InkValue = 90;

    public const byte FaintInkValue = 150;

    private static readonly float[] PreferredSizes = [8f, 7f, 6f, 5f];

    private static readonly float[] FallbackSizes = [5f, 4.5f, 4f];

    public static int Luma(byte r, byte g, byte b)
    {
        // Weights sum to 256, so the shift by 8 divides the sum back out; an all-255 pixel gives
        // 255. The first weight multiplies the first byte of each pixel.
        return r * 29 + g * 150 + b * 77 >> 8;
    }

    public static StampPlan FindStampPlan(ReadOnlySpan<byte> pixels, int widthPx, int heightPx, int stride, int dpi, float diagonalDegrees)
    {
        // Pixels are 4 bytes each. The diagonalDegrees parameter is used as a width-per-font-pixel
        // factor, and the negated comparison also rejects NaN.
        if (widthPx < 1 || heightPx < 1 || dpi < 1 || !(diagonalDegrees > 0f) || stride < widthPx * 4)
        {
            return StampPlan.Failure("invalid input");
        }
        // The last row only needs widthPx * 4 bytes, not a full stride. Long math keeps large
        // pages from overflowing.
        if (pixels.Length < (long)stride * (heightPx - 1) + widthPx * 4L)
        {
            return StampPlan.Failure("pixel buffer too small");
        }
        // First pass: larger sizes are tried first, and only a strip with no ink, including its
        // padding, is accepted.
        float[] array = PreferredSizes;
        foreach (float diagonalLength in array)
        {
            if (TryMeasure(diagonalLength, dpi, diagonalDegrees, widthPx, out var metrics))
            {
                ScanMode[] obj = [ScanMode.Fast, ScanMode.Precise];
                foreach (ScanMode preferredAnchor in obj)
                {
                    StampPlan? stampPlan = FindInZone(pixels, widthPx, heightPx, stride, dpi, metrics, preferredAnchor, requireClean: true);
                    if (stampPlan.HasValue)
                    {
                        return stampPlan.Value;
                    }
                }
            }
        }
        // Second pass: smaller sizes accept overlap, and the zone with the least overlapping ink
        // wins. Such a plan is marked faint and not clean.
        float[] array2 = FallbackSizes;
        foreach (float diagonalLength2 in array2)
        {
            if (!TryMeasure(diagonalLength2, dpi, diagonalDegrees, widthPx, out var metrics2))
            {
                continue;
            }
            StampPlan? stampPlan2 = null;
            long num = long.MaxValue;
            ScanMode[] obj2 = [ScanMode.Fast, ScanMode.Precise];
            foreach (ScanMode preferredAnchor2 in obj2)
            {
                long overlap;
                StampPlan? stampPlan3 = FindInZone(pixels, widthPx, heightPx, stride, dpi, metrics2, preferredAnchor2, requireClean: false, out overlap);
                // On equal overlap the strict comparison keeps the Fast zone result.
                if (stampPlan3.HasValue && overlap < num)
                {
                    stampPlan2 = stampPlan3.Value with { Faint = true, Clean = false };
                    num = overlap;
                }
            }
            if (stampPlan2.HasValue)
            {
                return stampPlan2.Value;
            }
        }
        return StampPlan.Failure("page too small for the stamp");
    }

    private static bool TryMeasure(float diagonalLength, int dpi, float diagonalDegrees, int widthPx, out TextMetrics metrics)
    {
        // Points to pixels. For example, 8 pt at 300 dpi gives 33.33 px font, a line height of 42,
        // QuietX 17 and PadY 5.
        float num = diagonalLength * dpi / 72f;
        int num2 = (int)Math.Ceiling(num * 1.25);
        int val = (int)Math.Ceiling((double)(diagonalDegrees * num));
        metrics = new TextMetrics(num, num2, val, (int)Math.Ceiling(num * 0.5), (int)Math.Ceiling(num * 0.15), 0);
        // The text must fit within 95% of the page width. A width of zero or less is rejected.
        if ((double)val <= (double)widthPx * 0.95 && val >= 1)
        {
            return true;
        }
        return false;
    }

    private static StampPlan? FindInZone(ReadOnlySpan<byte> pixels, int widthPx, int heightPx, int stride, int dpi, TextMetrics metrics, ScanMode preferredAnchor, bool requireClean)
    {
        return FindInZone(pixels, widthPx, heightPx, stride, dpi, metrics, preferredAnchor, requireClean, out var overlap);
    }

    private static StampPlan? FindInZone(ReadOnlySpan<byte> pixels, int widthPx, int heightPx, int stride, int dpi, TextMetrics metrics, ScanMode preferredAnchor, bool requireClean, out long overlap)
    {
        SearchContext context = new SearchContext
        {
            anchor = preferredAnchor,
            pageHeight = heightPx,
            metrics = metrics,
            pageWidth = widthPx
        };
        overlap = long.MaxValue;
        // Edge inset is 1.5 mm in pixels (300 dpi gives 18), capped at a tenth of the page height.
        context.edgeInset = Math.Min((int)Math.Round(0.05905511811023623 * dpi), context.pageHeight / 10);
        if (context.pageHeight - context.edgeInset < context.metrics.LineHeight)
        {
            return null;
        }
        // Largest row offset to scan: the zone is about a quarter page, at least one line and at
        // most three lines, minus one line. For example, a line height of 42 on a 3300 px page
        // gives an offset range of 0..84.
        int num = Math.Min(Math.Max(context.pageHeight / 4, context.metrics.LineHeight), Math.Min(context.metrics.LineHeight * 3, context.pageHeight - context.edgeInset)) - context.metrics.LineHeight;
        int val = Math.Min(context.ToPageRow(0), context.ToPageRow(num));
        int val2 = Math.Max(context.ToPageRow(0), context.ToPageRow(num));
        // The ink table covers only this window, plus vertical padding, so CountInk clamps to it.
        context.windowTop = Math.Max(0, val - context.metrics.PadY);
        context.windowBottom = Math.Min(context.pageHeight, val2 + context.metrics.LineHeight + context.metrics.PadY);
        context.inkPrefix = BuildInkPrefix(pixels, context.pageWidth, stride, context.windowTop, context.windowBottom);
        int num2 = context.pageWidth - context.metrics.TextWidth;
        // Horizontal step is about 1/128 of the width. The right-most position is always added so
        // the full range is covered.
        int val3 = Math.Max(1, context.pageWidth / 128);
        List<int> list = new List<int>();
        for (int i = 0; i <= num2; i += val3)
        {
            list.Add(i);
        }
        if (list.Count == 0 || list[list.Count - 1] != num2)
        {
            list.Add(num2);
        }
        context.center = (double)num2 / 2.0;
        // Positions nearest the centre are tried first, so ties favour a centred stamp.
        list.Sort(context.CompareByCenter);
        long num3 = long.MaxValue;
        StampPlan? result = null;
        // Rows are scanned from offset 0 (nearest the edge) inward, and the first row with a
        // zero-ink position ends the search.
        for (int j = 0; j <= num; j++)
        {
            int num4 = context.ToPageRow(j);
            foreach (int item in list)
            {
                long num5;
                if (requireClean)
                {
                    num5 = context.CountInk(item - context.metrics.QuietX, num4 - context.metrics.PadY, item + context.metrics.TextWidth + context.metrics.QuietX, num4 + context.metrics.LineHeight + context.metrics.PadY);
                    if (num5 != 0)
                    {
                        continue;
                    }
                }
                else
                {
                    num5 = context.CountInk(item, num4, item + context.metrics.TextWidth, num4 + context.metrics.LineHeight);
                }
                if (num5 < num3)
                {
                    num3 = num5;
                    result = new StampPlan(Draw: true, item, num4, context.metrics.TextWidth, context.metrics.LineHeight, context.metrics.FontPx, Faint: false, context.anchor, num5 == 0, "ok");
                    // In clean mode any hit has zero ink. In overlap mode, only a zero count ends
                    // the search early; otherwise the best found so far is kept.
                    if (requireClean || num5 == 0)
                    {
                        overlap = num5;
                        return result;
                    }
                }
            }
        }
        overlap = num3;
        return result;
    }

    private static int[] BuildInkPrefix(ReadOnlySpan<byte> pixels, int widthPx, int stride, int top, int bottom)
    {
        int num = bottom - top;
        int num2 = widthPx + 1;
        // 2-D prefix sum with an extra zero row and column, so any rectangle sum needs four
        // lookups.
        int[] array = new int[(num + 1) * num2];
        for (int i = 0; i < num; i++)
        {
            ReadOnlySpan<byte> readOnlySpan = pixels.Slice((top + i) * stride, widthPx * 4);
            int num3 = 0;
            for (int j = 0; j < widthPx; j++)
            {
                if (Luma(readOnlySpan[j * 4], readOnlySpan[j * 4 + 1], readOnlySpan[j * 4 + 2]) < 240)
                {
                    num3++;
                }
                // Each cell equals the cell above plus this row's running count, giving the ink
                // count of the rectangle ending at that cell.
                array[(i + 1) * num2 + j + 1] = array[i * num2 + j + 1] + num3;
            }
        }
        return array;
    }

    private readonly record struct TextMetrics(float FontPx, int LineHeight, int TextWidth, int QuietX, int PadY, int Inset);

    private sealed class SearchContext
    {
        public ScanMode anchor;

        public int pageHeight;

        public int edgeInset;

        public TextMetrics metrics;

        public int pageWidth;

        public int windowTop;

        public int windowBottom;

        public int[] inkPrefix;

        public double center;

        internal int ToPageRow(int offset)
        {
            // Fast counts rows up from the bottom edge; every other mode counts down from the top.
            if (anchor != ScanMode.Fast)
            {
                return edgeInset + offset;
            }
            return pageHeight - edgeInset - metrics.LineHeight - offset;
        }

        internal long CountInk(int left, int top, int right, int bottom)
        {
            left = Math.Max(0, left);
            right = Math.Min(pageWidth, right);
            top = Math.Max(windowTop, top);
            bottom = Math.Min(windowBottom, bottom);
            // An empty or fully clipped rectangle counts as zero ink. A clean check can therefore
            // pass for a box lying outside the window.
            if (right <= left || bottom <= top)
            {
                return 0L;
            }
            int rowLength = pageWidth + 1;
            return inkPrefix[(bottom - windowTop) * rowLength + right] - inkPrefix[(top - windowTop) * rowLength + right] - inkPrefix[(bottom - windowTop) * rowLength + left] + inkPrefix[(top - windowTop) * rowLength + left];
        }

        internal int CompareByCenter(int first, int second)
        {
            // The centre may be a half value, so both distances are compared as doubles.
            return Math.Abs(first - center).CompareTo(Math.Abs(second - center));
        }
    }
}
