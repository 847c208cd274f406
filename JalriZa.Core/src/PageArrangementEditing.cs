/*
 * Edits a page arrangement plan without changing it in place: each operation validates the plan,
 * checks the selected source page numbers, and returns a new record copy. Original pages have
 * non-negative source numbers, while inserted blank and copied pages get fresh negative ids below
 * the current minimum. Insert and replace operations raise the plan version to match the features
 * they add, then validate the result again. Payload and Selection form a round trip: the drag text
 * carries the fingerprint, revision and sorted page set, and it is accepted back only while all
 * three still match.
 */
namespace JalriZa.Core;


public static class PageArrangementEditing
{
    /// <summary>
    /// An empty selection passes; any selected number with no item in the plan fails the whole
    /// call.
    /// </summary>
    private static void Check(PdfPageArrangement plan, IReadOnlySet<int> selected)
    {
        plan.Validate();
        if (selected.Any(p => !plan.Pages.Any(item => item.SourcePage == p)))
            throw new InvalidDataException("選取頁面已不存在。");
    }

    /// <summary>
    /// Serialized by Payload and decoded by Selection; it holds a page set, not a command.
    /// </summary>
    public record Drag(string Fingerprint, int Revision, int[] SourcePages);

    public static PdfPageArrangement Rotate(PdfPageArrangement plan,
        IReadOnlySet<int> selected, int degrees)
    {
        Check(plan, selected);
        // Only quarter turns are accepted, so a page stays at 0, 90, 180 or 270; for example 270 +
        // 270 = 540 % 360 = 180.
        if (degrees is not 90 and not 270) throw new InvalidDataException("請向左或向右旋轉 90 度。");
        return plan with
        {
            Pages = [.. plan.Pages.Select(p => selected.Contains(p.SourcePage)
                ? p with { ClockwiseDegrees = (p.ClockwiseDegrees + degrees) % 360 } : p)],
        };
    }

    // A null target means the end of the document.
    public static PdfPageArrangement Move(PdfPageArrangement plan,
        IReadOnlySet<int> selected, int? before)
    {
        Check(plan, selected);
        if (before is { } anchor && !plan.Pages.Any(p => p.SourcePage == anchor))
            throw new InvalidDataException("移動目的頁不存在。");
        // A target inside the selection would be missing from the remaining pages and make
        // FindIndex return -1, so the plan is returned unchanged instead.
        if (selected.Count == 0 || before is { } target && selected.Contains(target))
            return plan;
        var moving = plan.Pages.Where(p => selected.Contains(p.SourcePage)).ToArray();
        var remaining = plan.Pages.Where(p => !selected.Contains(p.SourcePage)).ToList();
        // Moved pages keep their plan order; for example [0,1,2,3] with {0,2} before 3 leaves
        // [1,3], so index 1 gives [1,0,2,3].
        var index = before is null ? remaining.Count
            : remaining.FindIndex(p => p.SourcePage == before);
        remaining.InsertRange(index, moving);
        return plan with { Pages = [.. remaining] };
    }

    public static PdfPageArrangement InsertBlank(PdfPageArrangement plan,
        int? before, BlankPageSize? size = null)
    {
        plan.Validate();
        size ??= new BlankPageSize(595.276, 841.89);
        if (!size.Valid || plan.Pages.Length >= 100_000 || before is { } anchor &&
            !plan.Pages.Any(p => p.SourcePage == anchor))
            throw new InvalidDataException("空白頁尺寸或插入位置無效。");
        var pages = plan.Pages.ToList();
        // The id sits one below the smallest id, capped at -1, so it never collides: originals
        // only give -1, and existing -1 and -3 give -4.
        var id = Math.Min(0, pages.Min(p => p.SourcePage)) - 1;
        var index = before is null ? pages.Count : pages.FindIndex(p => p.SourcePage == before);
        pages.Insert(index, new PdfPageArrangementItem(id, 0, size));
        // Blank pages need at least version 2, and an existing higher version is kept.
        var next = plan with { Version = Math.Max(2, plan.Version), Pages = [.. pages] };
        next.Validate();
        return next;
    }

    // Blank pages remove like any page; an original page keeps its own mark.
    public static PdfPageArrangement RemoveBlanks(PdfPageArrangement plan, IReadOnlySet<int> selected)
    {
        Check(plan, selected);
        // One original page in the selection rejects the whole removal rather than skipping it.
        if (plan.Pages.Any(p => selected.Contains(p.SourcePage) && p.Blank is null))
            throw new InvalidDataException("此處只能移除插入的空白頁；原頁請使用主畫面的移除標記。");
        return plan with { Pages = [.. plan.Pages.Where(p => !selected.Contains(p.SourcePage))] };
    }

