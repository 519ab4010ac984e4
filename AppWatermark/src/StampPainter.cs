/*
 * Blends a glyph coverage mask into a 4-byte-per-pixel page, moving each touched pixel toward an
 * ink grey by the mask value. The mask holds one byte per pixel of the plan's box, in row order.
 * DrawOnWhite leaves non-white pixels alone, while DrawAnywhere paints every pixel with dark or
 * light ink chosen from the box's average brightness. CountInk and IsCoverageAdequate let a caller
 * compare the pixels changed with the pixels inked.
 */
using System;

namespace App.Watermark;

public static class StampPainter
{
    public static int DrawOnWhite(Span<byte> pixels, int widthPx, int heightPx, int stride, StampPlan plan, ReadOnlySpan<byte> coverage)
    {
        return Paint(pixels, widthPx, heightPx, stride, plan, coverage, whiteOnly: true);
    }

    public static int CountInk(ReadOnlySpan<byte> coverage)
    {
        int count = 0;
        foreach (byte b in coverage)
        {
            if (b != 0)
            {
                count++;
            }
        }
        return count;
    }

    public static bool IsCoverageAdequate(int changed, int inkPixels)
    {
        if (inkPixels > 0)
        {
            // Adequate means at least a tenth of the inked pixels, and never fewer than 8 pixels. For
            // example, 14280 inked pixels need 1428.
            return changed >= Math.Max(8, inkPixels / 10);
        }
        return false;
    }

    public static int DrawAnywhere(Span<byte> pixels, int widthPx, int heightPx, int stride, StampPlan plan, ReadOnlySpan<byte> coverage)
    {
        return Paint(pixels, widthPx, heightPx, stride, plan, coverage, whiteOnly: false);
    }

    private static int Paint(Span<byte> pixels, int widthPx, int heightPx, int stride, StampPlan plan, ReadOnlySpan<byte> coverage, bool whiteOnly)
    {
        // A failed plan, or a mask shorter than the box, paints nothing and reports 0 changed
        // pixels.
        if (!plan.Draw || coverage.Length < plan.Width * plan.Height)
        {
            return 0;
        }
        int ink = plan.Faint ? StampLayout.FaintInkValue : StampLayout.InkValue;
        if (!whiteOnly)
        {
            // Ink is 40 when the box's average luma is 128 or more and 255 otherwise, so Faint has
            // no effect in this mode.
            ink = AverageLuma(pixels, widthPx, heightPx, stride, plan) >= 128 ? 40 : 255;
        }
        int changed = 0;
        for (int i = 0; i < plan.Height; i++)
        {
            int y = plan.Y + i;
            // The unsigned cast rejects negative and too-large coordinates in one comparison, so a
            // box hanging off the page is clipped.
            if ((uint)y >= (uint)heightPx)
            {
                continue;
            }
            for (int j = 0; j < plan.Width; j++)
            {
                int x = plan.X + j;
                if ((uint)x >= (uint)widthPx)
                {
                    continue;
                }
                int alpha = coverage[i * plan.Width + j];
                if (alpha == 0)
                {
                    continue;
                }
                int offset = y * stride + x * 4;
                if (whiteOnly && StampLayout.Luma(pixels[offset], pixels[offset + 1], pixels[offset + 2]) < StampLayout.WhiteThreshold)
                {
                    continue;
                }
                // Only the first three bytes are blended, and the fourth is left as it is. For a
                // white channel with alpha 128 and ink 90: (255*127 + 90*128)/255 = 172.
                int blue = (pixels[offset] * (255 - alpha) + ink * alpha) / 255;
                int green = (pixels[offset + 1] * (255 - alpha) + ink * alpha) / 255;
                int red = (pixels[offset + 2] * (255 - alpha) + ink * alpha) / 255;
                pixels[offset] = (byte)blue;
                pixels[offset + 1] = (byte)green;
                pixels[offset + 2] = (byte)red;
                changed++;
            }
        }
        return changed;
    }

    private static int AverageLuma(ReadOnlySpan<byte> pixels, int widthPx, int heightPx, int stride, StampPlan plan)
    {
        long sum = 0L;
        long count = 0L;
        for (int i = Math.Max(0, plan.Y); i < Math.Min(heightPx, plan.Y + plan.Height); i++)
        {
            for (int j = Math.Max(0, plan.X); j < Math.Min(widthPx, plan.X + plan.Width); j++)
            {
                int offset = i * stride + j * 4;
                sum += StampLayout.Luma(pixels[offset], pixels[offset + 1], pixels[offset + 2]);
                count++;
            }
        }
        // A box lying entirely off the page averages to 255, which picks dark ink.
        if (count != 0L)
        {
            return (int)(sum / count);
        }
        return 255;
    }
}
