/*
 * Picks where a small horizontal text stamp goes on a 4-byte-per-pixel page, preferring spots with
 * no non-white pixels. FindStampPlan tries font sizes from large to small, and for each size it
 * searches a band at the bottom edge and then one at the top. FindInZone builds a summed-area
 * table of non-white pixels for that band and scans rows outward from the edge and columns outward
 * from the centre. Preferred sizes need a fully blank padded box, while fallback sizes take the
 * least-inked box and mark the plan faint.
 */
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

    /// <summary>
    /// The weights sum to 256, so white maps to 255. Because + binds tighter than &gt;&gt;, the
    /// whole sum is shifted.
    /// </summary>
    public static int Luma(byte b, byte g, byte r)
    {
        return b * 29 + g * 150 + r * 77 >> 8;
    }

    public static StampPlan FindStampPlan(ReadOnlySpan<byte> pixels, int widthPx, int heightPx, int stride, int dpi, float textWidthEm)
    {
        // Pixels are 4 bytes each. The textWidthEm parameter is used as a width-per-font-pixel
        // factor, and the negated comparison also rejects NaN.
        if (widthPx < 1 || heightPx < 1 || dpi < 1 || !(textWidthEm > 0f) || stride < widthPx * 4)
        {
            return StampPlan.Failure("invalid input");
        }
        // The last row needs only its widthPx*4 bytes, not a full stride, and the long arithmetic
        // avoids int overflow.
        if (pixels.Length < (long)stride * (heightPx - 1) + widthPx * 4L)
        {
            return StampPlan.Failure("pixel buffer too small");
        }
        // The first size and edge that yield a clean box win, so a larger size at the top edge
        // beats a smaller one at the bottom.
        foreach (float fontSizePt in PreferredSizes)
        {
            if (TryMeasure(fontSizePt, dpi, textWidthEm, widthPx, out var metrics))
            {
                foreach (ScanMode preferredAnchor in new[] { ScanMode.Fast, ScanMode.Precise })
                {
                    StampPlan? candidate = FindInZone(pixels, widthPx, heightPx, stride, dpi, metrics, preferredAnchor, requireClean: true);
                    if (candidate.HasValue)
                    {
                        return candidate.Value;
                    }
                }
            }
        }
        // This pass is reached only when no clean box exists. At each size both edges are scored
        // by the ink under the bare text box, and the lower count wins, with the bottom edge
        // winning a tie.
        foreach (float fontSizePt in FallbackSizes)
        {
            if (!TryMeasure(fontSizePt, dpi, textWidthEm, widthPx, out var metrics))
            {
                continue;
            }
            StampPlan? best = null;
            long leastOverlap = long.MaxValue;
            foreach (ScanMode preferredAnchor in new[] { ScanMode.Fast, ScanMode.Precise })
            {
                StampPlan? candidate = FindInZone(pixels, widthPx, heightPx, stride, dpi, metrics, preferredAnchor, requireClean: false, out long overlap);
                if (candidate.HasValue && overlap < leastOverlap)
                {
                    best = candidate.Value with { Faint = true, Clean = false };
                    leastOverlap = overlap;
                }
            }
            if (best.HasValue)
            {
                return best.Value;
            }
        }
        return StampPlan.Failure("page too small for the stamp");
    }

    private static bool TryMeasure(float fontSizePt, int dpi, float textWidthEm, int widthPx, out TextMetrics metrics)
    {
        // For example, 7 pt at 300 dpi is 29.17 px, which gives line height 37, QuietX 15 and PadY
        // 5. Text wider than 95% of the page is rejected, and this keeps maxX in FindInZone
        // non-negative.
        float fontPx = fontSizePt * dpi / 72f;
        int lineHeight = (int)Math.Ceiling(fontPx * LineHeightFactor);
        int textWidth = (int)Math.Ceiling(textWidthEm * fontPx);
        metrics = new TextMetrics(fontPx, lineHeight, textWidth, (int)Math.Ceiling(fontPx * 0.5), (int)Math.Ceiling(fontPx * 0.15), 0);
        return textWidth <= widthPx * MaxFillRatio && textWidth >= 1;
    }

    private static StampPlan? FindInZone(ReadOnlySpan<byte> pixels, int widthPx, int heightPx, int stride, int dpi, TextMetrics metrics, ScanMode preferredAnchor, bool requireClean)
    {
        return FindInZone(pixels, widthPx, heightPx, stride, dpi, metrics, preferredAnchor, requireClean, out _);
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
        // At 300 dpi the inset rounds to 18 px, but it never exceeds a tenth of the page height.
        context.edgeInset = Math.Min((int)Math.Round(0.05905511811023623 * dpi), context.pageHeight / 10);
        if (context.pageHeight - context.edgeInset < context.metrics.LineHeight)
        {
            return null;
        }
        // The band is three line heights, cut to a quarter of the page or to what lies past the
        // inset, yet at least one line; maxOffset is the band less one line. For a 3508 px page
        // with a 42 px line and an 18 px inset: min(877, 126) - 42 = 84.
        int maxOffset = Math.Min(Math.Max(context.pageHeight / 4, context.metrics.LineHeight), Math.Min(context.metrics.LineHeight * 3, context.pageHeight - context.edgeInset)) - context.metrics.LineHeight;
        int firstRow = Math.Min(context.ToPageRow(0), context.ToPageRow(maxOffset));
        int lastRow = Math.Max(context.ToPageRow(0), context.ToPageRow(maxOffset));
        // The prefix table covers only the rows that the padded boxes can reach, which is why
        // CountInk clamps to this window.
        context.windowTop = Math.Max(0, firstRow - context.metrics.PadY);
        context.windowBottom = Math.Min(context.pageHeight, lastRow + context.metrics.LineHeight + context.metrics.PadY);
        context.inkPrefix = BuildInkPrefix(pixels, context.pageWidth, stride, context.windowTop, context.windowBottom);
        int maxX = context.pageWidth - context.metrics.TextWidth;
        // Columns are sampled every 128th of the page width, and maxX is appended so the
        // right-most fit is also tried.
        int step = Math.Max(1, context.pageWidth / 128);
        List<int> positions = new List<int>();
        for (int i = 0; i <= maxX; i += step)
        {
            positions.Add(i);
        }
        if (positions.Count == 0 || positions[positions.Count - 1] != maxX)
        {
            positions.Add(maxX);
        }
        context.center = maxX / 2.0;
        // Middle placements are tried first. List.Sort is unstable, so of two positions equally
        // far from the centre either may come first.
        positions.Sort(context.CompareByCenter);
        long leastInk = long.MaxValue;
        StampPlan? result = null;
        // Rows nearer the edge are tried before any column of a row further in.
        for (int j = 0; j <= maxOffset; j++)
        {
            int top = context.ToPageRow(j);
            foreach (int x in positions)
            {
                long ink;
                if (requireClean)
                {
                    // The clean test widens the box by QuietX on each side and PadY above and
                    // below, and any non-white pixel in it rejects the position.
                    ink = context.CountInk(x - context.metrics.QuietX, top - context.metrics.PadY, x + context.metrics.TextWidth + context.metrics.QuietX, top + context.metrics.LineHeight + context.metrics.PadY);
                    if (ink != 0)
                    {
                        continue;
                    }
                }
                else
                {
                    // Only the bare box is scored here. The strict comparison keeps the earliest
                    // of equal counts, and a zero count ends the search at once.
                    ink = context.CountInk(x, top, x + context.metrics.TextWidth, top + context.metrics.LineHeight);
                }
                if (ink < leastInk)
                {
                    leastInk = ink;
                    result = new StampPlan(Draw: true, x, top, context.metrics.TextWidth, context.metrics.LineHeight, context.metrics.FontPx, Faint: false, context.anchor, ink == 0, "ok");
                    if (requireClean || ink == 0)
                    {
                        overlap = ink;
                        return result;
                    }
                }
            }
        }
        overlap = leastInk;
        return result;
    }

    /// <summary>
    /// Entry (i+1, j+1) counts the non-white pixels in window rows 0..i and columns 0..j. Row 0 and
    /// column 0 stay zero, and each entry is the one above it plus row i's running count.
    /// </summary>
    private static int[] BuildInkPrefix(ReadOnlySpan<byte> pixels, int widthPx, int stride, int top, int bottom)
    {
        int rows = bottom - top;
        int rowLength = widthPx + 1;
        int[] prefix = new int[(rows + 1) * rowLength];
        for (int i = 0; i < rows; i++)
        {
            ReadOnlySpan<byte> line = pixels.Slice((top + i) * stride, widthPx * 4);
            int rowInk = 0;
            for (int j = 0; j < widthPx; j++)
            {
                if (Luma(line[j * 4], line[j * 4 + 1], line[j * 4 + 2]) < WhiteThreshold)
                {
                    rowInk++;
                }
                prefix[(i + 1) * rowLength + j + 1] = prefix[i * rowLength + j + 1] + rowInk;
            }
        }
        return prefix;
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

        /// <summary>
        /// The Fast anchor measures offsets upward from the bottom edge and returns the text's top
        /// row; other anchors measure down from the top.
        /// </summary>
        internal int ToPageRow(int offset)
        {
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
            if (right <= left || bottom <= top)
            {
                return 0L;
            }
            int rowLength = pageWidth + 1;
            // This is inclusion-exclusion over the table: the bottom-right entry, minus the strips
            // above and to the left, plus the corner removed twice. A box clamped to nothing has
            // already returned 0.
            return inkPrefix[(bottom - windowTop) * rowLength + right] - inkPrefix[(top - windowTop) * rowLength + right] - inkPrefix[(bottom - windowTop) * rowLength + left] + inkPrefix[(top - windowTop) * rowLength + left];
        }

        internal int CompareByCenter(int first, int second)
        {
            return Math.Abs(first - center).CompareTo(Math.Abs(second - center));
        }
    }
}
