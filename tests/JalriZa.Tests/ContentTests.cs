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
        // Both preview calls take the bytes together with their hash.
        var blocks = Pdfium.ReadOfficePreviewTextBlocks(plain, Recovery.Hash(plain), CancellationToken.None, true);
        Assert.Equal("Hello", string.Concat(blocks.Blocks.Select(b => b.Text)).Trim());
        var visible = Pdfium.ReadOfficePreviewVisibility(plain, Recovery.Hash(plain));
        Assert.NotEmpty(visible.Glyphs);
        Assert.All(visible.Glyphs, g => Assert.Equal("unchanged", g.State));

        // A white filled rectangle, 300 by 60 at 60,700, lies over the text; every glyph must be
        // reported covered.
        var covered = File.ReadAllBytes(files.PdfWith("covered.pdf", "1 1 1 rg 60 700 300 60 re f", "Hello"));
        Assert.All(Pdfium.ReadOfficePreviewVisibility(covered, Recovery.Hash(covered)).Glyphs, g => Assert.Equal("covered", g.State));
        // A hash that does not match the bytes is refused.
        Assert.ThrowsAny<InvalidDataException>(() => Pdfium.ReadOfficePreviewVisibility(covered, Recovery.Hash(plain)));
    }

    [Fact]
    public void OfficeDocumentAssemblesSelectedPagesInOrder()
    {
        using var files = new TestFiles();
        var first = File.ReadAllBytes(files.Pdf("a.pdf", "One", "Two"));
        var second = File.ReadAllBytes(files.Pdf("b.pdf", "Three"));
        // Selection (1, 0) is "Three" from the second source, then (0, 1) is "Two" from the first,
        // on 595 by 842 pages.
        var data = Pdfium.AssembleOfficeDocument([new(first, Recovery.Hash(first), 2), new(second, Recovery.Hash(second), 1)],
            [new(1, 0), new(0, 1)], 595, 842);
        File.WriteAllBytes(files.Path("out.pdf"), data);
        Assert.Equal(2, Pdfium.Info(files.Path("out.pdf")).Pages);
        Assert.Equal("Three", string.Concat(Pdfium.Text(files.Path("out.pdf"), 0).Select(l => l.Text)).Trim());
        // The same one-source assembly is refused when asked for 600 by 842.
        Assert.ThrowsAny<InvalidDataException>(() => Pdfium.AssembleOfficeDocument([new(second, Recovery.Hash(second), 1)], [new(0, 0)], 600, 842));
    }
}
