/*
 * Exports a chosen set of PDF pages, and optionally the pages left over, into a new output folder.
 * Worker checks a queued request against the current file fingerprint and hands off to Run. Run
 * captures the source fingerprint, the stored job, the page arrangement and the copied-page
 * target, and re-checks all of them before and after each part is written. Parts are written into
 * a private staging folder, and a receipt is saved before that folder is moved into place and then
 * marked published. Archive entries follow publication; any earlier failure removes the staging
 * folder, any promoted output and the receipt.
 */
using JalriZa.Core;

namespace JalriZa.Engine;
public static class PDFWorkspaceExport {
    public static async Task<PDFWorkspaceExportResult> Worker(WorkerRequest request, CancellationToken token) {
        var fingerprint = await LocalStore.Fingerprint(request.Source, token);
        // A missing arrangement is rejected the same way as one computed against different file
        // bytes.
        if (request.Arrangement is null || request.Arrangement.Fingerprint != fingerprint) throw new InvalidDataException("文件已變更，請重新載入。");
        // Only the "workspace-split" operation also writes the remainder part. A missing page list
        // becomes an empty selection instead of an error.
        return await Run(request.Source, new(fingerprint, request.ArrangementRevision ?? throw new InvalidDataException("缺少修訂。"), request.Pages ?? []), request.Operation == "workspace-split", request.Output ?? throw new InvalidDataException("缺少輸出資料夾。"), token);
    }
    public static async Task<PDFWorkspaceExportResult> Run(string source, PDFWorkspaceSelection selection, bool includeRemainder, string destination, CancellationToken token = default, Func<int, int, Task>? progress = null, Func<Raster, int, Task<List<TextLine>>>? recognize = null, Action<int, int>? pageProgress = null, Func<Task>? prepare = null, Job? expectedJob = null, PdfPageArrangement? expectedPlan = null) {
        source = Path.GetFullPath(source); destination = Path.GetFullPath(destination);
        // The destination must not exist yet as a file or a folder, because the final
        // Directory.Move needs a target path that is not already taken.
        if (!Path.GetExtension(source).Equals(".pdf", StringComparison.OrdinalIgnoreCase) || File.Exists(destination) || Directory.Exists(destination)) throw new IOException("請指定尚未存在的輸出資料夾。");
        var hash = await LocalStore.Fingerprint(source, token);
        if (hash != selection.Fingerprint) throw new InvalidDataException("來源與選取頁面不符。");
        var store = new LocalStore(); using var work = store.BeginWork(hash);
        var serialized = Json.Encode(work.Store.Load(hash) ?? throw new InvalidDataException("請先開啟並辨識 PDF，再擷取目前的遮蔽結果。"));
        // The job is compared as serialized JSON text, so any change to the stored decisions after
        // the caller read them aborts the export.
        if (expectedJob is not null && Json.Encode(expectedJob) != serialized) throw new InvalidDataException("人工決定或工作紀錄已變更，請重新選取後匯出。");
        // Decoding the serialized text gives a separate copy, so setting Source to the full path
        // does not alter the loaded job.
        var job = Json.Decode<Job>(serialized); job.Source = source;
        if (job.Pages.Count != Pdfium.Info(source).Pages) throw new InvalidDataException("來源頁數與工作紀錄不符。");
        var plans = new PageArrangementStore(work.Store);
        var state = plans.Load(hash, job.Pages.Count);
        if (expectedPlan is not null && Json.Encode(expectedPlan) != Json.Encode(state.Plan)) throw new InvalidDataException("頁面安排已變更，請重新選取後匯出。");
        var archiveEnabled = store.LoadSettings().ArchiveExports ?? true;
        // The numbers of the pages the job marks as Removed are passed to Partition together with
        // the arrangement state.
        var partition = selection.Partition(state, job.Pages.Where(p => p.Removed).Select(p => p.Number).ToHashSet());
        var proof = ExportProof.Capture(job, work.Store, state);
        var target = CopiedPageAssets.TargetContext(work.Store, hash).Item2;
        var copies = new CopiedPageAssets(state.Plan, work.Store);
        async Task SourceCurrent() {
            token.ThrowIfCancellationRequested();
            // The check re-fingerprints the file on disk and compares the stored job, the
            // arrangement state and the copy target with the values captured above. Any drift
            // stops delivery.
            if (await LocalStore.Fingerprint(source, token) != hash || Json.Encode(work.Store.Load(hash)) != serialized || Json.Encode(plans.Load(hash, job.Pages.Count)) != Json.Encode(state) || CopiedPageAssets.TargetContext(work.Store, hash).Item2 != target) throw new IOException("文件或人工決定已變更，未交付拆分結果。");
        }
        void CopiesCurrent() => copies.ValidateCurrent(token);
        async Task FinalCurrent() { await SourceCurrent(); CopiesCurrent(); }
        await FinalCurrent();
        // The prepare callback may take time, so the full check runs again afterwards.
        if (prepare is not null) { await prepare(); await FinalCurrent(); }
        // Staging sits beside the destination unless JALRIZA_JOB_TEMP is set, so the final
        // Directory.Move normally stays on one volume.
        var stage = Path.Combine(Environment.GetEnvironmentVariable("JALRIZA_JOB_TEMP") ?? Path.GetDirectoryName(destination)!, ".jalriza-split-" +Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(stage);
        // On Unix only the owner can read, write or enter the staging folder.
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(stage, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // Together these flags tell the finally block whether to roll back a moved folder and the
        // saved receipt.
        var promoted = false; var complete = false;
        WorkspaceExportRecord? receipt = null; var records = new WorkspaceExportStore(work.Store);
        try {
            var parts = new List<(string NameValue, PdfPageArrangementItem[] Pages)>{("選取頁面.pdf",partition.Selected)};
            if (includeRemainder && partition.Remaining.Length > 0) parts.Add(("其餘頁面.pdf",partition.Remaining));
            var outputs = new List<WorkspaceExportOutput >();
            string OutputPath(WorkspaceExportOutput o) => Path.Combine(destination, o.Name);
            var reports = new List<SearchablePdfResult> ();
            var selectedPages = parts.Sum(p => p.Pages.Length);
            var completedPages = 0;
            for (var index = 0; index < parts.Count; ++index) {
                await FinalCurrent();
                var part = parts[index];
                var selected = new PDFWorkspaceSelection(hash, state.Revision, part.Pages.Select(p => p.SourcePage).ToArray());
                // Page progress counts across all parts. For example, with 3 selected pages and 5
                // remaining, the second part reports 3 + done out of 8.
                var offset = completedPages;
                string partPath;
                if (recognize is not null) {
                    // The report's Output is rewritten to the final destination path, because the
                    // staged path disappears after the move.
                    var searchable = await SearchablePdf.Convert(source, hash, job, recognize, Path.Combine(stage,part.NameValue),(done,_)=>pageProgress?.Invoke(offset + done, selectedPages), null, token, selected); if (searchable.Proof is not null) throw new InvalidDataException("選頁輸出不能冒充完整文件交付。"); partPath = searchable.Output; reports.Add(searchable with { Output = Path.Combine(destination, part.NameValue) });
                }
                else {
                    // A Proof or RecoveryPath on the result marks full-document delivery, which a
                    // page selection must not produce.
                    var exported=await Documents.Export(job,Path.Combine(stage,part.NameValue),null,token, selection:selected); if (exported.Proof is not null || exported.RecoveryPath is not null) throw new InvalidDataException("選頁輸出不能冒充完整文件交付。"); partPath = exported.Path; pageProgress?.Invoke(offset + part.Pages.Length, selectedPages);
                }
                completedPages += part.Pages.Length;
                // The hash is taken from the staged file. Directory.Move keeps the bytes, so the
                // hash also matches the published file.
                outputs.Add(new(part.NameValue, await LocalStore.Fingerprint(partPath, token), part.Pages.Select(p => new WorkspaceExportPage(p.SourcePage, p.ClockwiseDegrees, p.Copied?.Occurrence, p.Copied?.Snapshot)).ToArray()));
                if (progress is not null) await progress(index + 1, parts.Count);
                await FinalCurrent();
            }
            var record = new WorkspaceExportRecord(1, Guid.NewGuid().ToString("D"), DateTimeOffset.UtcNow.ToString("O"), source, hash, state.Revision, proof, "permanent", destination, false, outputs.ToArray());
            // The receipt is saved unpublished before the move, so that a failed move can discard
            // it in finally.
            records.Save(record, true); receipt = record;
            // complete is set only after the receipt is re-saved as Published. A failure between
            // the move and that save deletes the moved destination.
            await FinalCurrent(); Directory.Move(stage, destination); promoted = true; records.Save(record with { Published = true }, false); complete = true;
            var archives = new List<ExportArchiveCompletion>();
            // Archiving runs after complete is true, so an archive failure no longer rolls back
            // the published folder.
            for (var index = 0; index < outputs.Count; ++index) archives.Add(await new ExportArchiver(store.Root).Finish(archiveEnabled, () => {
                var scopes = new Projects(store);
                var owner = scopes.Owner(hash);
                var scope = scopes.Snapshot().SingleOrDefault(p => p.Id == owner);
                var output = outputs[index];
                var path = OutputPath(output);
                // An entry is labelled "searchable" when a recognize callback was supplied, and
                // "permanent" otherwise.
                return Task.FromResult<ExportArchiveRecord>(new(1, Guid.NewGuid ().ToString("D"), DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'"), source, hash, scope?.Id.ToLowerInvariant(), scope?.Name, path, output.Hash, new FileInfo(path).Length, recognize is null ? "permanent" : "searchable", ExportArchiver.ReviewStatus(job, parts[index].Pages), null, null, null, null));
            }));
            return new(destination, outputs.Select(OutputPath).ToArray(), record.Id, false,recognize is null?null:reports.ToArray(),archives.ToArray());
        }
        finally {
            // On success the move has already removed the staging folder, so this only cleans up
            // after a failure.
            if (Directory.Exists(stage)) Directory.Delete(stage, true);
            if (!complete) {
                if (promoted && Directory.Exists(destination)) Directory.Delete(destination, true);
                if (receipt is not null) records.Discard(receipt);
            }
        }
    }
}
