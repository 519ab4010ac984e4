/*
 * Resamples a rotated single-channel image into a rectangular window of a target grid with
 * bilinear filtering, so samples near or past the source edge fade towards 0. RotateImage maps
 * each output pixel centre back into the source, and SampleAt supplies the four neighbours, giving
 * 0 for any outside the source.
 */
using System;

namespace App.Watermark
{
    public static class ImageRotator
    {
        /// <summary>
        /// Samples a rotated single-channel source into a region of the output with bilinear
        /// filtering; output pixels that fall outside the source stay 0.
        /// </summary>
        public static byte[] RotateImage(ReadOnlySpan<byte> source, int width, int height,
                               double sourceCenterX, double sourceCenterY, double targetCenterX, double targetCenterY, double angleDeg,
                               int originX, int originY, int outputWidth, int outputHeight)
        {
            double radians = angleDeg * Math.PI / 180.0;
            double cos = Math.Cos(radians);
            double sin = Math.Sin(radians);
            byte[] output = new byte[(long)outputWidth * outputHeight];
            // A source shorter than width·height yields the all-zero output instead of reading
            // past its end.
            if (source.Length < (long)width * height)
            {
                return output;
            }

            for (int y = 0; y < outputHeight; y++)
            {
                // Pixel centres (+0.5) are taken relative to the target centre, rotated by the
                // angle, re-centred on the source and shifted by −0.5 into index space; with angle
                // 0 and equal centres, sx is exactly originX + x, so the pixel is copied
                // unchanged.
                double dy = originY + y + 0.5 - targetCenterY;
                for (int x = 0; x < outputWidth; x++)
                {
                    double dx = originX + x + 0.5 - targetCenterX;
                    double sx = dx * cos - dy * sin + sourceCenterX - 0.5;
                    double sy = dx * sin + dy * cos + sourceCenterY - 0.5;
                    // Points this far out would sample only zeros or carry zero weight, so
                    // skipping them leaves the same 0.
                    if (sx <= -1.0 || sy <= -1.0 || sx >= width || sy >= height)
                    {
                        continue; // fully outside the source -> 0
                    }

                    int left = (int)Math.Floor(sx);
                    int top = (int)Math.Floor(sy);
                    double fx = sx - left;
                    double fy = sy - top;
                    double value = SampleAt(source, width, height, left, top) * (1.0 - fx) * (1.0 - fy)
                                + SampleAt(source, width, height, left + 1, top) * fx * (1.0 - fy)
                                + SampleAt(source, width, height, left, top + 1) * (1.0 - fx) * fy
                                + SampleAt(source, width, height, left + 1, top + 1) * fx * fy;
                    output[y * outputWidth + x] = (byte)Math.Min(255, (int)Math.Round(value));
                }
            }

            return output;
        }

        private static double SampleAt(ReadOnlySpan<byte> source, int width, int height, int x, int y)
        {
            return (uint)x >= (uint)width || (uint)y >= (uint)height
                ? 0
                : source[y * width + x];
        }
    }
}
