/*
 * Coordinates document work over a local store and a worker client. Opening a source fingerprints
 * it and records its page count, analysis asks the worker for each page and merges the reply into
 * page state, and an export is checked against a proof before it is logged and archived. Every
 * page-level change goes through Transactional, which edits a deep JSON copy of the job, logs an
 * event, saves the copy, and then writes the results back onto the caller's job object. Open,
 * RecordExport and Analyze each hold a work scope keyed by the fingerprint for their whole run.
 */
using System.Diagnostics;

namespace JalriZa.Core;

/// <summary>
/// Holds only the store and the worker; Analyze builds a second Workflow over the scoped store so
/// that its page edits save through the work scope.
/// </summary>
public sealed class Workflow(LocalStore store, WorkerClient worker)
{
    private LocalStore Store = store; private WorkerClient Worker = worker;
    public async Task<Job> Open(string path, CancellationToken token = default, Settings? initialSettings = null, string? expectedFingerprint = null)
    {
        // The fingerprint is taken before the scope opens, so a caller holding an older
        // fingerprint gets an exception instead of having stale positions applied to a changed
        // file.
        string fingerprint = await LocalStore.Fingerprint(path, token);
        if (expectedFingerprint is not null && fingerprint != expectedFingerprint) throw new InvalidDataException("原始文件已變更，請重新搜尋，未套用舊位置。");
        using DocumentWorkScope work = Store.BeginWork(fingerprint);
        LocalStore scoped = work.Store;
        TextCoordinateContext? coordinates = TextCoordinateContext.ForSource(scoped, path, fingerprint, scoped.Load(fingerprint));
        DocumentInfo info = await Worker.Request<DocumentInfo>(TextCoordinateRequests.WithTextCoordinates(new("info", path), coordinates), token);
        Job job = await scoped.Open(path, info.Pages, initialSettings ?? scoped.LoadSettings(), token, coordinates?.Version);
        string? owner = new Projects(Store).Owner(job.Fingerprint);
        // Only a job with no project yet adopts an owning project; it is then marked reversible
        // and saved once more.
        if (owner is not null && job.ProjectId is null) { job.ProjectId = owner; job.Reversible = true; scoped.Save(job); }
        return job;
    }
    public void Edit(Job job, int page, Func<PageState, PageState> change) => Transactional(job, copy => copy.EditPage(page, change, Store));
    public void EditPages(Job job, IEnumerable<int> pages, Func<PageState, PageState> change) => Transactional(job, copy => copy.EditPages(pages, change, Store));
    public async Task<ExportArchiveCompletion> RecordExport(Job job, string path, CancellationToken token = default, DocumentWorkLease? lease = null, string? expectedProof = null, string? archiveKind = null, ExportCopyKind copyKind = ExportCopyKind.Standard)
    {
        using DocumentWorkScope work = Store.BeginWork(job.Fingerprint, lease);
        work.Store.RequireCurrent(job);
        string proof = ExportProof.Capture(job, Store);
        // Because && binds tighter than ||, this throws when the source is a .pdf and no proof was
        // supplied, or when a supplied proof differs from the current one.
        if (Path.GetExtension(job.Source).Equals(".pdf", StringComparison.OrdinalIgnoreCase) && expectedProof is null || expectedProof is not null && proof != expectedProof) throw new InvalidOperationException("頁面安排或人工決定已變更，請重新匯出，未登記舊副本。");
        // A deep copy is edited here, so the caller's job stays untouched if hashing the output or
        // the second proof check throws.
        Job copy = Json.Decode<Job>(Json.Encode(job));
        copy.Events.Add(new(DateTimeOffset.UtcNow, copyKind switch
        {
            ExportCopyKind.ReadingCopy => "另存遮蔽閱讀副本",
            ExportCopyKind.SlideDeck => "另存遮蔽 PowerPoint 投影片",
            ExportCopyKind.ExcelTranscript => "另存遮蔽 Excel 表格",
            ExportCopyKind.WordTranscript => "另存遮蔽 Word 文字稿",
            ExportCopyKind.OfficePdf => "另存永久遮蔽 PDF",
            ExportCopyKind.Numbered => "另存卷證編號副本",
            ExportCopyKind.Marked => "另存頁面標示副本",
            ExportCopyKind.Compressed => "另存壓縮遮蔽副本",
            _ => "另存去識別化副本"
        }, path));
        string outputHash = await LocalStore.Fingerprint(path, token);
        // Only standard copies update the last output and signature; every other kind only adds
        // its event.
        if (copyKind == ExportCopyKind.Standard) { copy.LastOutput = path; copy.LastOutputHash = outputHash; copy.ExportSignature = proof; }
        // Recomputes the proof on the edited copy, which confirms that the new event and output
        // fields do not change what the proof covers.
        if (ExportProof.Capture(copy, Store) != proof) throw new IOException("匯出登記時頁面安排已變更。");
        work.Store.Save(copy); job.Events = copy.Events; job.LastOutput = copy.LastOutput; job.LastOutputHash = copy.LastOutputHash; job.ExportSignature = copy.ExportSignature; job.Revision = copy.Revision; job.UpdatedAt = copy.UpdatedAt;
        return await new ExportArchiver(Store.Root).FinishConfigured(Store, () =>
        {
            // Single throws if the job's project id is missing from the snapshot or appears more
            // than once.
            CaseProject? context = job.ProjectId is null ? null : new Projects(Store).Snapshot().Single(p => p.Id == job.ProjectId);
            bool text = FolderDiscovery.SupportsText(job.Source);
            // An explicit archiveKind wins. Otherwise the kind is "reversible" only for a
            // non-OfficePdf copy of a text-capable source whose job uses reversible masks, and
            // "permanent" in every other case.
            return Task.FromResult(new ExportArchiveRecord(
                1, Guid.NewGuid().ToString("D"), DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'"),
                job.Source, job.Fingerprint, context?.Id.ToLowerInvariant(), context?.Name, path, outputHash, new FileInfo(path).Length,
                archiveKind ?? (copyKind != ExportCopyKind.OfficePdf && text && job.UsesReversible ? "reversible" : "permanent"), ExportArchiver.ReviewStatus(job, Store), proof));
        });
    }
    /// <summary>
    /// Drops the masks that Propagation.Reject flags and clears Reviewed on those pages. Untouched
    /// pages come back as the same instance, so they are not counted as changed.
    /// </summary>
    public void Repair(Job job) => EditPages(job, Enumerable.Range(0, job.Pages.Count), p => { List<Mask> valid = [.. p.Masks.Where(m => !Propagation.Reject(m, p))]; return valid.Count == p.Masks.Count ? p : p with { Masks = valid, Reviewed = false }; });
    public void CompleteMatches(Job job, IEnumerable<int>? targets = null)
    {
        // Seeds come from every page before the edit, even when only some pages are targeted; null
        // targets means all pages.
        var seeds = job.Pages.SelectMany(p => p.Masks).ToArray();
        EditPages(job, targets ?? Enumerable.Range(0, job.Pages.Count), p => Propagation.Expand(p, seeds));
    }
    public void Undo(Job job) => Transactional(job, copy => copy.UndoEdit());
    public void Redo(Job job) => Transactional(job, copy => copy.RedoEdit());
    internal void EditReview(Job job, Action<Job> change) => Transactional(job, change);
    private void Transactional(Job job, Action<Job> change)
    {
        // The change runs on the copy, so if it throws, neither the store nor the job is altered.
        Job copy = Json.Decode<Job>(Json.Encode(job)); change(copy);
        // Pages are compared by index through their JSON form, and the event reports each changed
        // page as Number + 1.
        int[] changed = [.. Enumerable.Range(0, copy.Pages.Count).Where(i => Json.Encode(copy.Pages[i]) != Json.Encode(job.Pages[i])).Select(i => copy.Pages[i].Number + 1)];
        // A shrinking undo stack is labelled as undo; a shrinking redo stack paired with a growing
        // undo stack is labelled as redo; anything else is labelled as an ordinary update.
        string operation = copy.Undo.Count < job.Undo.Count ? "復原" : (copy.Redo.Count < job.Redo.Count && copy.Undo.Count > job.Undo.Count ? "重做" : "更新辨識／人工決定");
        // Lists at most 30 changed pages, adding an ellipsis beyond that. The log keeps only the
        // newest 20000 events: at 20003 it drops the oldest 3.
        copy.Events.Add(new(DateTimeOffset.UtcNow, $"{operation}：第 {string.Join(',', changed.Take(30))}{(changed.Length > 30 ? "…" : "")} 頁；遮蔽 {copy.Pages.Sum(p => p.Masks.Count(m => m.Enabled))} 處，移除 {copy.Pages.Count(p => p.Removed)} 頁")); if (copy.Events.Count > 20000) copy.Events.RemoveRange(0, copy.Events.Count - 20000);
        Store.Save(copy);
        // Clears and refills the lists in place, so other references to the job's Pages, Undo and
        // Redo see the new contents.
        job.Pages.Clear(); job.Pages.AddRange(copy.Pages); job.Undo.Clear(); job.Undo.AddRange(copy.Undo); job.Redo.Clear(); job.Redo.AddRange(copy.Redo); job.Revision = copy.Revision; job.UpdatedAt = copy.UpdatedAt; job.Events = copy.Events; job.NameOrdinals = copy.NameOrdinals; job.GroupRoles = copy.GroupRoles; job.Version = copy.Version;
    }
    public async Task Analyze(Job job, IEnumerable<int> pages, Action<int, int>? progress = null, CancellationToken token = default, bool force = false, Action<int>? pageStarted = null, DocumentWorkLease? lease = null, bool limitMatchesToSelection = false)
    {
        using DocumentWorkScope work = Store.BeginWork(job.Fingerprint, lease);
        work.Store.RequireCurrent(job);
        Workflow active = new(work.Store, Worker);
        // Length and write time are stamped once here and compared after each page to detect a
        // source edited mid-run.
        await LocalStore.ValidateSource(job, token); var startedSource = new FileInfo(job.Source); (long Length, DateTime UtcTime) stamp = (startedSource.Length, startedSource.LastWriteTimeUtc);
        Settings settings = job.AnalysisSettings ?? Store.LoadSettings(); if (job.PublicOrganizations is not null) settings = settings with { AllowedOrganizations = job.PublicOrganizations };
        DocumentInfo infoAtStart = await Worker.Request<DocumentInfo>(TextCoordinateRequests.WithCoordinates(new("info", job.Source), job), token); new Licensing(Store).Require(infoAtStart);
        Stopwatch timer = Stopwatch.StartNew();
        // Duplicate pages are dropped, and any out-of-range index fails before work starts.
        int[] pending = [.. pages.Distinct()]; if (pending.Any(p => p < 0 || p >= job.Pages.Count)) throw new ArgumentOutOfRangeException(nameof(pages)); List<int> processed = [];
        int done = 0;
        foreach (int index in pending)
        {
            token.ThrowIfCancellationRequested(); var page = job.Pages[index];
            // Removed pages are always skipped. Otherwise a page runs when forced, when it is
            // neither analyzed nor reviewed, or when it needs a retry.
            if ((force || (!page.Analyzed && !page.Reviewed) || AnalysisSelection.NeedsRetry(page)) && !page.Removed)
            {
                processed.Add(index);
                pageStarted?.Invoke(index);
                AnalysisResult raw;
                try
                {
                    raw = await Worker.Request<AnalysisResult>(TextCoordinateRequests.WithCoordinates(new("analyze", job.Source, index, settings), job), token);
                    if (raw.Page != index || raw.Masks.Any(m => !m.Bounds.Valid)) throw new InvalidDataException("頁面回覆無效。");
                }
                catch (Exception caught) when (caught is not OperationCanceledException)
                {
                    // A failed page becomes an empty result with NeedsRetry set, so the loop
                    // continues; cancellation is excluded and still propagates.
                    raw = new(index, [], caught is TimeoutException ? "本頁處理超時，需人工檢查或重試。" : "本頁辨識失敗：" + ProcessingErrors.Describe(caught), null, true);
                }
                FileInfo sourceNow = new(job.Source);
                if (sourceNow.Length != stamp.Length || sourceNow.LastWriteTimeUtc != stamp.UtcTime) throw new InvalidDataException("原檔內容已變更，處理已停止。");
                active.Edit(job, index, p =>
                {
                    // Analyzed keeps its old value only when a retry is needed and no lines came
                    // back. Existing lines survive an empty reply, and Reviewed is always reset.
                    PageState updated = p with { Masks = AnalysisSelection.Merge(p, raw, job.Pages.SelectMany(c => c.Masks)), Analyzed = raw.NeedsRetry && raw.Lines is not { Count: > 0 } ? p.Analyzed : true, Reviewed = false, Issue = raw.Issue, Configuration = settings.Signature, Lines = raw.Lines is { Count: > 0 } ? raw.Lines : p.Lines, NeedsRetry = raw.NeedsRetry, Issues = Review.MergeIssues(p, raw) };
                    return updated;
                });
            }
            // Skipped pages also advance progress, so the count always reaches pending.Length.
            progress?.Invoke(++done, pending.Length);
        }
        // Match completion is limited to the processed pages when forced or when asked to limit;
        // otherwise it covers every page.
        if (processed.Count > 0) active.CompleteMatches(job, force || limitMatchesToSelection ? processed : null);
        await LocalStore.ValidateSource(job, token);
        // Elapsed time accumulates across runs and is saved with the job.
        job.ProcessingSeconds += timer.Elapsed.TotalSeconds;
        work.Store.Save(job);
    }
}
public sealed record WorkspaceExportPage(int SourcePage, int ClockwiseDegrees, string? Occurrence = null, string? Snapshot = null);
public sealed record WorkspaceExportOutput(string Name, string Hash, WorkspaceExportPage[] Pages);
