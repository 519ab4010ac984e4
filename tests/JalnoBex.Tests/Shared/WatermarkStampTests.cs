/*
 * Tests WatermarkStamp.ApplyRequired on generated pages rendered at 150 dpi. On an ordinary page
 * it must place a diagonal stamp at 50–60°. On a crowded page it must fall back to a horizontal
 * stamp in a clear band. It must refuse a page too small for any form of the text. Candidates is
 * checked for the sequence of shorter texts it tries.
 */
using JalnoBex.Pdf;
using JalnoBex.Server.Tools;
using JalnoBex.Stamping;

namespace JalnoBex.Tests.Shared;

public class WatermarkStampTests
{
    private const int Dpi = 150;

    [Fact]
    public void ApplyRequired_StampsTheDiagonalOnANormalPage()
    {
        using var page = Render(595, 842);

        var plan = WatermarkStamp.ApplyRequired(page, Dpi, "CONFIDENTIAL COPY");

        Assert.True(plan.Draw);
        Assert.InRange(plan.AngleDeg, 50f, 60f);
        // Changed counts the pixels the stamp altered; more than 10,000 shows it was really drawn.
        Assert.True(plan.Changed > 10_000);
    }

    [Fact]
    public void ApplyRequired_FallsBackToTheStraightStampOnACrowdedPage()
    {
        using var page = Render(595, 842);
        // Ink everywhere except 10 mm at the top and bottom edge.
        var pixels = page.AsSpan();
        // Every other pixel is darkened, and the starting column flips every three rows, so every
        // row and column carries ink between the 60-pixel margins.
        for (var y = 60; y < page.Height - 60; y++)
            for (var x = (y / 3) % 2; x < page.Width; x += 2)
                pixels.Slice(y * page.Stride + x * 4, 3).Fill(20);

        var plan = WatermarkStamp.ApplyRequired(page, Dpi, "CONFIDENTIAL COPY");

        Assert.True(plan.Draw);
        Assert.Equal(0f, plan.AngleDeg);
        // The horizontal stamp lands in one of the blank edge bands.
        Assert.True(plan.Y < 60 || plan.Y > page.Height - 60);
    }

    [Fact]
    public void ApplyRequired_StampsTheDiagonal_WhenStripesReachThePartCellAtTheEdge()
    {
        using var page = Render(595, 842);
        // A height that is not a multiple of three leaves a partial cell at the bottom, which the
        // stripes reach.
        Assert.NotEqual(0, page.Height % 3); // 3 px cells at this dpi
        // Ruled lines, two pixels dark and two light, over the bottom 10 mm.
        var pixels = page.AsSpan();
        for (var y = page.Height - 60; y < page.Height; y++)
            if (y % 4 < 2) pixels.Slice(y * page.Stride, page.Width * 4).Fill(20);

        var plan = WatermarkStamp.ApplyRequired(page, Dpi, "CONFIDENTIAL COPY");

        Assert.InRange(plan.AngleDeg, 50f, 60f);
    }

    [Fact]
    public void ApplyRequired_RefusesAPageTooSmallForAnyStamp()
    {
        // 20 pt at 150 dpi is about 42 pixels square.
        using var page = Render(20, 20);
        Assert.Throws<StampFailedException>(() => WatermarkStamp.ApplyRequired(page, Dpi, "CONFIDENTIAL COPY"));
    }

    [Theory]
    [InlineData("CONFIDENTIAL COPY", "CONFIDENTIAL COPY|CONFIDENTIAL|CONFIDEN")]
    [InlineData("  Draft  ", "Draft")]
    [InlineData("Confidential", "Confidential|Confiden")]
    [InlineData("AB-Secret copy", "AB-Secret copy|AB-Secre")]
    [InlineData("Approved:by QA", "Approved:by QA|Approved")]
    public void Candidates_GoFromTheFullTextToShorterForms(string text, string expected)
    {
        // The trimmed full text comes first, then shorter forms down to its first eight
        // characters; a text of eight characters or fewer yields itself alone.
        Assert.Equal(expected.Split('|'), WatermarkStamp.Candidates(text));
    }

    private static PixelBuffer Render(double width, double height)
    {
        using var doc = new PdfiumRenderer().Open(TestPdf.Create(1, "Stamp", (width, height)));
        return doc.Render(0, Dpi);
    }
}
