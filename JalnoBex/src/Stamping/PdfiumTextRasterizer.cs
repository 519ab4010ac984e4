/*
 * Measures and draws watermark text through pdfium's base-14 Helvetica. Each call loads the
 * library, then builds a scratch document and page while holding PdfiumNative.Gate, and adds a
 * black text object made by NewText. The page and document are closed in finally blocks in reverse
 * order. MeasureEm divides the text's bounding width at size 100 by 100. RenderCoverage renders
 * onto a white PixelBuffer and inverts it to one byte per pixel with a zero background, the same
 * convention as the GDI rasteriser.
 */
using App.Watermark;
using JalnoBex.Pdf;

namespace JalnoBex.Stamping;

/// <summary>
/// The non-Windows text rasteriser: draws the text through PDFium with the base-14
/// Helvetica font.
/// </summary>
internal sealed class PdfiumTextRasterizer : IWatermarkRasterizer
{
    private const string Font = "Helvetica";
    // Large enough that rasterising reads the truth within a fraction of a pixel.
    private const float MeasureSize = 100f;

    public float MeasureEm(string text)
    {
        PdfiumRenderer.EnsureLoaded();
        // The lock is held across create, use and close, so no other thread's pdfium call
        // interleaves with this scratch document.
        lock (PdfiumNative.Gate)
        {
            var doc = PdfiumNative.FPDF_CreateNewDocument();
            if (doc == IntPtr.Zero)
                throw new InvalidOperationException("The PDF engine could not create a scratch document.");
            try
            {
                // The 4000 by 400 page only hosts the text object. Its bounds are read without
                // rendering.
                var page = PdfiumNative.FPDFPage_New(doc, 0, 4000, 400);
                if (page == IntPtr.Zero)
                    throw new InvalidOperationException("The PDF engine could not create a scratch page.");
                try
                {
                    var label = NewText(doc, text, MeasureSize);
                    PdfiumNative.FPDFPage_InsertObject(page, label);
                    if (PdfiumNative.FPDFPageObj_GetBounds(
                            label, out var left, out var bottom, out var right, out var top) == 0)
                        throw new InvalidOperationException("The PDF engine could not measure the text.");
                    // Example: bounds from 12 to 312 give 300 / 100 = 3.0 em. Math.Max keeps the
                    // result at zero or above.
                    return Math.Max(0f, (right - left) / MeasureSize);
                }
                finally { PdfiumNative.FPDF_ClosePage(page); }
            }
            finally { PdfiumNative.FPDF_CloseDocument(doc); }
        }
    }

    public byte[] RenderCoverage(string text, StampPlan plan)
    {
        PdfiumRenderer.EnsureLoaded();
        var width = plan.Width;
        var height = plan.Height;

        using var canvas = PixelBuffer.Create(width, height);
        lock (PdfiumNative.Gate)
        {
            var doc = PdfiumNative.FPDF_CreateNewDocument();
            if (doc == IntPtr.Zero)
                throw new InvalidOperationException("The PDF engine could not create a scratch document.");
            try
            {
                // The page is width by height points and is rendered at width by height pixels, so
                // one point maps to one pixel and FontPx can be used directly as the font size.
                var page = PdfiumNative.FPDFPage_New(doc, 0, width, height);
                if (page == IntPtr.Zero)
                    throw new InvalidOperationException("The PDF engine could not create a scratch page.");
                try
                {
                    var label = NewText(doc, text, plan.FontPx);
                    // The bounds are read while the text sits at the origin. The translation then
                    // moves the left edge to x 0 and centres the box vertically. Example: with
                    // height 100, top 30 and bottom -8, the box is 38 tall and shifts by (100 -
                    // 38) / 2 + 8 = 39, which puts it between 31 and 69.
                    if (PdfiumNative.FPDFPageObj_GetBounds(
                            label, out var left, out var bottom, out var right, out var top) == 0)
                        throw new InvalidOperationException("The PDF engine could not measure the text.");
                    // Vertically centred.
                    PdfiumNative.FPDFPageObj_Transform(
                        label, 1, 0, 0, 1, -left, (height - (top - bottom)) / 2d - bottom);
                    PdfiumNative.FPDFPage_InsertObject(page, label);
                    // Writes the inserted text object into the page content so that the following
                    // render includes it.
                    if (PdfiumNative.FPDFPage_GenerateContent(page) == 0)
                        throw new InvalidOperationException("The PDF engine could not build the scratch page.");

                    // The pdfium bitmap wraps canvas's own memory with the same stride, so
                    // rendering writes straight into the PixelBuffer. Canvas still frees that
                    // memory through its using.
                    var bitmap = PdfiumNative.FPDFBitmap_CreateEx(
                        width, height, PdfiumNative.FPDFBitmap_BGRA, canvas.Scan0, canvas.Stride);
                    if (bitmap == IntPtr.Zero)
                        throw new InvalidOperationException("The PDF engine could not create the stamp bitmap.");
                    try
                    {
                        // Opaque white everywhere, so only the glyphs darken pixels.
                        PdfiumNative.FPDFBitmap_FillRect(bitmap, 0, 0, width, height, uint.MaxValue);
                        PdfiumNative.FPDF_RenderPageBitmap(bitmap, page, 0, 0, width, height, 0, 0);
                    }
                    finally { PdfiumNative.FPDFBitmap_Destroy(bitmap); }
                }
                finally { PdfiumNative.FPDF_ClosePage(page); }
            }
            finally { PdfiumNative.FPDF_CloseDocument(doc); }
        }

        // Black text on white: invert so the coverage convention matches the GDI
        // rasteriser (zero background, bright ink).
        var pixels = canvas.AsSpan();
        var coverage = new byte[width * height];
        // Only the green byte of each pixel is read. For black text on white every channel
        // matches, so a green of 64 becomes coverage 191. Indexing by i times 4 works because
        // PixelBuffer's stride is exactly width times 4.
        for (var i = 0; i < coverage.Length; i++)
            coverage[i] = (byte)(255 - pixels[i * 4 + 1]);
        return coverage;
    }

    private static IntPtr NewText(IntPtr doc, string text, float size)
    {
        var textObject = PdfiumNative.FPDFPageObj_NewTextObj(doc, Font, size);
        if (textObject == IntPtr.Zero)
            throw new InvalidOperationException("The PDF engine could not create the stamp text.");
        if (PdfiumNative.FPDFText_SetText(textObject, text) == 0)
            throw new InvalidOperationException("The PDF engine could not set the stamp text.");
        // Black ink is what RenderCoverage inverts into bright coverage. MeasureEm reads only the
        // bounds.
        PdfiumNative.FPDFPageObj_SetFillColor(textObject, 0, 0, 0, 255);
        return textObject;
    }
}
