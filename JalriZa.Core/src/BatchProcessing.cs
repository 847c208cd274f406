/*
 * Runs a durable per-project batch queue whose state lives in a BatchQueueStore under the store
 * root's BatchQueues folder. Most entry points first resolve the project from a fresh Projects
 * snapshot, so an unknown id throws before the queue is touched. Inclusion is computed from the
 * project's working selection on each call and applied to queue snapshots. Run hands Execute to
 * BatchQueueRunner as the per-item callback. Execute opens a Workflow, analyzes the pending pages,
 * and may export or convert, while a monitor polls the queue every 250 ms and cancels the work on
 * a pause or cancel request.
 */
using System.Text.Json;
namespace JalriZa.Core;
/// <summary>A durable local queue with idempotent per-source processing.</summary>
public sealed class BatchProcessing
{
    LocalStore store; WorkerClient worker; readonly BatchQueueStore queue;
    public BatchProcessing(LocalStore store, WorkerClient worker)
    { this.store = store; this.worker = worker; queue = new(Path.Combine(store.Root, "BatchQueues")); }
    /// <summary>
    /// Matches on the string form of the id, and each call reads a new snapshot. SingleOrDefault
    /// throws if two projects share the id.
    /// </summary>
    CaseProject Project(Guid id) => new Projects(store).Snapshot().SingleOrDefault(p => p.Id == id.ToString()) ?? throw new InvalidDataException("找不到案件；請先建立案件並加入文件。");
    HashSet<string> Selection(Guid id) => Project(id).SelectedWorkingDocuments().ToHashSet();
    public BatchSnapshot Status(Guid id) => queue.Snapshot(id).ApplyingSelection(Selection(id));
    /// <summary>
    /// The project's working selection holds fingerprints, not queue item ids, so the given ids are
    /// mapped to their fingerprints before the selection is changed.
    /// </summary>
    public void SetIncluded(Guid id, HashSet<Guid> items, bool included)
    {
        var project = Project(id); var before = queue.Snapshot(id);
        // The whole request is rejected if it is empty or names any id that is not in the queue,
        // so a partial change is never written.
        if (items.Count == 0 || !items.IsSubsetOf(before.Items.Select(i => i.Id)))
            throw new InvalidOperationException("請重新選取工作清單中的文件。");
        var hashes = before.Items.Where(i => items.Contains(i.Id)).Select(i => i.Fingerprint);
        var selection = new HashSet<string>(project.SelectedWorkingFingerprints);
        if (included) selection.UnionWith(hashes); else selection.ExceptWith(hashes);
        // Passes the revision of the project as it was read at the start of this method.
        new Projects(store).SetWorkingSelection(project.Id, selection, Projects.WorkingSelectionRevision(project));
    }
    public BatchSnapshot Enqueue(Guid id, IEnumerable<string>? selected = null) => EnqueueWithAdditions(id, selected).Item1;
    (BatchSnapshot, Guid[]) EnqueueWithAdditions(Guid id, IEnumerable<string>? selected)
    {
        // A null selected falls back to the project's selected working documents. Distinct stops
        // the same fingerprint from being queued twice in one call.
        var project = Project(id); var hashes = (selected ?? project.SelectedWorkingDocuments()).Distinct().ToArray();
        if (hashes.Any(h => !project.Documents.Contains(h))) throw new InvalidDataException("文件不屬於這個案件，未加入批次。");
        // Settings are loaded and validated once, and every BatchSource built below captures that
        // same settings object.
        var settings = store.LoadSettings(); settings.Validate();
        // The path comes from the project's SourcePaths first, then from the stored record's
        // Source. ToArray materializes every source before the queue is written, so one unresolved
        // fingerprint aborts the whole enqueue.
        var sources = hashes.Select(hash => new BatchSource(hash, project.SourcePaths.GetValueOrDefault(hash) ?? store.Load(hash)?.Source
            ?? throw new InvalidDataException("找不到案件文件路徑，請先更新資料夾。"), settings)).ToArray();
        // Returns the queue snapshot with the current selection applied, together with the ids of
        // the items this call added.
        var result = queue.EnqueueWithAdditions(id, sources); return (result.Item1.ApplyingSelection(Selection(id)), result.Item2);
    }
    public string? LatestReportPath(Guid id)
    {
        // Returns null when no report exists or when the path is a reparse point such as a
        // symlink.
        var file = new FileInfo(BatchReport.LatestPath(queue.Directory, id)); return file.Exists && !file.Attributes.HasFlag(FileAttributes.ReparsePoint) ? file.FullName : null;
    }
    /// <summary>Returns the exact document selected for viewing: the original, or a current durable Office
    /// working copy. The caller must stop the queue before opening it in the normal review surface.</summary>
    public async Task<BatchSource> ReviewTarget(Guid id, Guid itemId, CancellationToken token = default)
    {
        var item = Status(id).Items.SingleOrDefault(i => i.Id == itemId);
        if (item is null || item.State == "running") throw new InvalidOperationException("文件不在清單中或正在處理；請先暫停後再開啟。");
        // Recomputes the source fingerprint from disk and checks the current owner, so edited or
        // reassigned content is refused.
        if (await LocalStore.Fingerprint(item.Source, token) != item.Fingerprint || new Projects(store).Owner(item.Fingerprint) != id.ToString())
            throw new InvalidDataException("來源內容或案件歸屬已變更，未開啟舊工作。");
        // For image Office conversions, the review target is the worker's existing working copy.
        // It is accepted only if its source fingerprint matches the item, it belongs to this
        // project, and its on-disk content matches its recorded fingerprint.
        if (item.Conversion == "office-pdf-ocr") {
            if (store.Workspace != null) throw new InvalidOperationException("保管庫內暫不支援外部 Office 工作副本。");
            var lookup = await worker.Request<OfficeReviewImportLookup>(new("office-import-existing", item.Source), token)
                ?? throw new InvalidDataException("無法確認既有 Office 工作副本。");
            var copy = lookup.Copy ?? throw new InvalidOperationException("尚無 Office 工作副本；請先開始轉換，或找回搬移的工作副本。");
            var unsafeCopy = copy.SourceFingerprint != item.Fingerprint || new Projects(store).Owner(copy.Fingerprint) != id.ToString() || await LocalStore.Fingerprint(copy.Output, token) != copy.Fingerprint;
            if (unsafeCopy) throw new InvalidDataException("Office 工作副本的來源或案件不符。");
            return new(copy.Fingerprint, copy.Output);
        }
        return new(item.Fingerprint, item.Source);
    }
    public void Move(Guid id, HashSet<Guid> items, BatchMove direction)
    {
        Project(id); queue.Move(id, items, direction);
    }
    public async Task<Guid[]> AddFiles(Guid id, IEnumerable<string> sources, CancellationToken token = default)
    {
        // Returns only the queue ids added for the fingerprints that Projects.AddFiles reports as
        // added.
        Project(id); var added = await new Projects(store).AddFiles(id.ToString(), sources, token);
        return EnqueueWithAdditions(id, added).Item2;
    }
    /// <summary>
    /// Status resolves the project and applies the selection, so if any requested item is excluded
    /// the whole request is rejected.
    /// </summary>
    public void ScheduleConversion(Guid project, HashSet<Guid> items, string format)
    { var snapshot = Status(project); if (snapshot.Items.Any(i => items.Contains(i.Id) && i.IsExcluded)) throw new InvalidOperationException("請先納入處理與分享範圍，再指定轉檔。"); queue.ScheduleConversion(project, items, format); }
    public void CancelConversion(Guid project, HashSet<Guid> items)
    { Project(project); queue.CancelConversion(project, items); }
    public void SetAutoExport(Guid id, bool enabled)
    {
        // Passes a selection factory, not a fixed set, so the selection is read when the queue
        // needs it.
        Project(id); queue.SetAutoExport(id, enabled, () => Selection(id));
    }
    public void Pause(Guid id) { Project(id); queue.Pause(id); }
    /// <summary>
    /// The lease is held until the method returns, so both applying the selection and Retry run
    /// under it.
    /// </summary>
    public void Retry(Guid id, HashSet<Guid> items)
    { using var lease = queue.Lease(id); queue.ApplySelection(id, Selection(id), lease); queue.Retry(id, items); }
    public Task<BatchSnapshot> Run(Guid id, Action<BatchItem, double, string>? progress = null, CancellationToken token = default)
    {
        var project = Project(id); return BatchQueueRunner.Run(queue, id, (item, report, cancel) => Execute(
            id, item, report, progress, cancel), token, project.Name, () => Selection(id));
    }
    async Task<BatchOutcome> Execute(Guid id, BatchItem item, Action<double, string> report,
        Action<BatchItem, double, string>? progress, CancellationToken token)
    {
        string? hash = null;
        // Sends each progress value both to the runner's report and to the optional caller
        // callback, tagged with the item.
        void OnProgress(double fraction, string message) { report(fraction, message); progress?.Invoke(item, fraction, message); }
        // Maps worker progress into the 0 to 0.15 band. For example, 3 of 6 gives 0.075. Max
        // guards a zero total, and Clamp caps overshoot.
        void OnWorker(WorkerProgress p) => OnProgress(0.15 * Math.Clamp((double)p.Completed / Math.Max(1, p.Total), 0, 1), p.Stage);
        // Maps save progress into the 0.95 to 0.99 band. For example, 1 of 2 gives 0.97.
        void OnSave(WorkerProgress p) => OnProgress(0.95 + 0.04 * Math.Clamp((double)p.Completed / Math.Max(1, p.Total), 0, 1), p.Stage);
        // Plain items link stop to the caller's token. Conversion items get an independent source,
        // so outer cancellation reaches them only as a queue pause requested by the monitor.
        using var stop = item.Conversion == null ? CancellationTokenSource.CreateLinkedTokenSource(token) : new CancellationTokenSource();
        var paused = false; Exception? monitorError = null;
        // Started before the try so the finally block can always cancel and await it. The
        // monitor's paused and monitorError flags decide how a cancellation is rethrown.
        var monitor = MonitorAsync();
        try
        {
            var project = Project(id);
            // Ownership is checked again at run time because the item may have been queued before
            // the document moved to another project.
            if (!project.Documents.Contains(item.Fingerprint) || new Projects(store).Owner(item.Fingerprint) != project.Id)
                throw new InvalidDataException("案件歸屬已變更，未處理文件。");
            var source = item.Source; var fingerprint = item.Fingerprint;
            var imageOffice = item.Conversion == "office-pdf-ocr";
            // Per-item settings take priority over current settings. A conversion format then
            // derives its own analysis settings from them.
            var requestedSettings = item.Settings ?? store.LoadSettings();
            if (item.Conversion != null)
                requestedSettings = BatchConversionFormat.Parse(item.Conversion).AnalysisSettings(requestedSettings);
            if (imageOffice)
            {
                if (store.Workspace != null) throw new InvalidOperationException("保管庫內暫不支援圖片 Office 批次轉入；請使用原有文件流程。");
                if (await LocalStore.Fingerprint(source, stop.Token) != item.Fingerprint) throw new InvalidDataException("來源內容已改變。");
                OnProgress(0, "正在準備完整 Office 頁面…");
                var imported = await worker.Request<OfficeReviewImportResult>(new("office-import-pdf", source),
                    stop.Token, p => OnWorker(p), TimeSpan.FromMinutes(10))
                    ?? throw new InvalidDataException("Office 工作副本回應毀損。");
                if (imported.SourceFingerprint != item.Fingerprint || new Projects(store).Owner(imported.Fingerprint) != project.Id)
                    throw new InvalidDataException("Office 工作副本的來源或案件不符。");
                // From here on, the workflow runs on the imported working copy and its fingerprint
                // instead of the original.
                source = imported.Output; fingerprint = imported.Fingerprint;
            }
            using var work = store.BeginWork(fingerprint); var flow = new Workflow(work.Store, worker);
            OnProgress(imageOffice ? 0.15 : 0, "讀取既有辨識與人工決定");
            var job = await flow.Open(source, stop.Token, requestedSettings);
            if (job.Fingerprint != fingerprint || job.ProjectId != project.Id) throw new InvalidDataException("文件識別或案件不符。");
            // An image working copy whose stored settings skip OCR, or that read only the text
            // layer, would not recognize the page images, so it is refused.
            if (imageOffice && job.AnalysisSettings is { } storedSettings
                && (!storedSettings.UseOcr || storedSettings.OcrMode == "text"))
                throw new InvalidOperationException("工作副本保存了僅讀文字層設定；請開啟該 PDF 並使用圖片辨識重新處理，再接續批次。既有人工決定未變更。");
            var pages = AnalysisSelection.Pages(job, AnalysisScope.Resume, 0, 1, 1);
            if (item.Conversion != null)
            {
                // Conversions analyze only pages that survive into the output and are not
                // reviewed. Image Office items also redo pages that need a retry.
                var retained = OutputPageSelection.Resolve(job, work.Store).Select(page => page.SourcePage).ToHashSet();
                pages = pages.Where(number => retained.Contains(number) && !job.Pages[number].Reviewed
                    && (imageOffice ? AnalysisSelection.NeedsRetry(job.Pages[number]) || !job.Pages[number].Analyzed : !job.Pages[number].Analyzed)).ToArray();
            }
            if (pages.Length > 0)
            {
                // Models are prepared only when pages remain. Percent uses integer division, so 3
                // of 8 shows 37%.
                job.AnalysisSettings = await new Models(work.Store).Prepare((task, done, total) => OnProgress(
                    imageOffice ? 0.15 : 0, total is > 0 ? $"準備模型 {done * 100 / total}%" : "準備本機模型"), stop.Token, job.AnalysisSettings);
                // Image Office analysis fills 0.15 to 0.95, and other items fill 0 to 1. For
                // example, 2 of 4 done on an image item gives 0.15 + 0.8 × 0.5 = 0.55.
                await flow.Analyze(job, pages, (done, total) => OnProgress((imageOffice ? 0.15 : 0) + (imageOffice ? 0.80 : 1) * done / Math.Max(1, total),
                    $"辨識進度 {done}／{total}"), stop.Token, false, page => OnProgress((imageOffice ? 0.15 : 0)
                    + (imageOffice ? 0.80 : 1) * Array.IndexOf(pages, page) / Math.Max(1, pages.Length),
                    $"正在辨識 {Array.IndexOf(pages, page) + 1}／{pages.Length}"));
            }
            // Catches a pause that arrives after Analyze returns, before any export starts.
            stop.Token.ThrowIfCancellationRequested();
            // Removed pages do not count toward the retry flag.
            var retry = job.Pages.Any(p => !p.Removed && AnalysisSelection.NeedsRetry(p));
            OnProgress(imageOffice ? 0.95 : 1, retry ? "部分內容未完成，可開啟檢查或重試" : "辨識完成，可開啟檢查或直接另存");
            if (item.AutoExport == true || item.Conversion != null)
            {
                // publishedPath is set once a file has been written. The catch below uses it to
                // tell a failed export from a file that was written but not recorded.
                OnProgress(0.95, "正在另存去識別化副本…"); string? publishedPath = null;
                try {
                job.ValidateExport(false, work.Store); ExportArchiveCompletion? archive;
                if (item.Conversion != null)
                {
                    var format = BatchConversionFormat.Parse(item.Conversion);
                    // The ticket identifies this attempt of this item, and Attempt is expected to
                    // be set for conversion items.
                    var ticket = new BatchPublication(id, item.Id, item.Attempt!.Value);
                    string path;
                    if (imageOffice)
                    {
                        if (await LocalStore.Fingerprint(item.Source, stop.Token) != item.Fingerprint || new Projects(store).Owner(item.Fingerprint) != project.Id)
                            throw new InvalidDataException("Office 原件或案件已變更，未另存副本。");
                        // Marks the item as publishing before the export. The monitor then ignores
                        // pause requests, and the export and its recording run with
                        // CancellationToken.None, so they cannot be interrupted part way through.
                        queue.BeginPublishing(ticket, item.Fingerprint, format.Key);
                        var exported = await worker.Request<BatchExportReply>(new("export", job.Source, Job: job), CancellationToken.None)
                            ?? throw new InvalidDataException("圖片工作副本匯出失敗。"); path = exported.Path; publishedPath = path;
                        archive = await flow.RecordExport(job, path, CancellationToken.None, work.Lease, exported.Proof, copyKind: ExportCopyKind.Standard);
                    }
                    else if (format.Transcript is { } transcriptType)
                    {
                        // The publishing mark is passed as a callback, so the transcript workflow
                        // decides when publishing begins.
                        var transcript = await new PdfTranscriptWorkflow(work.Store, worker).Run(job, stop.Token, p => OnSave(p), transcriptType, () => queue.BeginPublishing(ticket, item.Fingerprint, format.Key));
                        path = transcript.Output; archive = transcript.Archive;
                    }
                    else
                    {
                        var exported = await worker.Request<BatchExportReply>(new("office-to-pdf", job.Source, Job: job, BatchPublication: ticket), stop.Token)
                            ?? throw new InvalidDataException("Office 副本匯出失敗。"); path = exported.Path; publishedPath = path;
                        archive = await flow.RecordExport(job, path, CancellationToken.None, work.Lease, exported.Proof, copyKind: ExportCopyKind.OfficePdf);
                    }
                    return new(retry, $"已另存{format.Title}，人工檢查狀態保留。" + archive.Warning, path);
                }
                string? output = null; string? warning = null;
                // The previous output is reused only if its hash is recorded, its proof matches,
                // the file exists, it is not a reparse point, and its on-disk content still
                // matches that hash.
                var previous = job.LastOutput;
                if (previous != null && (hash = job.LastOutputHash) != null
                    && ExportProof.Matches(job, job.ExportSignature, work.Store)
                    && File.Exists(previous) && (File.GetAttributes(previous) & FileAttributes.ReparsePoint) == 0
                    && await LocalStore.Fingerprint(previous, stop.Token) == hash) output = previous;
                if (output == null)
                {
                    // If nothing can be reused, a fresh export is made and recorded.
                    var exported = await worker.Request<BatchExportReply>(new("export", job.Source, Job: job), stop.Token)
                        ?? throw new InvalidDataException("匯出失敗，未報告輸出檔。");
                    archive = await flow.RecordExport(job, exported.Path, CancellationToken.None, work.Lease, exported.Proof);
                    output = exported.Path; warning = archive.Warning;
                }
                // Any failure other than cancellation becomes a retryable outcome, with the
                // message cut to 1000 characters.
                return new(retry, "已另存副本；待檢查提醒保留，未自動確認" + (warning == null ? "" : "；" + warning), output);
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex) { return new(true, publishedPath == null ? "辨識進度已保存；另存未完成，請重試或開啟文件處理" : "已寫入副本，但登記失敗，請先核對輸出位置", publishedPath, ex.Message[..Math.Min(1000, ex.Message.Length)]); }
            }
            // The item was neither auto-exported nor converted, so only the analysis progress is
            // reported.
            return new(retry, retry ? "部分內容需重試，已保留完成進度" : "辨識完成，尚未自動確認或匯出");
        }
        catch (OperationCanceledException) when (paused) { throw new BatchPause(); }
        catch (OperationCanceledException) when (monitorError != null)
        { throw new IOException("無法確認批次狀態，已停止處理。", monitorError); }
        finally { stop.Cancel(); await monitor; }

        // Delay throws once stop is cancelled, which ends the loop quietly through the filtered
        // catch. Any other error is stored in monitorError and stops the work, and Execute then
        // rethrows it as an IOException.
        async Task MonitorAsync()
        {
            try {
                while (true)
                {
                    await Task.Delay(250, stop.Token);
                    // For conversion items, outer cancellation is turned into a queue pause,
                    // because their stop token is not linked to it.
                    if (item.Conversion != null && token.IsCancellationRequested) queue.Pause(id);
                    var stored = queue.Snapshot(id);
                    // Single throws if the item has left the queue, and that error stops
                    // processing through monitorError.
                    var phase = item.Conversion == null ? null : stored.Items.Single(i => i.Id == item.Id).ConversionPhase;
                    if (phase is "publishing") continue;
                    // A cancel request cancels stop without setting paused, so the cancellation
                    // propagates as is rather than as BatchPause.
                    if (phase is "cancelling") { stop.Cancel(); return; }
                    if (stored.PauseRequested) break;
                }
                paused = true; stop.Cancel();
            }
            catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
            catch (Exception ex) { monitorError = ex; stop.Cancel(); }
        }
    }

    /// <summary>
    /// Path is the written output. Proof, when present, is passed on to RecordExport.
    /// </summary>
    private sealed record BatchExportReply(string Path, string? Proof = null);
}
