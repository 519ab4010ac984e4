/*
 * Opens a PDF held in a byte array with PDFium in this process and renders its pages to pixels.
 * Each native call runs under the PdfiumNative.Gate lock, and the library is initialised once
 * before the first load. Open copies the bytes to unmanaged memory and refuses a document that
 * fails to load or has a security handler, freeing that copy on each refusal. The returned
 * document reports page sizes and renders one page at a time into a BGRA PixelBuffer sized by
 * RenderGuard; Dispose closes it and frees the copy.
 */
using System.Drawing;
using System.Runtime.InteropServices;

namespace JalnoBex.Pdf;

/// <summary>
/// Renders PDFs in this process with PDFium.
/// </summary>
internal sealed class PdfiumRenderer : IPdfRenderer
{
    /// <summary>
    /// Read and written only under PdfiumNative.Gate, so FPDF_InitLibrary runs at most once per
    /// process.
    /// </summary>
    private static bool _loaded;

    /// <summary>Initialises the library once per process.</summary>
    public static void EnsureLoaded()
    {
        lock (PdfiumNative.Gate)
        {
            if (_loaded) return;
            PdfiumNative.FPDF_InitLibrary();
            _loaded = true;
        }
    }

    /// <exception cref="PdfRejectedException">The PDF is damaged, encrypted or unreadable.</exception>
    public IPdfDoc Open(byte[] pdf)
    {
        EnsureLoaded();
        // PDFium reads from the buffer as long as the document is open, so it gets its own copy.
        var data = Marshal.AllocHGlobal(Math.Max(1, pdf.Length));
        Marshal.Copy(pdf, 0, data, pdf.Length);
        lock (PdfiumNative.Gate)
        {
            // The null argument is the password; on success the Doc takes ownership of data.
            var doc = PdfiumNative.FPDF_LoadMemDocument64(data, (UIntPtr)pdf.Length, null);
            if (doc == IntPtr.Zero)
            {
                // Read at once inside the lock, before any other PDFium call can replace the last
                // error.
                var error = PdfiumNative.FPDF_GetLastError();
                Marshal.FreeHGlobal(data);
                throw new PdfRejectedException(error switch
                {
                    PdfiumNative.FPDF_ERR_PASSWORD or PdfiumNative.FPDF_ERR_SECURITY => "The PDF is password protected or encrypted.",
                    PdfiumNative.FPDF_ERR_FORMAT => "The file is not a PDF or is damaged.",
                    _ => $"The PDF could not be read (PDFium error {error}).",
                });
            }

            // An encrypted PDF that opens without a password is refused all the same.
            if (PdfiumNative.FPDF_GetSecurityHandlerRevision(doc) != -1)
            {
                // -1 means no security handler. The document is closed before its buffer is freed
                // because it still reads from that buffer.
                PdfiumNative.FPDF_CloseDocument(doc);
                Marshal.FreeHGlobal(data);
                throw new PdfRejectedException("The PDF is password protected or encrypted.");
            }

            // The page count is read once here and cached for the life of the document.
            return new Doc(doc, data, PdfiumNative.FPDF_GetPageCount(doc));
        }
    }

    private sealed class Doc(IntPtr doc, IntPtr data, int pageCount) : IPdfDoc
    {
        private IntPtr _doc = doc;

        public int PageCount { get; } = pageCount;

        public SizeF PageSizePoints(int page)
        {
            lock (PdfiumNative.Gate)
            {
                // A zero handle marks a disposed document.
                ObjectDisposedException.ThrowIf(_doc == IntPtr.Zero, this);
                if (PdfiumNative.FPDF_GetPageSizeByIndexF(_doc, page, out var size) == 0)
                    throw new PdfRejectedException($"Page {page + 1} could not be read.");
                return new SizeF(size.Width, size.Height);
            }
        }

        public PixelBuffer Render(int page, int dpi, CancellationToken ct = default)
        {
            ct.ThrowIfCancellationRequested();
            // The size is checked before any pixels are allocated. For example, an A4 page of 595
            // × 842 points at 150 dpi gives 1240 × 1754 pixels.
            var (width, height) = RenderGuard.PixelSize(PageSizePoints(page), dpi);
            var buffer = PixelBuffer.Create(width, height);
            try
            {
                lock (PdfiumNative.Gate)
                {
                    // Checked again because Dispose may have run between the size read and this
                    // lock.
                    ObjectDisposedException.ThrowIf(_doc == IntPtr.Zero, this);
                    var handle = PdfiumNative.FPDF_LoadPage(_doc, page);
                    if (handle == IntPtr.Zero)
                        throw new PdfRejectedException($"Page {page + 1} could not be read.");
                    try
                    {
                        // The bitmap wraps the buffer's own memory, so PDFium paints straight into
                        // it. Destroying the bitmap leaves the pixels in place.
                        var bitmap = PdfiumNative.FPDFBitmap_CreateEx(
                            width, height, PdfiumNative.FPDFBitmap_BGRA, buffer.Scan0, buffer.Stride);
                        if (bitmap == IntPtr.Zero)
                            throw new PdfRejectedException($"Page {page + 1} could not be rendered.");
                        try
                        {
                            // Opaque white paper first, then the page on top.
                            PdfiumNative.FPDFBitmap_FillRect(bitmap, 0, 0, width, height, uint.MaxValue);
                            // Rotation 0; annotations are drawn in print mode.
                            PdfiumNative.FPDF_RenderPageBitmap(bitmap, handle, 0, 0, width, height, 0,
                                PdfiumNative.FPDF_ANNOT | PdfiumNative.FPDF_PRINTING);
                        }
                        finally { PdfiumNative.FPDFBitmap_Destroy(bitmap); }
                    }
                    finally { PdfiumNative.FPDF_ClosePage(handle); }
                }
                // A cancellation after rendering still discards the finished buffer through the
                // catch below.
                ct.ThrowIfCancellationRequested();
                return buffer;
            }
            catch
            {
                // The caller owns the buffer only when it is returned; on any exception it is
                // freed here.
                buffer.Dispose();
                throw;
            }
        }

        public void Dispose()
        {
            lock (PdfiumNative.Gate)
            {
                // A repeated Dispose returns here, so the unmanaged copy is freed once.
                if (_doc == IntPtr.Zero) return;
                PdfiumNative.FPDF_CloseDocument(_doc);
                _doc = IntPtr.Zero;
                Marshal.FreeHGlobal(data);
            }
        }
    }
}
