/*
 * Runs a searchable extract or split of selected workspace pages. It checks the request and then
 * gives PDFWorkspaceExport callbacks for model preparation, per-page OCR through
 * SearchablePdfWorker.RecognizePage, and progress. Prepare replaces the captured settings, so
 * pages recognized after it finishes use the prepared models.
 */
using JalriZa.Core;

namespace JalriZa.Engine;

public static class SearchableWorkspaceWorker
{
    public static async Task<PDFWorkspaceExportResult> Run(WorkerRequest request, WorkerClient worker, CancellationToken token)
    {
        // Only these two operations are accepted; split output is chosen when the operation is
        // workspace-searchable-split.
        if (request.Operation != "workspace-searchable-extract" && request.Operation != "workspace-searchable-split")
            throw new InvalidDataException("可搜尋拆分操作無效。");
        var settings = request.Settings ?? throw new InvalidDataException("缺少 OCR 設定。");
        settings.Validate();
        if (!settings.UseOcr || settings.OcrMode == "text")
            throw new InvalidOperationException("可搜尋 PDF 需要 OCR；請先在共用設定啟用文字辨識。");
        var arrangement = request.Arrangement ?? throw new InvalidDataException("缺少頁面安排。");
        var job = request.Job ?? throw new InvalidDataException("缺少工作快照。");
        string scratch = Environment.GetEnvironmentVariable("JALRIZA_JOB_TEMP") ?? throw new InvalidOperationException("缺少工作暫存目錄。");
        long sequence = 0;
        void Progress(string stage, long done, long total)
        {
            if (request.ProgressFile != null)
                LocalStore.Write(request.ProgressFile, new WorkerProgress(stage, done, total, Interlocked.Increment(ref sequence)));
        }
        // Models are prepared with UseQwen turned off, and a missing total is reported as 0.
        async Task Prepare() => settings = await new Models(new LocalStore()).Prepare((_, done, total) => Progress("準備文字辨識模型", done, total ?? 0), token, settings with { UseQwen = false });
        async Task<List<TextLine>> Recognize(Raster image, int page) => await SearchablePdfWorker.RecognizePage(image, page, settings, scratch, worker, token);
        Progress("", 0, 0);
        // Pages default to an empty list. The stage label switches to verification once done
        // equals total, for example at 5 of 5.
        return await PDFWorkspaceExport.Run(request.Source, new PDFWorkspaceSelection(arrangement.Fingerprint, request.ArrangementRevision ?? throw new InvalidDataException("缺少修訂。"), request.Pages ?? Array.Empty<int>()), request.Operation == "workspace-searchable-split", request.Output ?? throw new InvalidDataException("缺少輸出資料夾。"), token, null, Recognize, (done, total) => Progress(done == total ? "驗證搜尋文字與輸出文件" : "建立搜尋文字", done, total), Prepare, job, arrangement);
    }
}
