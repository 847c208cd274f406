using JalriZa.Core;
using JalriZa.Engine;
using Xunit;

namespace JalriZa.Tests;

/// <summary>The run-time pieces that setup.sh installs: OCR models, LibreOffice, the llama-completion stand-in.</summary>
public class RuntimeTests
{
    internal static string ModelDirectory => Environment.GetEnvironmentVariable("JALRIZA_OCR_MODELS") ?? "/usr/local/share/jalriza/models";

    [Fact]
    public void OcrReadsTextFromARenderedPage()
    {
        using var files = new TestFiles();
        var raster = Pdfium.Render(files.Pdf("scan.pdf", "INVOICE 2026 ALICE"), 0, 1600);
        using var ocr = new PaddleOcr(ModelDirectory, "small", "en");
        var text = string.Join(" ", ocr.Recognize(raster, 0).Select(l => l.Text));
        Assert.Contains("INVOICE", text.ToUpperInvariant());
        Assert.Contains("2026", text);
    }
}
