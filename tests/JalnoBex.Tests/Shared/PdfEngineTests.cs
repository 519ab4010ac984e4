/*
 * Checks the PDFium-backed renderer and RenderGuard.PixelSize. A generated test PDF is opened,
 * measured and rendered. Truncated and encrypted variants must be refused with
 * PdfRejectedException. PixelSize must turn a page size in points and a dpi into pixels, or refuse
 * them. The encrypted variants come from splicing an /Encrypt dictionary into a plain test PDF,
 * using the MD5 and local RC4 helpers below.
 */
using System.Drawing;
using System.Security.Cryptography;
using System.Text;
using JalnoBex.Pdf;
using JalnoBex.Server.Tools;

namespace JalnoBex.Tests.Shared;

public class PdfEngineTests
{
    [Fact]
    public void Open_ReadsPagesAndSizesAndRendersTheContent()
    {
        // Three pages; the sizes given are portrait then landscape, and page 1 is the landscape
        // one rendered below.
        var pdf = TestPdf.Create(3, "Engine", (595, 842), (842, 595));
        using var doc = new PdfiumRenderer().Open(pdf);

        Assert.Equal(3, doc.PageCount);
        Assert.Equal(new SizeF(595, 842), doc.PageSizePoints(0));
        Assert.Equal(new SizeF(842, 595), doc.PageSizePoints(1));
        using var page = doc.Render(1, 144);
        // At 144 dpi each point is two pixels: 842 × 2 = 1684 wide and 595 × 2 = 1190 high.
        Assert.Equal((1684, 1190), (page.Width, page.Height));
        // Paper is opaque white; the page's text shows as dark pixels.
        Assert.Equal(Color.FromArgb(255, 255, 255, 255), page.GetPixel(5, 5));
        Assert.True(CountDark(page) > 500);
    }

    [Theory]
    [InlineData("truncated")]
    [InlineData("password")]
    [InlineData("owner-only")]
    public void Open_RefusesDamagedAndEncryptedPdfs(string kind)
    {
        var pdf = TestPdf.Create(1, "Secret");
        byte[] input = kind switch
        {
            "truncated" => pdf[..(pdf.Length / 2)],
            // A user password is needed to open it.
            "password" => Encrypt(pdf, emptyUserPassword: false),
            // Opens without a password, but is encrypted all the same.
            _ => Encrypt(pdf, emptyUserPassword: true),
        };

        // Disposing inside the lambda releases the document if Open ever returns one.
        Assert.Throws<PdfRejectedException>(() => new PdfiumRenderer().Open(input).Dispose());
    }

    [Theory]
    [InlineData(595f, 842f, 300, 2479, 3508)]
    [InlineData(0.1f, 0.1f, 72, 1, 1)]
    public void PixelSize_ScalesPointsByDpi(float width, float height, int dpi, int pixelWidth, int pixelHeight)
    {
        // 595 × 300 / 72 = 2479.17 and 842 × 300 / 72 = 3508.33 give 2479 × 3508, and a 0.1 pt
        // page at 72 dpi still yields one pixel each way.
        Assert.Equal((pixelWidth, pixelHeight), RenderGuard.PixelSize(new SizeF(width, height), dpi));
    }

    [Theory]
    [InlineData(0f, 842f, 72)]
    [InlineData(595f, float.PositiveInfinity, 72)]
    // 14400 pt square at 300 dpi: 60000 × 60000 × 4 bytes is past an int length.
    [InlineData(14400f, 14400f, 300)]
    public void PixelSize_RefusesUnusableOrOverBudgetPages(float width, float height, int dpi)
    {
        // A zero side, an infinite side and a page whose pixel buffer would be too large all throw
        // instead of returning a size.
        Assert.Throws<PdfRejectedException>(() => RenderGuard.PixelSize(new SizeF(width, height), dpi));
    }

    private static int CountDark(PixelBuffer page)
    {
        var pixels = page.AsSpan();
        var dark = 0;
        for (var i = 0; i < pixels.Length; i += 4)
            if (pixels[i + 1] < 128) dark++;
        return dark;
    }

    /// <summary>
    /// Fixed 32-byte padding used in the key and entry derivations below.
    /// </summary>
    private static readonly byte[] Pad = Convert.FromHexString("28BF4E5E4E758A4164004E56FFFA01082E2E00B6D0683E802F0CA9FE6453697A");

    /// <summary>
    /// Adds a standard security handler (revision 2, RC4-40) with owner password "owner" and an
    /// empty user password, or a /U entry no empty password matches.
    /// </summary>
    private static byte[] Encrypt(byte[] pdf, bool emptyUserPassword)
    {
        // The ID is written twice into /ID and also mixed into the file key, so the entries match
        // the ID a reader sees.
        var id = new byte[16];
        // /O entry: "owner" is padded to 32 bytes with the start of Pad, hashed with MD5, and the
        // first 5 bytes are used as the RC4 key that encrypts Pad.
        var owner = Rc4(MD5.HashData(Pad.Select((b, i) => i < 5 ? (byte)"owner"[i] : Pad[i - 5]).ToArray())[..5], Pad);
        // File key: MD5 over Pad, the /O entry, the four bytes of the /P value -4 and the ID, cut
        // to 5 bytes for 40-bit RC4.
        var key = MD5.HashData([.. Pad, .. owner, .. BitConverter.GetBytes(-4), .. id])[..5];
        // Revision 2 checks a user password by recomputing RC4 of Pad under the derived key and
        // comparing it with /U.
        var user = emptyUserPassword ? Rc4(key, Pad) : new byte[32];
        // Latin-1 maps each byte to one char and back, so binary bytes in the PDF survive the text
        // replace.
        var text = Encoding.Latin1.GetString(pdf).Replace(
            "/Root 1 0 R >>",
            $"/Root 1 0 R /Encrypt << /Filter /Standard /V 1 /R 2 /O <{Convert.ToHexString(owner)}> " +
            $"/U <{Convert.ToHexString(user)}> /P -4 >> /ID [<{Convert.ToHexString(id)}> <{Convert.ToHexString(id)}>] >>");
        return Encoding.Latin1.GetBytes(text);
    }

    private static byte[] Rc4(byte[] key, byte[] data)
    {
        // Key scheduling starts from the identity permutation and swaps entries driven by the key,
        // which is repeated cyclically.
        var s = Enumerable.Range(0, 256).Select(i => (byte)i).ToArray();
        for (int i = 0, j = 0; i < 256; i++)
        {
            j = (j + s[i] + key[i % key.Length]) & 255;
            (s[i], s[j]) = (s[j], s[i]);
        }
        var output = new byte[data.Length];
        // Each output byte is the input XOR the next keystream byte, so the same call both
        // encrypts and decrypts.
        for (int k = 0, i = 0, j = 0; k < data.Length; k++)
        {
            i = (i + 1) & 255;
            j = (j + s[i]) & 255;
            (s[i], s[j]) = (s[j], s[i]);
            output[k] = (byte)(data[k] ^ s[(s[i] + s[j]) & 255]);
        }
        return output;
    }
}
