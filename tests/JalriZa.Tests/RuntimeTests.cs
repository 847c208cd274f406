/*
 * Checks the external run-time pieces directly. PaddleOcr reads a rendered PDF page with the
 * models at ModelDirectory. OfficeRenderer converts a Word document to PDF through LibreOffice and
 * then returns it again from its cache folder.
 */
using JalriZa.Core;
using JalriZa.Engine;
using Xunit;

namespace JalriZa.Tests;

/// <summary>The run-time pieces that setup.sh installs: OCR models, LibreOffice, the llama-completion stand-in.</summary>
public class RuntimeTests
{
    /// <summary>
    /// The JALRIZA_OCR_MODELS variable overrides the default folder, and WorkerTests reuses this
    /// path.
    /// </summary>
    internal static string ModelDirectory => Environment.GetEnvironmentVariable("JALRIZA_OCR_MODELS") ?? "/usr/local/share/jalriza/models";

    [Fact]
    public void OcrReadsTextFromARenderedPage()
    {
        using var files = new TestFiles();
        var raster = Pdfium.Render(files.Pdf("scan.pdf", "INVOICE 2026 ALICE"), 0, 1600);
        using var ocr = new PaddleOcr(ModelDirectory, "small", "en");
        var text = string.Join(" ", ocr.Recognize(raster, 0).Select(l => l.Text));
        // Only the upper-cased text is checked for INVOICE, so a difference in recognised letter
        // case does not fail the test.
        Assert.Contains("INVOICE", text.ToUpperInvariant());
        Assert.Contains("2026", text);
    }

    [Fact]
    public async Task WordDocumentConvertsToPdfThroughLibreOffice()
    {
        using var files = new TestFiles();
        var docx = OfficeTests.Docx("Hello Office");
        // The later cachedOnly call passes the extension without its dot and must still return
        // identical bytes from this render folder.
        var pdf = await OfficeRenderer.Render(docx, ".docx", files.Path("render"), CancellationToken.None);
        Assert.Equal(1, Pdfium.Info(pdf).Pages);
        Assert.Contains("Hello Office", string.Concat(Pdfium.Text(pdf, 0).Select(l => l.Text)));
        // The same bytes are served from the cache without another conversion.
        Assert.Equal(pdf, await OfficeRenderer.Render(docx, "docx", files.Path("render"), CancellationToken.None, cachedOnly: true));
    }
}
