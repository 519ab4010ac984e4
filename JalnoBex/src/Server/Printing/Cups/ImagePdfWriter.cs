using System.IO.Compression;
using System.Text;

using JalnoBex.Pdf;

namespace JalnoBex.Server.Printing.Cups;

/// <summary>
/// Writes the image path of the CUPS printing: every page is a picture (the pages produced by the PDF engine) the size of a sheet,
/// and the PDF is written from that. No third party library is used. The picture is converted to the opaque 24-bit RGB its
/// description requires, and each page's picture is compressed with the method a PDF defines for it (zlib).
/// </summary>
public sealed class ImagePdfWriter : IDisposable
{
    /// <summary>The object numbers PDF gives the two root objects every document has to have.</summary>
    private const int Catalog = 1;
    /// <summary>
    /// Both root numbers are reserved up front, so every page refers to object 2 as its parent
    /// before the page list exists.
    /// </summary>
    private const int Pages = 2;

    // Object 1 is the catalog, object 2 the page list, then each page takes its objects in order.
    private readonly Stream _out;
    private readonly bool _leaveOpen;
    /// <summary>
    /// Slot n-1 holds the byte offset of object n; the cross-reference table is built from this
    /// list in order.
    /// </summary>
    private readonly List<long> _offsets = [0, 0]; // the first two are not written before all the pages are counted.
    private readonly List<int> _pageObjects = [];
    /// <summary>
    /// Counts every byte written, because the cross-reference table needs exact byte offsets, not
    /// string lengths.
    /// </summary>
    private long _position;
    private bool _finished;

    public ImagePdfWriter(Stream output, bool leaveOpen = false)
    {
        _out = output;
        _leaveOpen = leaveOpen;
        WriteAscii("%PDF-1.4\n");
        // The mark a binary file carries, so the tools that copy it do not treat it as text.
        WriteBytes([0x25, 0xE2, 0xE3, 0xCF, 0xD3, 0x0A]);
    }

    public int PageCount => _pageObjects.Count;

    /// <summary>
    /// The picture a sheet is printed from. The size is given in points (72 of them are an inch, 595 by 842 is an A4 sheet).
    /// </summary>
    public void AddPage(PixelBuffer image, double widthPoints, double heightPoints)
    {
        if (_finished)
        {
            throw new InvalidOperationException("The document is finished.");
        }
        // The negated comparisons also reject NaN, which fails every comparison.
        if (!(widthPoints > 0) || !(heightPoints > 0) || !double.IsFinite(widthPoints) || !double.IsFinite(heightPoints))
        {
            throw new ArgumentOutOfRangeException(nameof(widthPoints), "The page size must be positive.");
        }

        // PDF colour pictures are rows of red, green and blue, from the left and the top, with no padding at the end of a row.
        byte[] rgb = PackRgb(image);
        byte[] compressed;
        using (var buffer = new MemoryStream())
        {
            using (var zlib = new ZLibStream(buffer, CompressionLevel.Optimal, leaveOpen: true))
            {
                zlib.Write(rgb);
            }
            compressed = buffer.ToArray();
        }

        string width = CupsArguments.FormatPoints(widthPoints);
        string height = CupsArguments.FormatPoints(heightPoints);

        // Each page takes three objects in a row: picture, drawing, page; the first page is 3, 4
        // and 5.
        int picture = BeginObject();
        WriteAscii($"<< /Type /XObject /Subtype /Image /Width {image.Width} /Height {image.Height} " +
                   $"/ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /FlateDecode /Length {compressed.Length} >>\nstream\n");
        WriteBytes(compressed);
        WriteAscii("\nendstream\nendobj\n");

        // The picture is the size of the page, and the page only shows it: the drawing scales it to the page's size.
        byte[] drawing = Encoding.ASCII.GetBytes($"q {width} 0 0 {height} 0 0 cm /Im0 Do Q\n");
        int contents = BeginObject();
        WriteAscii($"<< /Length {drawing.Length} >>\nstream\n");
        WriteBytes(drawing);
        WriteAscii("endstream\nendobj\n");

        int page = BeginObject();
        WriteAscii($"<< /Type /Page /Parent {Pages} 0 R /MediaBox [0 0 {width} {height}] " +
                   $"/Resources << /XObject << /Im0 {picture} 0 R >> >> /Contents {contents} 0 R >>\nendobj\n");
        _pageObjects.Add(page);
    }

    /// <summary>
    /// Writes the page list, the cross references between them and the finish. A document that has no page is not written: the
    /// spooler would undertake a printing with no content at all.
    /// </summary>
    public void Finish()
    {
        if (_finished)
        {
            return;
        }
        if (_pageObjects.Count == 0)
        {
            throw new InvalidOperationException("A PDF needs at least one page.");
        }
        // Set only after the empty check, so a failed Finish can still be followed by AddPage and
        // another Finish.
        _finished = true;

        // The page list and catalog are written last but keep their numbers 2 and 1, so their
        // offsets fill the reserved slots.
        _offsets[Pages - 1] = _position;
        WriteAscii($"{Pages} 0 obj\n<< /Type /Pages /Count {_pageObjects.Count} /Kids [{string.Join(" ", _pageObjects.Select(n => n + " 0 R"))}] >>\nendobj\n");
        _offsets[Catalog - 1] = _position;
        WriteAscii($"{Catalog} 0 obj\n<< /Type /Catalog /Pages {Pages} 0 R >>\nendobj\n");

        long tableAt = _position;
        var table = new StringBuilder();
        // The count includes the free entry 0, so three objects give a table of four rows.
        table.Append("xref\n0 ").Append(_offsets.Count + 1).Append('\n');
        table.Append("0000000000 65535 f \n"); // the first entry is always the free row; it points at nothing.
        foreach (long offset in _offsets)
        {
            // Each cross-reference row must be exactly 20 bytes: ten digits, space, five digits,
            // space, type, space and newline.
            table.Append(offset.ToString("D10")).Append(" 00000 n \n");
        }
        table.Append("trailer\n<< /Size ").Append(_offsets.Count + 1).Append(" /Root ").Append(Catalog).Append(" 0 R >>\n")
             .Append("startxref\n").Append(tableAt).Append("\n%%EOF\n");
        WriteAscii(table.ToString());
        _out.Flush();
    }

    public void Dispose()
    {
        if (!_leaveOpen)
        {
            _out.Dispose();
        }
    }

    private int BeginObject()
    {
        _offsets.Add(_position);
        int number = _offsets.Count;
        WriteAscii($"{number} 0 obj\n");
        return number;
    }

    /// <summary>The pixel buffer the engine returns (BGRA, with the top row first) packed into rows of red, green, blue.</summary>
    private static byte[] PackRgb(PixelBuffer image)
    {
        // checked turns an oversized picture into an OverflowException instead of a short buffer.
        var rgb = new byte[checked(image.Width * image.Height * 3)];
        ReadOnlySpan<byte> source = image.AsSpan();
        // The source is read four bytes per pixel and the alpha byte is dropped; the row length is
        // assumed to have no padding.
        for (int s = 0, d = 0; s < source.Length; s += 4, d += 3)
        {
            rgb[d] = source[s + 2];     // red
            rgb[d + 1] = source[s + 1]; // green
            rgb[d + 2] = source[s];     // blue
        }
        return rgb;
    }

    private void WriteAscii(string text)
    {
        WriteBytes(Encoding.ASCII.GetBytes(text));
    }

    private void WriteBytes(byte[] bytes)
    {
        _out.Write(bytes);
        _position += bytes.Length;
    }
}
