namespace JalriZa.Core;

using System.Text.Json;

// Resolves the pages a local save will write at this moment, merging the
// page arrangement (its order wins over the document's original order,
// because a save should write what the editor shows) with Remove marks
// (the arrangement may be stale). A non-PDF output file cannot carry
// arrangement operations, so it keeps the document's original pages only.
public static class OutputPageSelection
{
    public static PdfPageArrangementItem[] Resolve(Job job, LocalStore? store = null,
        PageArrangementState? arrangement = null, int? additionallyRemoved = null,
        PDFWorkspaceSelection? selection = null)
    {
        if (job.Pages.Count == 0) return [];
        // Page numbers must run 0, 1, 2 … in list order, because later steps index job.Pages by
        // page number; a gap or duplicate is rejected rather than guessed around.
        if (!job.Pages.Select(p => p.Number).SequenceEqual(Enumerable.Range(0, job.Pages.Count)))
            throw new InvalidDataException("工作頁碼與文件不符。");
        // Despite its name, this returns true for a page that stays in the output: not marked
        // Removed and not the extra index passed in.
        bool removed(int index) => !job.Pages[index].Removed && additionallyRemoved != index;
        if (!Path.GetExtension(job.Source).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
            return job.Pages.Where(p => removed(p.Number))
                .Select(p => new PdfPageArrangementItem(p.Number)).ToArray();
        var state = arrangement ?? new PageArrangementStore(store ?? new LocalStore())
            .Load(job.Fingerprint, job.Pages.Count);
        state.Validate();
        if (state.Plan.Fingerprint != job.Fingerprint || state.Plan.PageCount != job.Pages.Count)
            throw new InvalidDataException("頁面安排與文件不符。");
        // A copied page follows only its own Removed flag and a blank page is always kept;
        // original pages follow the job's Remove marks, since the arrangement may be stale.
        return selection is null ? state.Plan.Pages.Where(p => p.Copied is { } copied
            ? !copied.Removed : p.Blank is not null || removed(p.SourcePage)).ToArray()
            : selection.Partition(state, job.Pages.Where(p => !removed(p.Number))
                .Select(p => p.Number).ToHashSet()).Selected;
    }

    public static bool CanExportLocally(Job job, LocalStore? store = null)
    {
        try
        {
            // Any surviving page with analysis, review, an issue or masks makes local export
            // worthwhile; otherwise only an inserted page (negative SourcePage) does.
            if (job.Pages.Any(p => !p.Removed) && job.Pages.Any(p => p.Analyzed ||
                p.Reviewed || p.Issue is not null || p.Masks.Count > 0)) return true;
            return Resolve(job, store).Any(p => p.SourcePage < 0);
        }
        catch { return false; }
    }
}
