using System;

namespace App.Watermark
{
    public static class CellAnalyzer
    {
        public const int MaskCutoff = 128;
        public const int DarkeningAmount = 40;
        public const int MaskThreshold = 128;
        public const int GrayThreshold = 64;
        public const int MajorCoverage = 50;
        public const int MinorCoverage = 20;

        /// <summary>
        /// Count plan pixels whose glyph mask reaches the threshold, and of those the ones inside the
        /// page whose allow mask also reaches it and whose luma reaches the gray threshold.
        /// Returns (onOpaque, printed).
        /// </summary>
        public static (int onOpaque, int printed) CountCells(
            ReadOnlySpan<byte> pixels, int width, int height, int stride, StampPlan plan,
            ReadOnlySpan<byte> glyphMask, ReadOnlySpan<byte> allowMask)
        {
            int onOpaque = 0;
            int printed = 0;
            for (int row = 0; row < plan.Height; row++)
            {
                int y = plan.Y + row;
                if ((uint)y >= (uint)height)
                {
                    continue;
                }

                for (int column = 0; column < plan.Width; column++)
                {
                    int index = row * plan.Width + column;
                    // Pixels are counted against the glyph mask even when they fall outside the
                    // page width, so off-page pixels lower the printed ratio.
                    if (glyphMask[index] < MaskThreshold)
                    {
                        continue;
                    }

                    onOpaque++;
                    int x = plan.X + column;
                    if ((uint)x >= (uint)width)
                    {
                        continue;
                    }

                    if (allowMask[index] < MaskThreshold)
                    {
                        continue;
                    }

                    int offset = y * stride + x * 4;
                    int luma = StampLayout.Luma(pixels[offset], pixels[offset + 1], pixels[offset + 2]);
                    if (luma >= GrayThreshold)
                    {
                        printed++;
                    }
                }
            }

            return (onOpaque, printed);
        }

        /// <summary>True when at least half of the counted pixels are printed.</summary>
        public static bool HasMajorityCoverage(int onOpaque, int printed)
        {
            // Compares in long to avoid overflow; e.g. 10 counted and 5 printed gives 500 not less
            // than 500, so true.
            return onOpaque > 0 && (long)printed * 100 >= (long)onOpaque * MajorCoverage;
        }

        /// <summary>True when at least a fifth of the counted pixels are printed.</summary>
        public static bool HasMinorCoverage(int onOpaque, int printed)
        {
            return onOpaque > 0 && (long)printed * 100 >= (long)onOpaque * MinorCoverage;
        }

        /// <summary>
        /// Darkens each plan pixel's RGB in proportion to the product of both masks.
        /// Returns the number of pixels that changed.
        /// </summary>
        public static int DarkenCells(Span<byte> pixels, int width, int height, int stride, StampPlan plan,
                            ReadOnlySpan<byte> glyphMask, ReadOnlySpan<byte> allowMask)
        {
            int changed = 0;
            for (int row = 0; row < plan.Height; row++)
            {
                int y = plan.Y + row;
                if ((uint)y >= (uint)height)
                {
                    continue;
                }

                for (int column = 0; column < plan.Width; column++)
                {
                    int index = row * plan.Width + column;
                    // Weight is the product of both masks scaled back to 0..255.
                    int weight = glyphMask[index] * allowMask[index] / 255;
                    if (weight == 0)
                    {
                        continue;
                    }

                    int x = plan.X + column;
                    if ((uint)x >= (uint)width)
                    {
                        continue;
                    }

                    int offset = y * stride + x * 4;
                    bool pixelChanged = false;
                    for (int channel = 0; channel < 3; channel++)
                    {
                        byte original = pixels[offset + channel];
                        // Scales each channel by 1 - 40·weight·127 / (100·255²), rounding to nearest; at
                        // weight 255 that is about 0.80, e.g. 200 becomes 160.
                        byte darkened = (byte)((original * (6502500 - DarkeningAmount * weight * 127) + 3251250) / 6502500);
                        if (darkened != original)
                        {
                            pixels[offset + channel] = darkened;
                            pixelChanged = true;
                        }
                    }

                    if (pixelChanged)
                    {
                        changed++;
                    }
                }
            }

            return changed;
        }
    }
}
