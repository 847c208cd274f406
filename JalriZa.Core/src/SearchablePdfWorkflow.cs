/*
 * Builds a new searchable PDF from a source PDF through an external worker, either with the saved
 * redaction decisions applied ("redacted") or from the unaltered content ("original"). Run checks
 * the mode, extension and OCR settings, fingerprints the source and opens a work scope for that
 * fingerprint, then in redacted mode loads and checks the saved job and captures its export proof.
 * After the licensing checks and OCR model preparation, it picks a destination that does not yet
 * exist and has the worker write into a private staging folder. The reply and the source
 * fingerprint are checked again before the file is moved out and an export record is written.
 */
using System.Diagnostics;

namespace JalriZa.Core;

public sealed class SearchablePdfWorkflow {
    private readonly LocalStore store;
    private readonly WorkerClient worker;
    public SearchablePdfWorkflow(LocalStore store, WorkerClient worker) { this.store = store; this.worker = worker; }

    public async Task<SearchablePdfCompletion> Run(string source, string mode, string? destination = null, int? pageTimeout = null,
            Action<WorkerProgress>? progress = null, CancellationToken token = default) {
        var sw = Stopwatch.StartNew();
        if (mode is not ("redacted" or "original")) throw new ArgumentException("請明確選擇 redacted（套用遮蔽）或 original（保留原文）。");
        source = Path.GetFullPath(source);
        if (!Path.GetExtension(source).Equals(".pdf", StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("請選擇 PDF 文件。");
        // The override applies only to this run. Validate runs after it, so an invalid timeout
        // passed in is still rejected.
        var settings = store.LoadSettings(); if (pageTimeout is not null) settings = settings with { PageTimeoutSeconds = pageTimeout.Value };
        settings.Validate();
        // The output needs a recognized text layer, so OCR must be enabled and not in "text" mode.
        if (!settings.UseOcr || settings.OcrMode == "text")
            throw new InvalidOperationException("可搜尋 PDF 需要 OCR；請先在共用設定啟用文字辨識。");
        progress?.Invoke(new("讀取文件與已保存的決定", 0, 0, 0));
        var hash = await LocalStore.Fingerprint(source, token);
        // The scope stays open until Run returns, and its Lease is passed to RecordExport.
        using var scope = store.BeginWork(hash);
        var info = await worker.Request<DocumentInfo>(new WorkerRequest("info", source), token);
        new Licensing(store).Require(info);
        Job? job = null;
        if (mode == "redacted") {
            job = store.Load(hash) ?? throw new InvalidOperationException("尚無這份 PDF 的處理紀錄。請先辨識或補框；若只要建立原文搜尋副本，請明確選擇保留原文。");
            // A page-count mismatch means the saved job does not describe this PDF.
            if (job.Pages.Count != info.Pages) throw new InvalidDataException("工作頁數與 PDF 不符。");
            job.Source = source; if (!job.Sources.Contains(source)) job.Sources.Add(source);
            // A job with no ProjectId takes the current owner. Otherwise the owner must still be
            // the one the job recorded.
            var save = new Projects(store).Owner(hash); if (job.ProjectId is not null && save != job.ProjectId) throw new InvalidDataException("案件對應已變動，請重新開啟文件。");
            job.ProjectId = save;
            job.ValidateExport(false, store); // 部分遮蔽僅為 stale 警示，仍可輸出可搜尋副本。
        }
        var proof = job is null ? null : ExportProof.Capture(job, store);
        var outputPages = job?.Pages.Where(p => !p.Removed).ToArray();
        var selectedPages = job is null ? null : OutputPageSelection.Resolve(job, store);
        var outputPageCount = selectedPages?.Length ?? info.Pages;
        // These are the page ids the worker may report as having no text. In original mode they
        // are 1..info.Pages. In redacted mode they are the selected non-blank pages, with
        // SourcePage 0 becoming 1 and negative ids such as -2 kept as they are.
        var emptyPageIds = selectedPages is null
            ? Enumerable.Range(1, info.Pages).ToHashSet()
            : selectedPages.Where(p => p.Blank is null)
                .Select(p => p.SourcePage < 0 ? p.SourcePage : p.SourcePage + 1)
                .ToHashSet();
        new Licensing(store).Require(new(outputPageCount, 0, 0, "pdf", 0, 0));
        // These counts are only reported in the completion. They do not stop the export.
        var pendingIssues = (outputPages?.Count(p => !p.Reviewed) ?? 0) +
            (selectedPages?.Count(p => p.Copied is { Reviewed: false }) ?? 0);
        var pendingReviewIssues = (outputPages?.Sum(p => Review.Issues(p).Count(i => i.Resolution == "pending")) ?? 0) +
            (selectedPages?.Sum(p => p.Copied?.Issues.Count(i => i.Resolution == "pending") ?? 0) ?? 0);
        // Qwen is turned off for model preparation, and the returned settings replace the working
        // copy that is sent to the worker.
        var recognized = await new Models(store).Prepare((phase, done, total) =>
            progress?.Invoke(new("準備文字辨識模型", done, total ?? 0, 0)), token, settings with { UseQwen = false }, false);
        settings = recognized;
        if (destination is null) {
            var directory = settings.OutputDirectory ?? Path.GetDirectoryName(source)!;
            Directory.CreateDirectory(directory);
            var stem = Path.GetFileNameWithoutExtension(source) + (mode == "original" ? "_原文_可搜尋" : "_去識別化_可搜尋");
            // Tries stem.pdf, then stem_2.pdf, stem_3.pdf and so on, taking the first name that is
            // neither a file nor a directory.
            for (var n = 1; ; n++) {
                var candidate = Path.Combine(directory, stem + (n == 1 ? "" : "_" + n) + ".pdf");
                if (!File.Exists(candidate) && !Directory.Exists(candidate)) { destination = candidate; break; }
            }
        }
        destination = Path.GetFullPath(destination);
        // A destination passed in explicitly must also be new, and it may not equal the source
        // path, compared without regard to case.
        if (destination.Equals(source, StringComparison.OrdinalIgnoreCase) || File.Exists(destination) || Directory.Exists(destination))
            throw new IOException("請選擇新檔名，不覆寫原檔或既有文件。");
        // Staging sits in the destination's directory, so the final File.Move stays within one
        // directory. On non-Windows systems the folder is made owner-only.
        var staging = Path.Combine(Path.GetDirectoryName(destination)!, ".jalriza-searchable-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(staging);
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(staging, UnixFileMode.UserExecute | UnixFileMode.UserWrite | UnixFileMode.UserRead);
        // The finally block deletes the staging folder recursively on every exit, including
        // failures.
        try {
            var result = Path.Combine(staging, "result.pdf");
            // For example, 10 pages with PageTimeoutSeconds 60 gives 10 × 90 + 120 = 1020 s
            // overall. The second limit is max(120, 90) = 120 s.
            var fullPageTimeout = TimeSpan.FromSeconds(outputPageCount * (double)(settings.PageTimeoutSeconds + 30) + 120d);
            var worker = await this.worker.Request<SearchablePdfResult>(new(
                "searchable-pdf", source, Settings: settings, Output: result, Job: job, MaxEdge: 1600), token, progress,
                fullPageTimeout, TimeSpan.FromSeconds(Math.Max(120, settings.PageTimeoutSeconds + 30)));
            // The output path and page count must match, and redacted runs must return the
            // captured proof. Pages without text must be distinct and all in emptyPageIds.
            if (worker.Output != result || worker.PageCount != outputPageCount || !File.Exists(result) ||
                worker.OmittedRegions < 0 || (job is not null && worker.Proof != proof) ||
                worker.PagesWithoutText.Distinct().Count() != worker.PagesWithoutText.Length ||
                worker.PagesWithoutText.Any(p => !emptyPageIds.Contains(p)))
                throw new InvalidDataException("可搜尋 PDF 回覆不符，未儲存結果。");
            // The source is fingerprinted again so a file changed during the worker run is not
            // exported.
            if (await LocalStore.Fingerprint(source, token) != hash) throw new IOException("原檔已變更，未儲存結果。");
            token.ThrowIfCancellationRequested();
            File.Move(result, destination);
            ExportArchiveCompletion record;
            // Original mode writes an archive record, with ArchiveExports defaulting to true.
            // Redacted mode records through RecordExport using the worker's proof. If either
            // fails, the moved PDF is deleted and the error is rethrown.
            try { record = await (job is null ? new ExportArchiver(store.Root).Finish(settings.ArchiveExports ?? true, async () => {
                    var project = new Projects(store).Snapshot().SingleOrDefault(p => p.Id == new Projects(store).Owner(hash));
                    return new ExportArchiveRecord(1, Guid.NewGuid().ToString("D"), DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'"),
                        source, hash, project?.Id.ToLowerInvariant(), project?.Name, destination, await LocalStore.Fingerprint(destination), new FileInfo(destination).Length,
                        "original", "notApplicable", null, null, null, null);
                }) :
                new Workflow(store, this.worker).RecordExport(job, destination, token, scope.Lease, worker.Proof, "searchable", ExportCopyKind.Standard)); } catch { File.Delete(destination); throw; }
            return new(destination, outputPageCount, worker.PagesWithoutText, worker.OmittedRegions,
                mode, mode == "redacted", pendingIssues, pendingReviewIssues, sw.Elapsed.TotalSeconds,
                false, record);
        } finally { Directory.Delete(staging, true); }
    }
}
