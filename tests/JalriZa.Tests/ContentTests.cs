/*
 * Drives Pdfium's office-preview calls on small PDFs built by TestFiles. Each PDF is read back
 * into bytes and passed with Recovery.Hash of those same bytes. The tests check that visible text
 * is told apart from covered text and that selected pages are assembled in the requested order.
 * They also check that a layer with two Type 3 fonts of one name still composes, and that bytes
 * paired with another file's hash are refused.
 */
using JalriZa.Core;
using JalriZa.Engine;
using Xunit;

namespace JalriZa.Tests;

/// <summary>The Engine calls behind the content worker's office-preview operations, as it makes them.</summary>
public class ContentTests
{
    [Fact]
    public void PreviewVisibilityTellsVisibleFromCoveredText()
    {
        using var files = new TestFiles();
        var plain = File.ReadAllBytes(files.Pdf("plain.pdf", "Hello"));
        var blocks = Pdfium.ReadOfficePreviewTextBlocks(plain, Recovery.Hash(plain), CancellationToken.None, true);
        Assert.Equal("Hello", string.Concat(blocks.Blocks.Select(b => b.Text)).Trim());
        var visible = Pdfium.ReadOfficePreviewVisibility(plain, Recovery.Hash(plain));
        Assert.NotEmpty(visible.Glyphs);
        Assert.All(visible.Glyphs, g => Assert.Equal("unchanged", g.State));

        // The overlay fills a white rectangle at (60, 700), 300 wide and 60 high, after the text
        // drawn at (72, 720). It spans x 60 to 360 and y 700 to 760, so it paints over every glyph
        // of "Hello".
        var covered = File.ReadAllBytes(files.PdfWith("covered.pdf", "1 1 1 rg 60 700 300 60 re f", "Hello"));
        Assert.All(Pdfium.ReadOfficePreviewVisibility(covered, Recovery.Hash(covered)).Glyphs, g => Assert.Equal("covered", g.State));
        Assert.ThrowsAny<InvalidDataException>(() => Pdfium.ReadOfficePreviewVisibility(covered, Recovery.Hash(plain)));
    }

    [Fact]
    public void OfficeDocumentAssemblesSelectedPagesInOrder()
    {
        using var files = new TestFiles();
        var first = File.ReadAllBytes(files.Pdf("a.pdf", "One", "Two"));
        var second = File.ReadAllBytes(files.Pdf("b.pdf", "Three"));
        // Source 0 has two pages and source 1 has one. The selection (1, 0) then (0, 1) puts the
        // second file's only page first, which is why page 0 of the output reads "Three". The 595
        // by 842 size equals the sources' media box.
        var data = Pdfium.AssembleOfficeDocument([new(first, Recovery.Hash(first), 2), new(second, Recovery.Hash(second), 1)],
            [new(1, 0), new(0, 1)], 595, 842);
        File.WriteAllBytes(files.Path("out.pdf"), data);
        Assert.Equal(2, Pdfium.Info(files.Path("out.pdf")).Pages);
        Assert.Equal("Three", string.Concat(Pdfium.Text(files.Path("out.pdf"), 0).Select(l => l.Text)).Trim());
        // With a width of 600 against the 595-wide source page, the call must throw.
        Assert.ThrowsAny<InvalidDataException>(() => Pdfium.AssembleOfficeDocument([new(second, Recovery.Hash(second), 1)], [new(0, 0)], 600, 842));
    }

    [Fact]
    public void GeneratedMatteLayerWithTwoType3FontsOfOneNameIsComposed()
    {
        using var files = new TestFiles();
        // The matte: a white page, then the blue and red markers at the top left; then one Type 3
        // font drawn on the page and a like one, under the same name and key, inside a form.
        const string font = "<< /Type /Font /Subtype /Type3 /BaseFont /Glyphs /FontBBox [0 0 1000 1000] /FontMatrix [0.001 0 0 0.001 0 0] /CharProcs << /a 4 0 R >> /Encoding << /Differences [97 /a] >> /FirstChar 97 /LastChar 97 /Widths [1000] >>";
        // Objects are numbered from 1: 4 is the glyph procedure, 5 and 7 are the identical fonts,
        // 6 is the form and 8 is the page content. The page content draws "a" with font 5 at (20,
        // 50), then invokes the form, which draws it with font 7 at (100, 50).
        var path = files.Objects("layer.pdf", [
            "<< /Type /Catalog /Pages 2 0 R >>", "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 200 100] /Resources << /Font << /F1 5 0 R >> /XObject << /X1 6 0 R >> >> /Contents 8 0 R >>",
            TestFiles.Stream("", "1000 0 0 0 1000 1000 d1 0 0 1000 1000 re f"), font,
            TestFiles.Stream("/Type /XObject /Subtype /Form /BBox [0 0 200 100] /Resources << /Font << /F1 7 0 R >> >>", "BT /F1 12 Tf 100 50 Td (a) Tj ET"), font,
            TestFiles.Stream("", "1 1 1 rg 0 0 200 100 re f 0.04706 0.34118 0.63922 rg 2 93 3 5 re f 0.78824 0.1451 0.35686 rg 8 93 7 4 re f 0 g BT /F1 12 Tf 20 50 Td (a) Tj ET /X1 Do")]);
        var data = File.ReadAllBytes(path);
        var composed = Pdfium.ComposeOfficePreview(new(2, 200, 100, [new(data, Recovery.Hash(data), [1, 0, 0, 1, 0, 0], 1)]));
        Assert.NotEmpty(composed.Data);
    }
}