    public static PdfPageArrangement InsertCopies(PdfPageArrangement plan,
        IEnumerable<CopiedPage> copies, int? before)
    {
        plan.Validate();
        var copied = copies.ToArray();
        // The long cast keeps the length sum from overflowing before the cap is checked.
        if (copied.Length == 0 || plan.Pages.Length + (long)copied.Length > 100_000 ||
            before is { } anchor && !plan.Pages.Any(p => p.SourcePage == anchor))
            throw new InvalidDataException("請選擇複製頁面及有效插入位置。");
        var pages = plan.Pages.ToList();
        var next = Math.Min(0, pages.Min(p => p.SourcePage));
        // The pre-decrement gives each copy its own id below the minimum; a minimum of -1 gives
        // -2, -3 and so on, in input order.
        var items = copied.Select(copy => new PdfPageArrangementItem(--next, 0, Copied: copy)).ToArray();
        var index = before is null ? pages.Count : pages.FindIndex(p => p.SourcePage == before);
        pages.InsertRange(index, items);
        var updated = plan with
        {
            Version = Math.Max(plan.Version, copied.Any(p => p.Navigation is not null) ? 5
                : copied.Any(p => p.IdentityDecisions?.Length > 0) ? 4 : 3),
            Pages = [.. pages],
        };
        updated.Validate();
        return updated;
    }

    public static PdfPageArrangement RemoveInserted(PdfPageArrangement plan,
        IReadOnlySet<int> selected)
    {
        Check(plan, selected);
        // Negative ids cover both inserted blanks and copies, so either kind can be removed here.
        if (selected.Any(p => p >= 0)) throw new InvalidDataException("原頁請使用主畫面的移除標記。");
        return plan with { Pages = [.. plan.Pages.Where(p => !selected.Contains(p.SourcePage))] };
    }

    // A reviewed copy is no longer reviewed once its masks, issues or decisions change.
    public static PdfPageArrangement ReplaceCopied(PdfPageArrangement plan, int id, CopiedPage next)
    {
        plan.Validate();
        var current = plan.Pages.SingleOrDefault(p => p.SourcePage == id)?.Copied;
        // The source fields must stay the same; only the editable content may change.
        if (current is null || current.Snapshot != next.Snapshot ||
            current.Occurrence != next.Occurrence || current.Navigation != next.Navigation)
            throw new InvalidDataException("複製頁面來源不能更換，請重新貼上。");
        var decisions = current.IdentityDecisions ?? [];
        // A null decision list counts as empty, so null against an empty list keeps the review.
        if (!current.Masks.SequenceEqual(next.Masks) || !current.Issues.SequenceEqual(next.Issues) ||
            !decisions.SequenceEqual(next.IdentityDecisions ?? [])) next = next with { Reviewed = false };
        next.Validate();
        var updated = plan with
        {
            Version = Math.Max(plan.Version, (next.IdentityDecisions?.Length ?? 0) > 0 ? 4 : 3),
            Pages = [.. plan.Pages.Select(p => p.SourcePage == id ? p with { Copied = next } : p)],
        };
        updated.Validate();
        return updated;
    }

    public static string Payload(PageArrangementState state, IReadOnlySet<int> selected)
    {
        Check(state.Plan, selected);
        // Sorting the set makes the payload the same for the same selection.
        return "jalriza-pages:" + Json.Encode(new Drag(state.Plan.Fingerprint,
            state.Revision, [.. selected.Order()]));
    }

    // The drag text carries no commands, only the page set; execution still
    // re-reads the current workspace and checks its fingerprint and revision.
    public static HashSet<int> Selection(string text, PageArrangementState state)
    {
        // The length cap and ordinal prefix check reject foreign or oversized text before any JSON
        // is parsed.
        if (text.Length > 1_048_576 || !text.StartsWith("jalriza-pages:", StringComparison.Ordinal))
            throw new InvalidDataException("請拖曳這份文件的頁面縮圖。");
        var drag = Json.Decode<Drag>(text["jalriza-pages:".Length..]);
        // A stale fingerprint or revision, or a duplicate page number, makes the drag invalid.
        if (drag.SourcePages is null || drag.SourcePages.Length == 0 ||
            drag.Fingerprint != state.Plan.Fingerprint || drag.Revision != state.Revision ||
            drag.SourcePages.Distinct().Count() != drag.SourcePages.Length)
            throw new InvalidDataException("拖曳來源已變更，請重新選取頁面。");
        var selected = drag.SourcePages.ToHashSet();
        // Even with a current revision, every page must still exist in the plan.
        Check(state.Plan, selected);
        return selected;
    }
}

public record PageArrangementEdit(PdfPageArrangementItem[] Before, PdfPageArrangementItem[] After);
