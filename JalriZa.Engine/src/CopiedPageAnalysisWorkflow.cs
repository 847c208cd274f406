/*
 * Analyzes one pasted page of a PDF on its own and stores the result. It first checks that the
 * source file, page arrangement and job still match what the caller expects. It then writes the
 * page's PDF bytes to a private temporary folder and passes that path to an analysis callback. The
 * returned masks and issues are converted, merged with the page's earlier decisions, and saved as
 * a new page snapshot plus an updated arrangement. The first Run adapts a worker request to the
 * second, routing analysis to the worker's "analyze" call and progress to a progress file.
 */
using System.Diagnostics;
using System.Text.Json;
using JalriZa.Core;

namespace JalriZa.Engine;

public static class CopiedPageAnalysisWorkflow
{
    public static Task<CopiedAnalysisCompletion> Run(WorkerRequest request, WorkerClient worker, CancellationToken token = default)
    {
        // The progress lambda captures this counter, so each written record gets the next number
        // from 1 upward and readers can order the records; the total stage count is fixed at 3.
        long sequence = 0;
        // A missing revision, settings or arrangement throws before any work starts. The worker
        // timeout is the page timeout plus 15 seconds, so a 60-second setting allows 75.
        return Run(request.Source, request.Page, request.ArrangementRevision ?? throw new InvalidDataException("缺少頁面安排修訂。"), request.Settings ?? throw new InvalidDataException("缺少辨識設定。"), (path, settings, ct) =>
            worker.Request<AnalysisResult>(new WorkerRequest("analyze", path, 0, settings), ct,
                timeout: TimeSpan.FromSeconds(settings.PageTimeoutSeconds + 15)), (stage, done) =>
            {
                // Without a progress file, stage updates are simply dropped.
                if (request.ProgressFile != null)
                    LocalStore.Write(request.ProgressFile, new WorkerProgress(stage, done, 3, ++sequence));
            }, token, request.Arrangement ?? throw new InvalidDataException("缺少預期頁面安排。"));
    }

