using System.Runtime.InteropServices;

namespace JalnoBex.Pdf;

/// <summary>
/// The PDFium entry points used here (signatures from the package's fpdfview.h, fpdf_edit.h).
/// PDFium is not thread-safe: every call is made while holding <see cref="Gate"/>.
/// </summary>
internal static class PdfiumNative
{
    private const string Lib = "pdfium";

    /// <summary>The one lock all PDFium calls in the process share.</summary>
    public static readonly object Gate = new();

    public const uint FPDF_ERR_FORMAT = 3;
    public const uint FPDF_ERR_PASSWORD = 4;
    public const uint FPDF_ERR_SECURITY = 5;

    /// <summary>Bitmap format: 4 bytes per pixel, B, G, R, A.</summary>
    public const int FPDFBitmap_BGRA = 4;

    /// <summary>Render flags: annotations, as printed.</summary>
    public const int FPDF_ANNOT = 0x01;
    public const int FPDF_PRINTING = 0x800;

    [StructLayout(LayoutKind.Sequential)]
    public struct FS_SIZEF
    {
        public float Width;
        public float Height;
    }

    [DllImport(Lib)]
    public static extern void FPDF_InitLibrary();

    /// <summary>The buffer must stay valid while the document is open.</summary>
    [DllImport(Lib)]
    public static extern IntPtr FPDF_LoadMemDocument64(IntPtr data, UIntPtr size, [MarshalAs(UnmanagedType.LPStr)] string? password);

    [DllImport(Lib)]
    public static extern uint FPDF_GetLastError();

    /// <summary>-1 when the document has no security handler (is not encrypted).</summary>
    [DllImport(Lib)]
    public static extern int FPDF_GetSecurityHandlerRevision(IntPtr document);

    [DllImport(Lib)]
    public static extern int FPDF_GetPageCount(IntPtr document);

    [DllImport(Lib)]
    public static extern int FPDF_GetPageSizeByIndexF(IntPtr document, int pageIndex, out FS_SIZEF size);

    [DllImport(Lib)]
    public static extern IntPtr FPDF_LoadPage(IntPtr document, int pageIndex);

    [DllImport(Lib)]
    public static extern void FPDF_ClosePage(IntPtr page);

    [DllImport(Lib)]
    public static extern void FPDF_CloseDocument(IntPtr document);

    [DllImport(Lib)]
    public static extern IntPtr FPDF_CreateNewDocument();

    [DllImport(Lib)]
    public static extern IntPtr FPDFPage_New(IntPtr document, int pageIndex, double width, double height);

    [DllImport(Lib)]
    public static extern int FPDFPage_InsertObject(IntPtr page, IntPtr pageObject);

    [DllImport(Lib)]
    public static extern int FPDFPage_GenerateContent(IntPtr page);

    [DllImport(Lib)]
    public static extern IntPtr FPDFPageObj_NewTextObj(IntPtr document, [MarshalAs(UnmanagedType.LPStr)] string font, float fontSize);

    [DllImport(Lib)]
    public static extern int FPDFText_SetText(IntPtr textObject, [MarshalAs(UnmanagedType.LPWStr)] string text);

    [DllImport(Lib)]
    public static extern int FPDFPageObj_SetFillColor(IntPtr pageObject, uint r, uint g, uint b, uint a);

    [DllImport(Lib)]
    public static extern int FPDFPageObj_GetBounds(IntPtr pageObject, out float left, out float bottom, out float right, out float top);

    [DllImport(Lib)]
    public static extern void FPDFPageObj_Transform(IntPtr pageObject, double a, double b, double c, double d, double e, double f);

    [DllImport(Lib)]
    public static extern IntPtr FPDFBitmap_CreateEx(int width, int height, int format, IntPtr firstScan, int stride);

    /// <summary>The colour is 0xAARRGGBB (FPDF_DWORD).</summary>
    [DllImport(Lib)]
    public static extern int FPDFBitmap_FillRect(IntPtr bitmap, int left, int top, int width, int height, uint color);

    [DllImport(Lib)]
    public static extern void FPDFBitmap_Destroy(IntPtr bitmap);

    [DllImport(Lib)]
    public static extern void FPDF_RenderPageBitmap(IntPtr bitmap, IntPtr page, int startX, int startY, int sizeX, int sizeY, int rotate, int flags);
}
