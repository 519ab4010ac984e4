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
        int num = 0;
        foreach (byte b in coverage)
        {
            if (b != 0)
            {
                num++;
            }
        }
        return num;
    }

    public static bool IsCoverageAdequate(int changed, int boxPixels)
    {
        if (boxPixels > 0)
        {
            // Adequate means at least a tenth of the box, and never fewer than 8 pixels. For
            // example, a 340x42 box needs 1428 pixels.
            return changed >= Math.Max(8, boxPixels / 10);
        }
        return false;
    }

    public static int DrawAnywhere(Span<byte> pixels, int widthPx, int heightPx, int stride, StampPlan plan, ReadOnlySpan<byte> coverage)
    {
        return Paint(pixels, widthPx, heightPx, stride, plan, coverage, whiteOnly: false);
    }

    private static int Paint(Span<byte> pixels, int widthPx, int heightPx, int stride, StampPlan plan, ReadOnlySpan<byte> coverage, bool whiteOnly)
    {
        // Coverage is one byte per box pixel, row by row, and is used as the alpha from 0 to 255.
        if (!plan.Draw || coverage.Length < plan.Width * plan.Height)
        {
            return 0;
        }
        int num = (plan.Faint ? 150 : 90);
        if (!whiteOnly)
        {
            // Anywhere mode draws dark ink (40) on light areas and white on dark ones, using the
            // box's average luma as the test.
            num = ((AverageLuma(pixels, widthPx, heightPx, stride, plan) >= 128) ? 40 : 255);
        }
        int num2 = 0;
        for (int i = 0; i < plan.Height; i++)
        {
            int num3 = plan.Y + i;
            // The unsigned cast also skips negative rows and columns.
            if ((uint)num3 >= (uint)heightPx)
            {
                continue;
            }
            for (int j = 0; j < plan.Width; j++)
            {
                int num4 = plan.X + j;
                if ((uint)num4 >= (uint)widthPx)
                {
                    continue;
                }
                int num5 = coverage[i * plan.Width + j];
                if (num5 == 0)
                {
                    continue;
                }
                int num6 = num3 * stride + num4 * 4;
                // White-only mode leaves any pixel that already has ink, using the same threshold
                // as the layout scan.
                if (whiteOnly && StampLayout.Luma(pixels[num6], pixels[num6 + 1], pixels[num6 + 2]) < 240)
                {
                    continue;
                }
                // Linear blend: coverage 255 gives the ink value; with ink 90, coverage 128 on
                // white gives (255*127+90*128)/255 = 172. The fourth byte is left as it is.
                int num7 = (pixels[num6] * (255 - num5) + num * num5) / 255;
                int num8 = (pixels[num6 + 1] * (255 - num5) + num * num5) / 255;
                int num9 = (pixels[num6 + 2] * (255 - num5) + num * num5) / 255;
                pixels[num6] = (byte)num7;
                pixels[num6 + 1] = (byte)num8;
                pixels[num6 + 2] = (byte)num9;
                num2++;
            }
        }
        return num2;
    }

    private static int AverageLuma(ReadOnlySpan<byte> pixels, int widthPx, int heightPx, int stride, StampPlan plan)
    {
        long num = 0L;
        long num2 = 0L;
        for (int i = Math.Max(0, plan.Y); i < Math.Min(heightPx, plan.Y + plan.Height); i++)
        {
            for (int j = Math.Max(0, plan.X); j < Math.Min(widthPx, plan.X + plan.Width); j++)
            {
                int num3 = i * stride + j * 4;
                num += StampLayout.Luma(pixels[num3], pixels[num3 + 1], pixels[num3 + 2]);
                num2++;
            }
        }
        if (num2 != 0L)
        {
            return (int)(num / num2);
        }
        // An empty box is treated as white.
        return 255;
    }
}