    public static async Task<CopiedAnalysisCompletion> Run(string source, int page, int revision,
        Settings settings,
        Func<string, Settings, CancellationToken, Task<AnalysisResult>> analyze,
        Action<string, int>? progress = null, CancellationToken token = default,
        PdfPageArrangement? expectedPlan = null)
    {
        settings.Validate();
        if (!Path.GetExtension(source).Equals(".pdf", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("請選擇PDF文件。");
        var stopwatch = Stopwatch.StartNew();
        var store = new LocalStore();
        var fingerprint = await LocalStore.Fingerprint(source, token);
        using var work = store.BeginWork(fingerprint);
        var plans = new PageArrangementStore(work.Store);
        var info = Documents.Info(source);
        var count = info.Pages;
        var state = plans.Load(fingerprint, count);
        // A revision mismatch means the stored arrangement moved on since the caller loaded it, so
        // analysis never runs against a plan the caller did not see.
        if (state.Revision != revision) throw new IOException("頁面安排已變更，請重新載入後辨識。");
        if (expectedPlan != null)
        {
            expectedPlan.Validate();
            // The plans are compared by their JSON encoding, so a difference in any serialized
            // field counts as a change.
            if (expectedPlan.Fingerprint != fingerprint || Json.Encode(expectedPlan) != Json.Encode(state.Plan))
                throw new IOException("來源或頁面安排已變更，請重新載入後辨識。");
        }
        // SingleOrDefault also throws if more than one pasted item claims this source page.
        var item = state.Plan.Pages.SingleOrDefault(i => i.SourcePage == page && i.Copied != null) ?? throw new InvalidDataException("此位置不是貼入頁面。");
        var copied = item.Copied!;
        new Licensing(work.Store).Require(info);
        var context = CopiedPageAssets.TargetContext(work.Store, fingerprint);
        var assets = new CopiedPageAssets(state.Plan, work.Store);
        var asset = assets.Load(copied, token);
        // The job's encoding is captured once here, so later checks can detect edits made while
        // analysis runs.
        var originalJob = Json.Encode(work.Store.Load(fingerprint));
        // RevalidateTarget compares the current fingerprint, stored arrangement state, job and
        // target context against the values captured above. It runs before analysis, after merging
        // and just before saving, so any concurrent change aborts without storing results.
        async Task RevalidateTarget()
        {
            token.ThrowIfCancellationRequested();
            assets.ValidateCurrent(token);
            if (await LocalStore.Fingerprint(source, token) != fingerprint
                || Json.Encode(plans.Load(fingerprint, count)) != Json.Encode(state)
                || Json.Encode(work.Store.Load(fingerprint)) != originalJob
                || CopiedPageAssets.TargetContext(work.Store, fingerprint).Item2 != context.Item2)
                throw new IOException("辨識期間文件、人工決定或案件已變更，未儲存結果。");
        }
        await RevalidateTarget();
        progress?.Invoke("讀取貼入頁面", 0);
        // The JALRIZA_JOB_TEMP variable overrides the system temporary directory.
        var temporaryParent = Environment.GetEnvironmentVariable("JALRIZA_JOB_TEMP") ?? Path.GetTempPath();
        PageTransferStore.CheckAncestors(temporaryParent);
        // A fresh GUID gives each run its own folder, and CreateNew below refuses to reuse an
        // existing file.
        var temporary = Path.Combine(temporaryParent,
            $".copied-analysis-{Guid.NewGuid():N}");
        Directory.CreateDirectory(temporary);
        // On Unix the folder is owner-only (0700) and the file is created 0600.
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(temporary, UnixFileMode.UserExecute | UnixFileMode.UserWrite | UnixFileMode.UserRead);
        try
        {
            var path = Path.Combine(temporary, "copied-analysis-page.pdf");
            await using (var file = new FileStream(path, new FileStreamOptions
            {
                Mode = FileMode.CreateNew,
                Access = FileAccess.Write,
                Share = FileShare.None,
                UnixCreateMode = OperatingSystem.IsWindows() ? null : UnixFileMode.UserRead | UnixFileMode.UserWrite
            }))
            {
                await file.WriteAsync(asset.PdfBytes, token);
                await file.FlushAsync(token);
            }
            progress?.Invoke("辨識此貼入頁（文件留在本機）", 1);
            token.ThrowIfCancellationRequested();
            var analyzed = await analyze(path, settings, token);
            token.ThrowIfCancellationRequested();
            // The temporary PDF is hashed again after analysis and must still match the snapshot's
            // hash, which proves the analyzed bytes were the stored ones.
            if (await LocalStore.Fingerprint(path, token) != asset.Snapshot.PdfHash)
                throw new InvalidDataException("分析暫存頁面已變更，未套用辨識結果。");
            // The single-page file was sent as page 0, so the reply must be for page 0 and every
            // mask must be non-null with valid bounds.
            if (analyzed.Page != 0 || analyzed.Masks == null || analyzed.Masks.Any(m => m == null || m.Bounds?.Valid != true))
                throw new InvalidDataException("貼入頁辨識回覆無效。");
            // This throwaway job lets Review.DisplayName compute a replacement for "name" masks
            // that arrive without one.
            var ephemeral = new Job { Pages = [new PageState(0, analyzed.Masks, false, false, false, null, null, null, null, false, null)] };
            var masks = analyzed.Masks.Select(m => new PageTransferMask(
                m.Id, PageTransferBounds.From(m.Bounds), m.Kind, m.Origin, m.Enabled,
                RasterPdf.Margin(m), m.Replacement ?? (m.Kind == "name" ? Review.DisplayName(ephemeral, m) : null), m.Text)).ToArray();
            var reviewIssues = (analyzed.Issues ?? []).Select(i => new PageTransferIssue(
                i.Id, PageTransferBounds.From(i.Bounds), i.Text, i.Reason, "pending", i.Kind)).ToList();
            // An incomplete analysis adds exactly one full-page processingFailure issue, unless
            // the reply already contains one.
            if (analyzed.NeedsRetry && !reviewIssues.Any(i => i.Kind == "processingFailure"))
            {
                var failure = Review.Issue(new Box(0, 0, 1, 1), "本頁辨識未完整完成",
                    analyzed.Issue ?? "請人工檢查或重試。", "processingFailure");
                reviewIssues.Add(new PageTransferIssue(
                    failure.Id, PageTransferBounds.From(failure.Bounds), failure.Text, failure.Reason, "pending", failure.Kind));
            }
            var merged = CopiedPageAnalysis.Merge(copied, masks, reviewIssues.ToArray(), analyzed.Issue);
            await RevalidateTarget();
            progress?.Invoke("保存辨識結果與原有人工決定", 2);
            // Version is 3 when text lines came back, 2 when identity decisions exist, and 1
            // otherwise.
            var snapshot = asset.Snapshot with
            {
                ProjectId = context.Item1 ?? asset.Snapshot.ProjectId,
                Analyzed = true,
                Reviewed = false,
                Removed = merged.Removed,
                Masks = merged.Masks,
                Issues = merged.Issues,
                IdentityDecisions = merged.IdentityDecisions,
                Version = analyzed.Lines != null ? 3 : merged.IdentityDecisions is { Length: > 0 } ? 2 : 1,
                TextLines = analyzed.Lines?.Select(PageTransferTextLine.From).ToArray()
            };
            // The snapshot is saved first, so the new arrangement can reference its hash.
            var saved = new PageTransferStore(work.Store.Root).Save(snapshot, asset.PdfBytes, token);
            var plan = CopiedPageAnalysis.ReplaceAnalyzed(state.Plan, page, copied.Snapshot, saved.Hash, merged);
            new CopiedPageAssets(plan, work.Store).ValidateCurrent(token);
            await RevalidateTarget();
            // Saving with the original revision and the work lease ties the write to the state
            // checked above.
            var saved2 = await plans.Save(source, plan, revision, token, work.Lease);
            progress?.Invoke("貼入頁辨識完成", 3);
            // The mask count is merged minus prior masks, so 5 before and 8 after reports 3.
            return new CopiedAnalysisCompletion(saved2,
                merged.Masks.Length - copied.Masks.Length,
                merged.Issues.Count(i => i.Resolution == "pending"),
                stopwatch.Elapsed.TotalSeconds);
        }
        finally
        {
            // The temporary page is removed whether analysis succeeded, failed or was cancelled.
            if (Directory.Exists(temporary)) Directory.Delete(temporary, true);
        }
    }
}
