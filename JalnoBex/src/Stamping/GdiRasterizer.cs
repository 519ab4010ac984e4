/*
 * Measures and draws watermark text with GDI in Arial. MeasureEm sizes the text at 100 pixels on a
 * throwaway bitmap and divides by 100, which gives the width per pixel of font size.
 * RenderCoverage draws white text on black over the plan's rectangle. It returns one byte per
 * pixel in row-major order, where 0 is background and 255 is full ink.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using App.Watermark;

namespace JalnoBex.Stamping;

/// <summary>
/// The Windows text rasteriser: GDI draws the glyph coverage.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class GdiRasterizer : IWatermarkRasterizer
{
    private const string FontFamily = "Arial";

    public float MeasureEm(string text)
    {
        using var probe = new Bitmap(1, 1);
        using var graphics = Graphics.FromImage(probe);
        graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
        using var font = new Font(FontFamily, 100f, FontStyle.Regular, GraphicsUnit.Pixel);
        // The typographic format leaves out the extra padding that ordinary string formatting
        // adds, so the measured width stays close to the drawn text.
        using var format = (StringFormat)StringFormat.GenericTypographic.Clone();
        // Example: if the text measures 350 pixels wide at a 100-pixel font, the result is 3.5, so
        // a 40-pixel font needs about 140 pixels.
        return graphics.MeasureString(text, font, PointF.Empty, format).Width / 100f;
    }

    public byte[] RenderCoverage(string text, StampPlan plan)
    {
        using var canvas = new Bitmap(plan.Width, plan.Height, PixelFormat.Format32bppArgb);
        using (var graphics = Graphics.FromImage(canvas))
        using (var font = new Font(FontFamily, plan.FontPx, FontStyle.Regular, GraphicsUnit.Pixel))
        using (var format = (StringFormat)StringFormat.GenericTypographic.Clone())
        {
            graphics.Clear(Color.Black);
            graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
            format.Alignment = StringAlignment.Near;
            format.LineAlignment = StringAlignment.Center;
            // No wrapping: the stamp is a single line.
            format.FormatFlags |= StringFormatFlags.NoWrap;
            graphics.DrawString(text, font, Brushes.White,
                new RectangleF(0, 0, plan.Width, plan.Height), format);
        }

        var coverage = new byte[plan.Width * plan.Height];
        var rect = new Rectangle(0, 0, plan.Width, plan.Height);
        var data = canvas.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        try
        {
            // Each row is copied from Scan0 plus y times Stride, so any row padding is skipped.
            // Only the first Width times 4 bytes of each row are read.
            var row = new byte[plan.Width * 4];
            for (var y = 0; y < plan.Height; y++)
            {
                Marshal.Copy(data.Scan0 + y * data.Stride, row, 0, row.Length);
                // BGRA rows: black background, white glyphs, so red equals coverage.
                for (var x = 0; x < plan.Width; x++)
                    coverage[y * plan.Width + x] = row[x * 4 + 2];
            }
        }
        finally { canvas.UnlockBits(data); }

        return coverage;
    }
}
