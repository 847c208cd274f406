/*
 * Checks the engine's PDF readers against small files built by TestFiles. It covers Pdfium's page
 * count, text positions and rendering, the bookmark round trip through PdfBookmarks, and
 * PdfVisualContent's OCR decision on Flate-compressed content. Each test holds its own TestFiles
 * folder, which is removed when the test ends.
 */
using System.IO.Compression;
using System.Text;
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
        // The text starts at x 72 on a 595-wide page, so 72 / 595 ≈ 0.121. Y counts down from the
        // top, so a baseline at 720 of 842 lands near (842 - 720) / 842 ≈ 0.145 rather than 0.85.
        Assert.InRange(bounds.X, 0.1, 0.15);
        Assert.InRange(bounds.Y, 0.1, 0.2);
    }

    [Fact]
    public void PdfiumRendersAPageWithinTheLongestEdge()
    {
        using var files = new TestFiles();
        var raster = Pdfium.Render(files.Pdf("one.pdf", "Hello"), 0, 400);
        Assert.Equal(400, raster.Height);
        // The longest edge is the 842 height, scaled to 400, so the width is 595 × 400 / 842 ≈
        // 282.7.
        Assert.InRange(raster.Width, 280, 285);
        Assert.Equal(raster.Width * raster.Height * 4, raster.Bgra.Length);
        // White page with dark text: some pixels are dark, most are white.
        int dark = 0;
        // Only the first byte of each four-byte pixel, the blue channel, is tested against 160.
        for (int i = 0; i < raster.Bgra.Length; i += 4) if (raster.Bgra[i] < 160) dark++;
        Assert.InRange(dark, 10, raster.Width * raster.Height / 10);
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
        // Chapter was given no level and reads back at level 1; page numbers stay zero-based.
        Assert.Equal([("Chapter", 0, 1), ("Section", 2, 2)], read.Outline.Entries.Select(e => (e.Title, e.Page, e.Level)));
        await Assert.ThrowsAsync<InvalidDataException>(() => PdfBookmarks.Export(pdf, outline with { PageCount = 4 }, files.Path("bad.pdf")));
    }

    [Fact]
    public void VisualScanReadsCompressedContentAndRefusesABombBeforeInflatingIt()
    {
        using var files = new TestFiles();
        string Compressed(string name, byte[] content)
        {
            using var packed = new MemoryStream();
            // The inner using closes the zlib stream, flushing its last block, before the packed
            // bytes are read. leaveOpen keeps the MemoryStream usable after that.
            using (var zlib = new ZLibStream(packed, CompressionLevel.SmallestSize, true)) zlib.Write(content);
            // Latin1 maps each packed byte to one character, and Objects writes with Latin1. The
            // stream bytes therefore reach the file unchanged, and Length counts them exactly.
            return files.Objects(name, [
                "<< /Type /Catalog /Pages 2 0 R >>", "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 5 0 R >> >> /Contents 4 0 R >>",
                TestFiles.Stream("/Filter /FlateDecode", Encoding.Latin1.GetString(packed.ToArray())),
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>"]);
        }
        Assert.False(PdfVisualContent.RequiresOCR(Compressed("text.pdf", "BT /F1 24 Tf 72 720 Td (Hello) Tj ET"u8.ToArray()), 0, default));
        // 20 MiB of content packed into a few kilobytes: refused (OCR) without being inflated whole.
        var bomb = Compressed("bomb.pdf", new byte[20 << 20]);
        var before = GC.GetAllocatedBytesForCurrentThread();
        Assert.True(PdfVisualContent.RequiresOCR(bomb, 0, default));
        // 4 << 20 is 4,194,304 bytes, a fifth of the 20,971,520 the content would take inflated.
        // Only this thread's allocations are counted.
        Assert.InRange(GC.GetAllocatedBytesForCurrentThread() - before, 0, 4 << 20);
    }
}
