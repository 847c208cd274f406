/*
 * Makes small edits to a single copied page and returns a new arrangement through
 * PageArrangementEditing.ReplaceCopied. Boxes drawn by the user are in display orientation and are
 * converted back to unrotated page coordinates before they are stored. DisplayBounds rotates a
 * normalized box clockwise, and OriginalBounds undoes that by rotating through the remaining
 * angle. Edits that would change nothing return the same plan instance, so no replacement is made.
 */
using System.Text.Json;

namespace JalriZa.Core;

/// <summary>產生頁順序、選擇與角度皆不變的貼入頁版本；復原一步對應一次替換。</summary>
public static class CopiedPageEditing
{
    private static PdfPageArrangementItem Page(PdfPageArrangement plan, int id)
    {
        plan.Validate();
        var page = plan.Pages.SingleOrDefault(p => p.SourcePage == id);
        if (page?.Copied == null) throw new InvalidDataException("請選擇有效的貼入頁面。");
        return page;
    }
    /// <summary>
    /// Box overloads validate bounds and angle before any conversion.
    /// </summary>
    public static Box DisplayBounds(PageTransferBounds bounds, int degrees) =>
        DisplayBounds(new Box(bounds.X, bounds.Y, bounds.Width, bounds.Height), degrees);
    public static Box OriginalBounds(PageTransferBounds bounds, int degrees) =>
        OriginalBounds(new Box(bounds.X, bounds.Y, bounds.Width, bounds.Height), degrees);
    public static Box DisplayBounds(Box bounds, int degrees)
    {
        // Coordinates are normalized to the unit page; a tolerance of 1e-9 allows float error at
        // the edges before clamping.
        if (!new[] { bounds.X, bounds.Y, bounds.Width, bounds.Height }.All(double.IsFinite) ||
            bounds.Width <= 0 || bounds.Height <= 0 || bounds.X < -1e-9 || bounds.Y < -1e-9 ||
            bounds.X + bounds.Width > 1.000000001 || bounds.Y + bounds.Height > 1.000000001 ||
            degrees is not (0 or 90 or 180 or 270))
            throw new InvalidDataException("框選範圍或旋轉角度無效。");
        var x = Math.Clamp(bounds.X, 0, 1); var y = Math.Clamp(bounds.Y, 0, 1);
        var width = Math.Clamp(bounds.X + bounds.Width, 0, 1) - x;
        var height = Math.Clamp(bounds.Y + bounds.Height, 0, 1) - y;
        if (width <= 0 || height <= 0) throw new InvalidDataException("框選範圍須位於頁面內。");

        // Clockwise rotation in unit coordinates. For example, the box (0.1, 0.2, 0.3, 0.4) at 90
        // becomes (1-0.2-0.4=0.4, 0.1, 0.4, 0.3), and at 270 it becomes (0.2, 1-0.1-0.3=0.6, 0.4,
        // 0.3).
        var display = degrees switch
        {
            90 => new Box(Math.Max(0, 1 - y - height), x, height, width),
            180 => new Box(Math.Max(0, 1 - x - width), Math.Max(0, 1 - y - height), width, height),
            270 => new Box(y, Math.Max(0, 1 - x - width), height, width),
            _ => new Box(x, y, width, height)
        };
        if (!display.Valid) throw new InvalidDataException("旋轉後框選範圍無效。");
        return display;
    }
    public static Box OriginalBounds(Box bounds, int degrees)
    {
        if (degrees is not (0 or 90 or 180 or 270)) throw new InvalidDataException("旋轉角度無效。");
        // Rotating by the complement inverts DisplayBounds. The 90-degree result (0.4, 0.1, 0.4,
        // 0.3) run through 270 gives back (0.1, 0.2, 0.3, 0.4); 0 maps to 0 by the modulo.
        return DisplayBounds(bounds, (360 - degrees) % 360);
    }

