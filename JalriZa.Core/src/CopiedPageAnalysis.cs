/*
 * Folds a fresh recognition pass into a copied page and then swaps the result into the page
 * arrangement. Merge keeps every existing mask and issue and appends only new, non-overlapping
 * masks and unseen issues. Pending processing failures are parked as "reanalyzed" and go back to
 * "pending" if the new pass reports them again. ReplaceAnalyzed then accepts the merged page only
 * if the snapshot still matches and no manual decision on the old page was dropped or changed. It
 * stores the merged page under the new snapshot hash.
 */
using System.Text.Json;

namespace JalriZa.Core;

/// <summary>整合手動編輯與重新辨識。</summary>
public static class CopiedPageAnalysis
{
    /// <summary>
    /// Identity of an issue apart from its id and resolution, so the same finding from two passes
    /// compares equal.
    /// </summary>
    private static (PageTransferBounds, string, string, string) Key(PageTransferIssue issue) =>
        (issue.Bounds, issue.Text, issue.Reason, issue.Kind);
    /// <summary>
    /// Strict comparisons: boxes that only share an edge do not count as overlapping.
    /// </summary>
    private static bool Overlaps(PageTransferBounds a, PageTransferBounds b) =>
        a.X < b.X + b.Width && b.X < a.X + a.Width && a.Y < b.Y + b.Height && b.Y < a.Y + a.Height;
    /// <summary>
    /// Loops until the set accepts a new GUID, so the returned id is also registered in the set and
    /// the next call cannot reuse it.
    /// </summary>
    private static string NewId(HashSet<string> used)
    {
        string id;
        do
        {
            id = Guid.NewGuid().ToString("D");
        } while (!used.Add(id));
        return id;
    }

    public static CopiedPage Merge(
        CopiedPage old,
        PageTransferMask[] freshMasks,
        PageTransferIssue[] freshIssues,
        string warning = null)
    {
        // Both inputs are checked per item before any merging, so a bad entry rejects the whole
        // pass.
        old.Validate();
        if (freshMasks == null || freshIssues == null || freshMasks.Length > 20000 || freshIssues.Length > 20000)
            throw new InvalidDataException("重新辨識標記超過上限。");

        foreach (var mask in freshMasks) PageTransferSnapshot.ValidateDecisions([mask], [], false);
        foreach (var issue in freshIssues) PageTransferSnapshot.ValidateDecisions([], [issue], false);

        var masks = old.Masks.ToList();
        var maskIds = old.Masks.Select(m => m.Id).ToHashSet(StringComparer.Ordinal);
        var entityIds = old.Masks.Select(m => m.EntityId).OfType<string>().ToHashSet(StringComparer.Ordinal);
        var namesByText = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var incoming in freshMasks)
        {
            // Overlap is tested only against the old masks, so two fresh masks may still overlap
            // each other; any overlap with an existing mask drops the fresh one.
            if (old.Masks.Any(prior => Overlaps(prior.Bounds, incoming.Bounds))) continue;
            // Name masks with the same original text share one new entity id within this merge.
            // For example, two "name" masks reading the same text get a single id, while other
            // kinds get null.
            string entityId = null;
            if (incoming.Kind == "name" && !string.IsNullOrEmpty(incoming.OriginalText) &&
                !namesByText.TryGetValue(incoming.OriginalText, out entityId))
            {
                entityId = NewId(entityIds);
                namesByText.Add(incoming.OriginalText, entityId);
            }
            // Fresh masks get new ids and lose any person link, so nothing from the recognizer
            // collides with or reuses existing identities.
            masks.Add(incoming with { Id = NewId(maskIds), EntityId = entityId, ProjectPersonId = null });
        }

