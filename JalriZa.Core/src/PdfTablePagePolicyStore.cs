using System;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace JalriZa.Core;

/// <summary>
/// Snapshot of which pages of one PDF (by content fingerprint) are removed; RemovedPages must be
/// strictly ascending, distinct and within 0..PageCount-1.
/// </summary>
public sealed record PdfTablePagePolicy(string Fingerprint, int PageCount, int[] RemovedPages)
{
    public void Validate()
    {
        // Comparing against the distinct, ordered copy rejects both duplicates and unsorted input,
        // e.g. [2,2] or [3,1].
        if (!PageTransferSnapshot.HashValid(Fingerprint) || PageCount is < 1 or > 5000 ||
            RemovedPages is null ||
            !RemovedPages.SequenceEqual(RemovedPages.Distinct().Order()) ||
            RemovedPages.Any(p => p < 0 || p >= PageCount))
            throw new InvalidDataException("移除頁紀錄與PDF頁數不符。");
    }

    // true: page is still open for table use; false: page is out of range
    // or was removed.
    public bool Retains(int page) =>
        page >= 0 && page < PageCount && !RemovedPages.Contains(page);

    // Filters a raw selection down to pages still in use.
    public PdfTablePick[] Retaining(PdfTablePick[] picks)
    {
        Validate();
        // An empty selection skips pick validation, which would reject a zero-length array, and
        // filters to empty.
        if (picks.Length != 0)
            PdfTablePick.Validate(picks);
        // A pick past the last page is an error, while a pick on a removed page is silently
        // dropped.
        if (picks.Any(p => p.Page >= PageCount))
            throw new InvalidDataException("已選表格頁碼不符。");
        return picks.Where(p => Retains(p.Page)).ToArray();
    }
}

// Read-only view of the per-page keep/remove decisions stored with the job
// (PageState.Removed). Does NOT own or mutate any of those fields; it only
// tells callers which pages are still in use, and can re-check a policy
// against whatever has been recorded by then.
public sealed class PdfTablePagePolicyStore
{
    private readonly LocalStore _local;

    public PdfTablePagePolicyStore(LocalStore local)
    {
        _local = local;
    }

    public PdfTablePagePolicy Read(string fingerprint, int pageCount)
    {
        // Throws before touching the store if fingerprint isn't a real
        // content hash.
        new PdfTablePagePolicy(fingerprint, pageCount, []).Validate();
        PdfTableSearchStore store = new(_local);
        store.RequireSource(Path.Combine(_local.Root, fingerprint + ".job.json"));
        using DocumentWorkScope work = _local.BeginWork(fingerprint);
        Job? job = work.Store.Load(fingerprint);
        // A missing job means no removals yet; an existing job must match the page count and come
        // from a PDF source.
        if (job is not null &&
            (job.Pages.Count != pageCount ||
             !Path.GetExtension(job.Source).Equals(".pdf", StringComparison.OrdinalIgnoreCase)))
            throw new InvalidDataException("原件的處理紀錄格式或頁數不符。");
        int[] removed = job?.Pages.Where(p => p.Removed).Select(p => p.Number).Order().ToArray() ?? [];
        PdfTablePagePolicy policy = new(fingerprint, pageCount, removed);
        policy.Validate();
        return policy;
    }

    public void RequireCurrent(PdfTablePagePolicy policy)
    {
        policy.Validate();
        // Re-reads the stored decisions so a policy captured earlier fails once any page is
        // removed or restored.
        if (!Read(policy.Fingerprint, policy.PageCount).RemovedPages.AsSpan().SequenceEqual(policy.RemovedPages))
            throw new IOException("移除頁決定已變更，請更新頁面狀態後接續；已保存搜尋及框選保留。");
    }
}
