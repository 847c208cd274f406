/*
 * Starts the worker command as a separate dotnet process through WorkerClient and sends it
 * requests named by operation. Each test checks one answer: document info, a rendered page, an
 * analysis without the Qwen model, or an error for an unknown operation. Every test uses a store
 * inside its own temporary folder.
 */
using JalriZa.Core;
using Xunit;

namespace JalriZa.Tests;

/// <summary>The `worker` command answering WorkerClient requests, as Core and Engine send them.</summary>
public class WorkerTests
{
    static WorkerClient Worker(TestFiles files) => new(CliRunner.Dotnet, [CliRunner.Dll], new LocalStore(files.Path("store")));

    [Fact]
    public async Task WorkerReadsInfoAndRendersAPdfPage()
    {
        using var files = new TestFiles();
        var worker = Worker(files);
        var pdf = files.Pdf("a.pdf", "One", "Two");
        var info = await worker.Request<DocumentInfo>(new("info", pdf));
        Assert.Equal((2, 595d, 842d), (info.Pages, info.Width, info.Height));
        var raster = await worker.Request<Raster>(new("render", pdf, 1, MaxEdge: 400));
        // With MaxEdge 400 the longer side, the height of a portrait A4 page, becomes 400 pixels,
        // and the buffer holds four bytes per pixel.
        Assert.Equal((400, raster.Width * 400 * 4), (raster.Height, raster.Bgra.Length));
        // A byte below 128 shows that dark text was drawn.
        Assert.Contains(raster.Bgra, b => b < 128);
    }

    [Fact]
    public async Task WorkerAnalyzeFindsContactDetailsInThePageText()
    {
        using var files = new TestFiles();
        var pdf = files.Pdf("a.pdf", "Write to alice@example.com or call 0912-345-678");
        // Qwen is off and downloads are disabled, so both masks are found without the language
        // model.
        var settings = new Settings(UseQwen: false, ModelDirectory: RuntimeTests.ModelDirectory, AutoDownload: false, OcrMode: "auto");
        var result = await Worker(files).Request<AnalysisResult>(new("analyze", pdf, 0, settings));
        Assert.Equal([("email", "alice@example.com"), ("phone", "0912-345-678")], result.Masks.Select(m => (m.Kind, m.Text)).Order());
        var phone = result.Masks.Single(m => m.Kind == "phone").Bounds;
        // Bounds are page fractions. The text baseline at 720 of 842 points from the bottom sits
        // about 122 / 842 ≈ 0.145 from the top.
        Assert.True(phone.Valid && phone.Y is > 0.1 and < 0.2, $"{phone}");
    }

    [Fact]
    public async Task UnknownOperationComesBackAsAWorkerError()
    {
        using var files = new TestFiles();
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => Worker(files).Request<DocumentInfo>(new("no-such-operation", files.Pdf("a.pdf", "One"))));
        // The worker's error text arrives unchanged as the exception message.
        Assert.Equal("不支援的工作程序操作。", error.Message);
    }
}