    /// <summary>
    /// Each call makes a fresh GUID id, so masks added together never share ids.
    /// </summary>
    private static PageTransferMask Manual(Box bounds, string reason) => new(
        Guid.NewGuid().ToString("D"), PageTransferBounds.From(bounds), "manual", reason, true, 0,
        null, null, null, null, null, null);

    public static PdfPageArrangement AddMask(PdfPageArrangement plan, int id, Box displayBox)
    {
        var page = Page(plan, id); var copy = page.Copied!;
        var bounds = OriginalBounds(displayBox, page.ClockwiseDegrees);
        return PageArrangementEditing.ReplaceCopied(plan, id, copy with
        {
            Masks = copy.Masks.Append(Manual(bounds, "手動補框")).ToArray()
        });
    }
    /// <summary>
    /// Masks are disabled rather than deleted, and only when they lie entirely inside the box,
    /// within 1e-9. Partly covered masks stay enabled.
    /// </summary>
    public static PdfPageArrangement RemoveEnclosed(PdfPageArrangement plan, int id, Box displayBox)
    {
        var page = Page(plan, id); var copy = page.Copied!;
        var box = OriginalBounds(displayBox, page.ClockwiseDegrees);
        bool Enclosed(PageTransferBounds other) => other.X + 1e-9 >= box.X && other.Y + 1e-9 >= box.Y &&
            other.X + other.Width <= box.X + box.Width + 1e-9 && other.Y + other.Height <= box.Y + box.Height + 1e-9;
        bool Affected(PageTransferMask m) => m.Enabled && Enclosed(m.Bounds);
        // Returns the same plan when no enabled mask is enclosed, so no replacement is made.
        if (!copy.Masks.Any(Affected)) return plan;
        return PageArrangementEditing.ReplaceCopied(plan, id, copy with
        {
            Masks = copy.Masks.Select(m => m.Enabled && Enclosed(m.Bounds) ? m with { Enabled = false } : m).ToArray()
        });
    }
    public static PdfPageArrangement ResolveIssues(PdfPageArrangement plan, int id, HashSet<string> ids, bool redact)
    {
        var copy = Page(plan, id).Copied!;
        // Every requested id must exist on the page, or the caller's view is stale and the whole
        // call fails.
        if (ids == null || ids.Any(value => !copy.Issues.Any(issue => issue.Id == value)))
            throw new InvalidDataException("待檢查項目已不存在，請重新載入。");
        // Already resolved issues among the ids are left untouched.
        var chosen = copy.Issues.Where(i => ids.Contains(i.Id) && i.Resolution == "pending").ToArray();
        if (chosen.Length == 0) return plan;
        var selected = chosen.Select(i => i.Id).ToHashSet(StringComparer.Ordinal);
        // Issue bounds are already in page coordinates, so redaction masks are built from them
        // without rotation.
        var masks = redact
            ? copy.Masks.Concat(chosen.Select(i => Manual(
                new Box(i.Bounds.X, i.Bounds.Y, i.Bounds.Width, i.Bounds.Height), "遮蔽待檢查範圍"))).ToArray()
            : copy.Masks;
        var issues = copy.Issues.Select(i => selected.Contains(i.Id)
            ? i with { Resolution = redact ? "regionRedacted" : "noRedaction" } : i).ToArray();
        return PageArrangementEditing.ReplaceCopied(plan, id, copy with { Masks = masks, Issues = issues });
    }
    public static PdfPageArrangement SetReviewed(PdfPageArrangement plan, int id, bool reviewed)
    {
        var copy = Page(plan, id).Copied!;
        // A page cannot be marked reviewed while any issue is pending; unmarking is always
        // allowed.
        if (reviewed && copy.Issues.Any(i => i.Resolution == "pending"))
            throw new InvalidOperationException("此貼入頁面仍有待檢查範圍，請先處理或整區遮蔽。");
        if (copy.Reviewed == reviewed) return plan;
        return PageArrangementEditing.ReplaceCopied(plan, id, copy with { Reviewed = reviewed });
    }
}
