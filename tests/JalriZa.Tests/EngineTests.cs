using JalriZa.Core;
using JalriZa.Engine;
using Xunit;

namespace JalriZa.Tests;

public class EngineTests
{
    [Fact]
    public void PdfiumReadsPagesAndTextAsPageFractions()
    {
        using var files = new TestFiles();
        var pdf = files.Pdf("two.pdf", "Hello World", "Second page");
        var info = Pdfium.Info(pdf);
        Assert.Equal(2, info.Pages);
        var lines = Pdfium.Text(pdf, 1);
        Assert.Equal("Second page", string.Join(" ", lines.Select(l => l.Text)).Trim());
        // A line spans the page's width; its glyphs carry their own boxes.
        var bounds = lines[0].Glyphs[0].Bounds;
        Assert.True(bounds.Valid);
        // Glyph x is 72 points on a 595-point-wide page, about 0.121 of the width. The baseline
        // sits 720 points up an 842-point page, so the glyph box falls between 0.1 and 0.2 from
        // the top.
        Assert.InRange(bounds.X, 0.1, 0.15);
        Assert.InRange(bounds.Y, 0.1, 0.2);
    }

    [Fact]
    public void PdfiumRendersAPageWithinTheLongestEdge()
    {
        using var files = new TestFiles();
        var raster = Pdfium.Render(files.Pdf("one.pdf", "Hello"), 0, 400);
        // The page is 595 by 842 points, so height is the longest edge and gets the full 400
        // pixels.
        Assert.Equal(400, raster.Height);
        // 400 × 595 / 842 is about 282.7, so rounding either way stays within 280 to 285.
        Assert.InRange(raster.Width, 280, 285);
        // Four bytes per pixel, in blue, green, red, alpha order.
        Assert.Equal(raster.Width * raster.Height * 4, raster.Bgra.Length);
        // White page with dark text: some pixels are dark, most are white.
        int dark = 0;
        // Only the blue byte of each pixel is tested; black text is dark in every channel.
        for (int i = 0; i < raster.Bgra.Length; i += 4) if (raster.Bgra[i] < 160) dark++;
        // The upper bound is a tenth of all pixels, so a blank or inverted render fails.
        Assert.InRange(dark, 10, raster.Width * raster.Height / 10);
        // A longest edge of 50 is refused outright rather than rendered tiny.
        Assert.Throws<ArgumentOutOfRangeException>(() => Pdfium.Render(files.Path("one.pdf"), 0, 50));
    }

    [Fact]
    public async Task OutlineRoundTripsThroughExport()
    {
        using var files = new TestFiles();
        var pdf = files.Pdf("outline.pdf", "One", "Two", "Three");
        var empty = await PdfBookmarks.Read(pdf);
        Assert.Empty(empty.Outline.Entries);
        var outline = empty.Outline with { Items = [new(Guid.NewGuid().ToString(), "Chapter", 0), new(Guid.NewGuid().ToString(), "Section", 2, 2)] };
        var output = await PdfBookmarks.Export(pdf, outline, files.Path("out.pdf"));
        var read = await PdfBookmarks.Read(output);
        // Chapter was given no level and reads back as level 1. Pages stay zero-based through the
        // round trip.
        Assert.Equal([("Chapter", 0, 1), ("Section", 2, 2)], read.Outline.Entries.Select(e => (e.Title, e.Page, e.Level)));
        // The PDF has three pages, so an outline claiming four is refused.
        await Assert.ThrowsAsync<InvalidDataException>(() => PdfBookmarks.Export(pdf, outline with { PageCount = 4 }, files.Path("bad.pdf")));
    }
}
