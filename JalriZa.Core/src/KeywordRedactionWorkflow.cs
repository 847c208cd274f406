/*
 * Runs keyword and selection redaction on a job inside a per-fingerprint work scope from the
 * store. Each public method opens that scope, checks that the job is the store's current one and
 * revalidates the source before doing anything. Search returns a plan, and Apply reruns the search
 * and compares signatures, so a batch only goes through if the data and criteria still match.
 * ApplySelection and Apply both build new mask lists keyed by page position and pass them to
 * SaveChanges, which edits a deep copy, records a history event and saves it.
 */
namespace JalriZa.Core;

public sealed record KeywordRedactionApplied(Job Job, int Count);

public static class KeywordRedactionWorkflow
{
    public static async Task<KeywordRedactionPlan> Search(
        LocalStore store,
        Job job,
        string query,
        string kind,
        CancellationToken token = default)
    {
        using var work = store.BeginWork(job.Fingerprint);
        work.Store.RequireCurrent(job);
        await LocalStore.ValidateSource(job, token);
        // Searching needs at least one analyzed page; with none, it throws instead of returning an
        // empty plan.
        if (!job.Pages.Any(p => p.Analyzed)) throw new InvalidDataException("請先完成辨識。");
        var plan = KeywordRedaction.Search(job.Pages, query, kind, token);
        // The source is validated a second time so that a plan built while the source was changing
        // is never returned.
        await LocalStore.ValidateSource(job, token);
        return plan;
    }

    public static async Task<KeywordRedactionApplied> ApplySelection(
        LocalStore store,
        Job job,
        CaseSearchHit hit,
        string kind,
        CancellationToken token = default,
        bool enabled = true)
    {
        using var work = store.BeginWork(job.Fingerprint);
        work.Store.RequireCurrent(job);
        await LocalStore.ValidateSource(job, token);
        // A selection is stale if any of these differ: the extraction version, the Office
        // extension (.docx, .xlsx, .pptx or .odt), the full source path, or a page index that
        // falls within the page list.
        if (hit.ExtractionVersion != job.ExtractionVersion
            || Path.GetExtension(job.Source).ToLowerInvariant() is not (".docx" or ".xlsx" or ".pptx" or ".odt")
            || Path.GetFullPath(hit.Source) != Path.GetFullPath(job.Source)
            || hit.Position < 0 || hit.Position >= job.Pages.Count)
            throw new InvalidDataException("選取的原始 Office 文件或位置已變更，請重新選取。");
        var page = job.Pages[hit.Position];
        var staged = KeywordRedaction.PrepareSelection(
            page, hit, job.Fingerprint, kind, enabled);
        // Equal JSON encodings mean the staged masks match the current ones, so nothing is saved
        // and the count is 0.
        if (Json.Encode(staged) == Json.Encode(page.Masks)) return new KeywordRedactionApplied(job, 0);
        // Enabling counts the single selection; disabling counts the enabled masks removed. For
        // example, 3 enabled before and 1 after gives 2.
        var affected = enabled
            ? 1
            : page.Masks.Count(m => m.Enabled) - staged.Count(m => m.Enabled);
        return await SaveChanges(work.Store, job, new() { [hit.Position] = staged },
            affected, enabled ? "遮蔽選取文字" : "取消選取範圍遮蔽", token);
    }

    public static async Task<KeywordRedactionApplied> Apply(
        LocalStore store,
        Job job,
        string query,
        string kind,
        string signature,
        IReadOnlySet<string> selected,
        CancellationToken token = default)
    {
        using var work = store.BeginWork(job.Fingerprint);
        work.Store.RequireCurrent(job);
        await LocalStore.ValidateSource(job, token);
        var plan = KeywordRedaction.Search(job.Pages, query, kind, token);
        // The plan is rebuilt from the current pages, so a signature mismatch means the pages or
        // the query changed since the caller searched.
        if (plan.Signature != signature) throw new InvalidDataException("搜尋後資料或條件已變更，請重新搜尋。");
        var changes = KeywordRedaction.Prepare(plan, selected, job.Pages, token);
        return await SaveChanges(work.Store, job, changes, selected.Count,
            $"關鍵字批次遮蔽 {selected.Count} 處", token);
    }

    private static async Task<KeywordRedactionApplied> SaveChanges(
        LocalStore store,
        Job job,
        Dictionary<int, List<Mask>> changes,
        int count,
        string label,
        CancellationToken token)
    {
        // A JSON round trip makes a deep copy, so the caller's job stays untouched if the save is
        // skipped or fails.
        var copy = Json.Decode<Job>(Json.Encode(job))!;
        copy.EditPages(changes.Keys, p => p with
        {
            Masks = changes[p.Number],
            Reviewed = false,
            Issues = p.Issues?.Select(i => i with { Resolution = "pending" }).ToList()
        });
        // If EditPages added no undo entry and left the pages unchanged, no event is written and
        // the original job comes back with count 0.
        if (copy.Undo.Count == job.Undo.Count
            && Json.Encode(copy.Pages) == Json.Encode(job.Pages))
            return new KeywordRedactionApplied(job, 0);
        copy.Events.Add(new HistoryEvent(DateTimeOffset.UtcNow, label));
        // Only the newest 20000 events are kept; at 20005 events, the first 5 are dropped.
        if (copy.Events.Count > 20000)
            copy.Events.RemoveRange(0, copy.Events.Count - 20000);
        // Cancellation and the source are checked one last time right before Save, so nothing is
        // written after either fails.
        token.ThrowIfCancellationRequested();
        await LocalStore.ValidateSource(job, token);
        store.Save(copy);
        return new KeywordRedactionApplied(copy, count);
    }
}
