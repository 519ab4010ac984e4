using System.Text;

namespace JalnoBex.Server.Tools;

/// <summary>Generates small valid PDFs for tests. Written by hand so no PDF library is needed.</summary>
public static class TestPdf
{
    /// <summary>Creates a PDF with the given number of A4 pages, each stating its page number.</summary>
    public static byte[] Create(int pages, string text, params (double Width, double Height)[] sizes) =>
        Create(pages, text, "", sizes);

    /// <summary>Like Create, but pageExtras is written into every page object (after /MediaBox).</summary>
    public static byte[] Create(int pages, string text, string pageExtras, params (double Width, double Height)[] sizes)
    {
        var objectBodies = new List<string>();
        // Objects 1 to 3 are catalog, page tree and font; each page then uses two objects, the
        // page at 4+2i and its content at 5+2i. Example: three pages give Kids 4, 6, 8.
        var kids = string.Join(" ", Enumerable.Range(0, pages).Select(i => $"{4 + i * 2} 0 R"));

        objectBodies.Add("<< /Type /Catalog /Pages 2 0 R >>");
        objectBodies.Add($"<< /Type /Pages /Kids [{kids}] /Count {pages} >>");
        objectBodies.Add("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>");

        for (var i = 0; i < pages; i++)
        {
            // With no sizes given, pages are A4 in points (595 x 842); given sizes repeat in turn
            // across the pages.
            var (width, height) = sizes.Length == 0 ? (595.0, 842.0) : sizes[i % sizes.Length];
            var content = $"BT /F1 24 Tf 72 {height - 100:0} Td ({text} - page {i + 1}) Tj ET";
            objectBodies.Add($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {width:0} {height:0}] {pageExtras} /Resources << /Font << /F1 3 0 R >> >> /Contents {5 + i * 2} 0 R >>");
            // Length counts characters, which equals bytes only because the file is written as
            // Latin-1; text outside that range would break it.
            objectBodies.Add($"<< /Length {content.Length} >>\nstream\n{content}\nendstream");
        }

        var pdf = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (var i = 0; i < objectBodies.Count; i++)
        {
            // Offsets are read before each object is appended, so the xref points at the first
            // byte of "n 0 obj".
            offsets.Add(pdf.Length);
            pdf.Append($"{i + 1} 0 obj\n{objectBodies[i]}\nendobj\n");
        }
        var xref = pdf.Length;
        // The xref begins with the free entry for object 0, so the count and /Size are the object
        // count plus one.
        pdf.Append($"xref\n0 {objectBodies.Count + 1}\n0000000000 65535 f \n");
        foreach (var offset in offsets)
        {
            pdf.Append($"{offset:0000000000} 00000 n \n");
        }
        pdf.Append($"trailer\n<< /Size {objectBodies.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");

        return Encoding.Latin1.GetBytes(pdf.ToString());
    }
}