        var issues = freshIssues.ToList();
        if (!string.IsNullOrEmpty(warning))
        {
            // A warning becomes one whole-page issue spanning the full unit box, 0,0,1,1.
            var issue = Review.Issue(new Box(0, 0, 1, 1), "本頁辨識仍需人工檢查", warning, "pageSuggestion");
            issues.Add(new(issue.Id, PageTransferBounds.From(issue.Bounds), issue.Text, issue.Reason,
                issue.Resolution, issue.Kind));
        }
        // 待處理的處理失敗先標為已重新辨識；新辨識仍回報同一項目時恢復為待處理。
        var mergedOldIssues = old.Issues.Select(i => i.Kind == "processingFailure" &&
            i.Resolution == "pending" ? i with { Resolution = "reanalyzed" } : i).ToList();
        var issueIds = mergedOldIssues.Select(i => i.Id).ToHashSet(StringComparer.Ordinal);
        // Fresh duplicates by key are collapsed first. A fresh issue that matches an old one is
        // not added, and only revives a matching reanalyzed failure to pending.
        foreach (var incoming in issues.DistinctBy(Key))
        {
            var matching = mergedOldIssues.Select((issue, index) => (issue, index))
                .Where(pair => Key(pair.issue) == Key(incoming)).ToArray();
            if (matching.Length > 0)
            {
                foreach (var (issue, index) in matching)
                    if (issue.Kind == "processingFailure" && issue.Resolution == "reanalyzed")
                        mergedOldIssues[index] = issue with { Resolution = "pending" };
                continue;
            }
            // The incoming id is kept when unused, otherwise replaced; either way it is recorded
            // for later incoming issues.
            var id = issueIds.Add(incoming.Id) ? incoming.Id : NewId(issueIds);
            mergedOldIssues.Add(incoming with { Id = id, Resolution = "pending" });
        }

        // Any change from recognition clears the reviewed flag, so the page must be reviewed
        // again.
        var all = old with { Reviewed = false, Masks = masks.ToArray(), Issues = mergedOldIssues.ToArray() };
        all.Validate();
        return all;
    }

    public static PdfPageArrangement ReplaceAnalyzed(
        PdfPageArrangement plan, int page, string expectedSnapshot, string newSnapshotHash, CopiedPage merged)
    {
        plan.Validate(); merged.Validate();
        // Exactly one arrangement item may have this source page, and it must carry a copied page.
        var old = plan.Pages.SingleOrDefault(i => i.SourcePage == page)?.Copied
            ?? throw new InvalidDataException("請選擇貼入頁面。");
        // Both the stored page and the merged page must still carry the snapshot the caller
        // analyzed. Merge keeps the old snapshot, so a concurrent edit shows up here.
        if (old.Snapshot != expectedSnapshot || merged.Snapshot != expectedSnapshot)
            throw new IOException("貼入頁快照已變更，請重新載入後再辨識。");
        // Old masks must be an unchanged prefix of the merged masks, which holds when Merge only
        // appended. Occurrence, navigation, removal and identity decisions must be identical.
        if (!PageTransferSnapshot.HashValid(newSnapshotHash) || merged.Occurrence != old.Occurrence ||
            merged.Navigation != old.Navigation || merged.Removed != old.Removed || merged.Reviewed ||
            !old.Masks.SequenceEqual(merged.Masks.Take(old.Masks.Length)) ||
            !(old.IdentityDecisions ?? []).AsSpan().SequenceEqual((merged.IdentityDecisions ?? []).AsSpan()))
            throw new InvalidDataException("重新辨識不可覆蓋貼入頁的人工決定。");
        // 保留先前對無法精準判讀項目的人工提醒處理結果。
        foreach (var previous in old.Issues)
        {
            // Every old issue must still exist by id with the same key.
            var current = merged.Issues.SingleOrDefault(i => i.Id == previous.Id);
            var staleFailure = previous.Kind == "processingFailure" &&
                previous.Resolution is "pending" or "reanalyzed";
            // A resolution may change only for a processing failure moving between pending and
            // reanalyzed.
            if (current is null || Key(previous) != Key(current) ||
                (current.Resolution != previous.Resolution &&
                 !(staleFailure && current.Resolution is "pending" or "reanalyzed")))
                throw new InvalidDataException("重新辨識不可移除或重設人工提醒決定。");
        }
        // Only the chosen page is replaced, and it takes the new hash as its snapshot.
        var next = plan with { Pages = plan.Pages.Select(i => i.SourcePage == page ? i with
        {
            Copied = merged with { Snapshot = newSnapshotHash }
        } : i).ToArray() };
        next.Validate();
        return next;
    }
}
