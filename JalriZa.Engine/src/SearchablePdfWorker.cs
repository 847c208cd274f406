/*
 * Runs OCR for searchable-PDF output. Each page raster passed in by SearchablePdf.Convert is saved
 * as a temporary PNG and sent to a worker process, and the recognized lines go back into the
 * conversion. Run first checks the settings and required paths, and it reports progress through a
 * numbered progress file. Recognize handles a request of that shape by running PaddleOcr on the
 * saved image.
 */
using JalriZa.Core;

namespace JalriZa.Engine;

public static class SearchablePdfWorker
{
    public static async Task<SearchablePdfResult> Run(WorkerRequest request, WorkerClient worker, CancellationToken token)
    {
        var settings = request.Settings ?? throw new InvalidDataException("缺少 OCR 設定。");
        settings.Validate();
        // OCR must be enabled, not in text mode, and have a model directory before any work
        // starts.
        if (!settings.UseOcr || settings.OcrMode == "text" || string.IsNullOrWhiteSpace(settings.ModelDirectory))
            throw new InvalidDataException("請先準備本機 OCR。");
        string scratch = Environment.GetEnvironmentVariable("JALRIZA_JOB_TEMP") ?? throw new InvalidOperationException("缺少工作暫存目錄。");
        // Counts progress writes in order, starting at 1, so each snapshot carries a higher number
        // than the last.
        long sequence = 0;
        void Progress(string stage, int done, int total)
        {
            if (request.ProgressFile != null)
                LocalStore.Write(request.ProgressFile, new WorkerProgress(stage, done, total, Interlocked.Increment(ref sequence)));
        }
        async Task<List<TextLine>> Recognize(Raster image, int page) => await RecognizePage(image, page, settings, scratch, worker, token);
        Progress("", 0, 0);
        // A fingerprint already in the job snapshot is reused; otherwise the source file is
        // fingerprinted.
        string fingerprint = request.Job?.Fingerprint ?? await LocalStore.Fingerprint(request.Source, token);
        return await SearchablePdf.Convert(request.Source, fingerprint, request.Job, Recognize,
            request.Output ?? throw new InvalidDataException("缺少輸出路徑。"), (done, total) => Progress("", done, total),
            (done, total) => Progress("", done, total), token);
    }

    public static async Task<List<TextLine>> RecognizePage(Raster image, int page, Settings settings, string scratch,
        WorkerClient worker, CancellationToken token, bool wordTranscript = false)
    {
        // A random name keeps pages recognized at the same time from sharing one scratch file.
        string png = Path.Combine(scratch, "page-" + Guid.NewGuid().ToString("N") + ".png");
        try
        {
            await File.WriteAllBytesAsync(png, Imaging.Encode(image, ".png"), token);
            return await worker.Request<List<TextLine>>(new WorkerRequest(
                wordTranscript ? "ocr-word-page" : "ocr-image", png, page, settings), token,
                timeout: TimeSpan.FromSeconds(settings.PageTimeoutSeconds));
        }
        finally
        {
            // The PNG is removed after success, failure, timeout or cancellation alike.
            if (File.Exists(png)) File.Delete(png);
        }
    }

    public static List<TextLine> Recognize(WorkerRequest request)
    {
        var settings = request.Settings ?? throw new InvalidDataException("缺少 OCR 設定。");
        settings.Validate();
        using var engine = new PaddleOcr(settings);
        var rows = engine.Recognize(Imaging.Read(request.Source, 2400), request.Page);
        // Word-page requests keep the engine's row order; all others are rearranged into reading
        // order.
        return request.Operation == "ocr-word-page" ? rows : OcrReadingOrder.Arrange(rows);
    }
}
