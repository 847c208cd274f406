/*
 * Filters review annotations for export, creates and edits them from pointer gestures, picks which
 * analyzed page to show next, and moves or resizes drawn shapes. Bounds turns a page transform
 * into a page box. Place clamps gesture points into that box, and the transform helpers keep
 * shapes inside it. Every item that Place, Edit, Move and Resize return passes
 * PdfMarkupItem.Validate. Invalid input throws InvalidDataException rather than being silently
 * corrected.
 */
using System.IO;

namespace JalriZa.Core;

public sealed record PdfReviewExportPolicy(bool IncludeComments = true, bool IncludeAuthors = false)
{
    /// <summary>
    /// When IncludeComments is false, "note" items are dropped and Contents is cleared on the rest.
    /// Author is kept only with IncludeAuthors. Rect, Quad, Color and each stroke are copied into
    /// new arrays, so changing an exported item leaves the source untouched.
    /// </summary>
    public PdfMarkupItem[] Items(PdfMarkupItem[] source) => source.Where(i => IncludeComments || i.Kind != "note").Select(i => i with
    { Contents = IncludeComments ? i.Contents : null, Author = IncludeAuthors ? i.Author : null, Rect = [.. i.Rect], Quad = i.Quad is null ? null : [.. i.Quad], Color = [.. i.Color], Strokes = i.Strokes?.Select(p => p.ToArray()).ToArray() }).ToArray();
}

public static class PdfReviewInteraction
{
    public static string[] Kinds => ["highlight", "underline", "strikeout", "note", "rectangle", "ink", "stamp"];
    /// <summary>
    /// Unknown kinds fall back to a generic label instead of throwing.
    /// </summary>
    public static string Title(string kind) => kind switch
    {
        "highlight" => "螢光筆",
        "underline" => "底線",
        "strikeout" => "刪除線",
        "note" => "便箋",
        "rectangle" => "框線",
        "ink" => "手寫",
        "stamp" => "印章",
        _ => "其他批註"
    };
    /// <summary>
    /// Unknown stamp names fall back to the generic stamp label.
    /// </summary>
    public static string StampTitle(string stamp) => stamp switch
    {
        "draft" => "草稿",
        "approved" => "已核准",
        "confidential" => "機密",
        "review" => "待審閱",
        "custom" => "自訂文字",
        _ => "印章"
    };
    /// <summary>
    /// Blank or whitespace-only text becomes null, so it reads as "no text".
    /// </summary>
    public static string? OptionalText(string text) => string.IsNullOrWhiteSpace(text) ? null : text;
    /// <summary>
    /// Inverts the affine transform [a,b,c,d,e,f], where x = a·u + c·v + e and y = b·u + d·v + f.
    /// For example, m = [2,0,0,2,10,20] with (14,30) gives tx = 4, ty = 10, determinant 4, so the
    /// result is (2,5).
    /// </summary>
    public static (double X, double Y) Unmap(double[] m, double x, double y)
    {
        if (m.Length != 6 || m.Any(v => !double.IsFinite(v)) || !double.IsFinite(x) || !double.IsFinite(y)) throw new InvalidDataException("頁面座標無效。");
        var d = m[0] * m[3] - m[1] * m[2];
        // A zero determinant means the transform squashes the plane onto a line, so it has no
        // inverse.
        if (!double.IsFinite(d) || d == 0) throw new InvalidDataException("無法轉換頁面座標。");
        var tx = x - m[4]; var ty = y - m[5];
        var result = ((tx * m[3] - ty * m[2]) / d, (ty * m[0] - tx * m[1]) / d);
        if (!double.IsFinite(result.Item1) || !double.IsFinite(result.Item2)) throw new InvalidDataException("頁面座標無效。");
        return result;
    }
    /// <summary>
    /// Returns the smaller of the two axis lengths after scaling by the page size. For example,
    /// transform [2,0,0,3,…] with width 100 and height 50 gives scaleX 200 and scaleY 150, so the
    /// result is 150.
    /// </summary>
    public static double DisplayScale(double[] transform, double width, double height)
    {
        if (transform.Length != 6 || transform.Any(v => !double.IsFinite(v)) || !double.IsFinite(width) || !double.IsFinite(height) || width <= 0 || height <= 0) throw new InvalidDataException("頁面縮放無效。");
        // The result is discarded; the call only makes a non-invertible transform throw here.
        Unmap(transform, 0, 0);
        var scaleX = Math.Sqrt(Math.Pow(transform[0] * width, 2) + Math.Pow(transform[1] * height, 2));
        var scaleY = Math.Sqrt(Math.Pow(transform[2] * width, 2) + Math.Pow(transform[3] * height, 2));
        var scale = Math.Min(scaleX, scaleY);
        if (!double.IsFinite(scale) || scale <= 0) throw new InvalidDataException("頁面縮放無效。");
        return scale;
    }
    /// <summary>
    /// Maps the corners of the unit square back through m and returns their axis-aligned box as
    /// [minX, minY, maxX, maxY]. Rotated or skewed transforms still yield an upright box.
    /// </summary>
    public static double[] Bounds(double[] m)
    {
        var corners = new[] { Unmap(m, 0, 0), Unmap(m, 0, 1), Unmap(m, 1, 0), Unmap(m, 1, 1) };
        return [corners.Min(v => v.X), corners.Min(v => v.Y), corners.Max(v => v.X), corners.Max(v => v.Y)];
    }
    /// <summary>
    /// Only note, rectangle, ink and stamp are created here. Points are x,y pairs, and bounds is
    /// [minX, minY, maxX, maxY].
    /// </summary>
    public static PdfMarkupItem Place(string kind, int page, double[] points, double[] bounds, double[] color, double opacity, double width, string? contents, string author, string stamp = "review", string? stampText = null, double[]? stampSize = null)
    {
        if (kind is not ("note" or "rectangle" or "ink" or "stamp") || bounds.Length != 4 || bounds.Any(v => !double.IsFinite(v) || Math.Abs(v) > 1e9) || bounds[2] <= bounds[0] || bounds[3] <= bounds[1] || points.Length is < 2 or > 16384 || points.Length % 2 != 0 || points.Any(v => !double.IsFinite(v)) || !double.IsFinite(width) || width < .25 || width > 12) throw new InvalidDataException("批註手勢或頁面範圍無效。");
        // Ink points are pulled in by half the stroke width, so the drawn stroke edge stays inside
        // bounds. For example, width 4 on bounds [0,0,100,100] clamps x to [2,98].
        var p = points.ToArray(); var inset = kind == "ink" ? width / 2 : 0;
        if (bounds[2] - bounds[0] <= 2 * inset || bounds[3] - bounds[1] <= 2 * inset) throw new InvalidDataException("頁面太小，無法放置批註。");
        // Even indices are x and use bounds[0]/bounds[2]; odd indices are y and use
        // bounds[1]/bounds[3].
        for (var i = 0; i < p.Length; i++) p[i] = Math.Clamp(p[i], bounds[i % 2] + inset, bounds[i % 2 + 2] - inset);
        // Notes and stamps are centred on the first point. Rectangles span the first to the last
        // point. Ink takes the points' bounding box, widened by the inset.
        double[] rect;
        if (kind is "note" or "stamp")
        {
            var size = stampSize ?? [160, 36];
            // The size check runs for notes too, though a note always ends up 24 by 24.
            if (size.Length != 2 || size.Any(v => !double.IsFinite(v) || v > 2000) || size[0] < 48 || size[1] < 18) throw new InvalidDataException("印章尺寸無效。");
            var initialWidth = kind == "note" ? 24 : Math.Min(size[0], bounds[2] - bounds[0]);
            var initialHeight = kind == "note" ? 24 : Math.Min(size[1], bounds[3] - bounds[1]);
            if (initialWidth > bounds[2] - bounds[0] || initialHeight > bounds[3] - bounds[1]) throw new InvalidDataException("頁面太小，無法放置便箋。");
            // For example, a 160×36 stamp at (10,10) on bounds [0,0,600,800] gives left =
            // clamp(-70, 0, 440) = 0 and top = 0, so the rect is [0,0,160,36].
            var left = Math.Clamp(p[0] - initialWidth / 2, bounds[0], bounds[2] - initialWidth);
            var top = Math.Clamp(p[1] - initialHeight / 2, bounds[1], bounds[3] - initialHeight);
            rect = [left, top, left + initialWidth, top + initialHeight];
        }
        else if (kind == "rectangle")
        {
            rect = [Math.Min(p[0], p[^2]), Math.Min(p[1], p[^1]), Math.Max(p[0], p[^2]), Math.Max(p[1], p[^1])];
            // The rectangle must be at least max(2, width) on each side; otherwise it is rejected
            // as a tap rather than a drag.
            if (rect[2] - rect[0] < Math.Max(2, width) || rect[3] - rect[1] < Math.Max(2, width)) throw new InvalidDataException("請拖曳拉出較大的框線範圍。");
        }
        else
        { var xs = p.Where((_, i) => i % 2 == 0).ToArray(); var ys = p.Where((_, i) => i % 2 != 0).ToArray(); rect = [xs.Min() - inset, ys.Min() - inset, xs.Max() + inset, ys.Max() + inset]; }
        // A new GUID identifies each item. A note with no contents gets default text, and ink
        // keeps its clamped points as a single stroke. The stamp name is set only for stamps, and
        // the stamp text only for custom stamps.
        var item = new PdfMarkupItem(Guid.NewGuid().ToString(), page, kind, rect, color.ToArray(), opacity, width, null, kind == "note" ? (contents ?? "新便箋") : contents, author, kind == "ink" ? [p] : null, kind == "stamp" ? stamp : null, null, kind == "stamp" && stamp == "custom" ? stampText : null);
        item.Validate(); return item;
    }
    public static PdfMarkupItem Edit(PdfMarkupItem item, string textKind, double[] color, double opacity, double width, string? contents, string author, string? stamp, bool editContent, string? stampText = null)
    {
        // The kind switches only between the three text markups, and only when the item is not a
        // review shape. Color is always copied, and opacity and width are always replaced.
        item.Validate(); var updated = item with { Kind = item.IsReviewShape || textKind is not ("highlight" or "underline" or "strikeout") ? item.Kind : textKind, Color = color.ToArray(), Opacity = opacity, Width = width };
        // For a stamp, a non-null stamp replaces the old one. Switching to "custom" keeps the old
        // text when stampText is null, and any other stamp clears it. A null stamp leaves both as
        // they were.
        if (editContent) updated = updated with { Contents = contents, Author = author, Stamp = item.Kind == "stamp" && stamp is not null ? stamp : item.Stamp, StampText = item.Kind == "stamp" && stamp is not null ? (stamp == "custom" ? stampText ?? item.StampText : null) : item.StampText };
        // A changed width alters the ink's padding, so the rect is rebuilt from all stroke points
        // plus half the new width.
        if (updated.Kind == "ink")
        {
            var points = updated.Strokes!.SelectMany(v => v).ToArray(); var xs = points.Where((_, i) => i % 2 == 0).ToArray(); var ys = points.Where((_, i) => i % 2 != 0).ToArray();
            updated = updated with { Rect = [xs.Min() - width / 2, ys.Min() - width / 2, xs.Max() + width / 2, ys.Max() + width / 2] };
        }
        updated.Validate(); return updated;
    }
}

public static class PdfReviewNavigation
{
    /// <summary>
    /// A page counts as having a result once analysis produced anything, including a pending retry.
    /// </summary>
    public static bool HasResult(PageState page) => page.Analyzed || page.NeedsRetry || page.Issue is not null || page.Issues?.Count > 0 || page.Masks.Count > 0 || page.Lines?.Count > 0;

    private static bool AwaitingReview(PageState page) => !page.Removed && !page.Reviewed && HasResult(page);

    /// <summary>
    /// Scans forward from current and wraps around, checking current itself last. For example, with
    /// 5 pages and current 3 the order is 4, 0, 1, 2, 3. Returns null when no page awaits review.
    /// </summary>
    public static int? Next(Job job, int current)
    {
        for (var step = 1; step <= job.Pages.Count; step++)
        {
            var candidate = (current + step) % job.Pages.Count;
            if (AwaitingReview(job.Pages[candidate])) return candidate;
        }
        return null;
    }

    /// <summary>
    /// Opens on the stored page if it awaits review. It also stays there when every page is already
    /// removed, reviewed or analyzed; otherwise it jumps to the next page awaiting review.
    /// </summary>
    public static int OnOpen(Job job)
    {
        var current = Math.Clamp(job.CurrentPage, 0, job.Pages.Count - 1);
        if (AwaitingReview(job.Pages[current])) return current;
        if (job.Pages.All(p => p.Removed || p.Reviewed || HasResult(p))) return current;
        return Next(job, current) ?? current;
    }

    public static int AfterAnalysis(Job job, IReadOnlyList<int> selection, int current)
    {
        // Pages that need a retry take priority. The first one in selection order wins, and -1
        // marks "none".
        var retry = selection.FirstOrDefault(i => !job.Pages[i].Removed && AnalysisSelection.NeedsRetry(job.Pages[i]), -1);
        if (retry >= 0) return retry;
        if (selection.Contains(current) && AwaitingReview(job.Pages[current])) return current;
        // Prefers staying on the current page, then the first selected page awaiting review, then
        // current unchanged.
        return selection.FirstOrDefault(i => AwaitingReview(job.Pages[i]), current);
    }
}

/// <summary>Pointer gestures may only move/resize drawn review shapes, within page bounds.</summary>
public static class PdfReviewTransform
{
    public static PdfMarkupItem Move(PdfMarkupItem item, double dx, double dy, double[] bounds)
    {
        Validate(item, bounds);
        if (!double.IsFinite(dx) || !double.IsFinite(dy)) throw Invalid();
        // The offsets are clamped so the whole rect stays in bounds. For example, rect
        // [10,10,50,30] in [0,0,100,100] with dx = -20 gives tx = clamp(-20, -10, 50) = -10.
        var r = item.Rect; var tx = Math.Clamp(dx, bounds[0] - r[0], bounds[2] - r[2]); var ty = Math.Clamp(dy, bounds[1] - r[1], bounds[3] - r[3]);
        var moved = Copy(item);
        // Even when nothing moves, a deep copy is returned, never the input instance.
        if (tx == 0 && ty == 0) return moved;
        moved = moved with { Rect = [r[0] + tx, r[1] + ty, r[2] + tx, r[3] + ty] };
        // Even stroke values shift by tx and odd values by ty.
        moved = moved with { Strokes = item.Strokes?.Select(path => path.Select((v, i) => v + (i % 2 == 0 ? tx : ty)).ToArray()).ToArray() };
        moved.Validate(); return moved;
    }
    public static PdfMarkupItem Resize(PdfMarkupItem item, int corner, double x, double y, double[] bounds)
    {
        Validate(item, bounds);
        if (item.Kind == "note" || corner is < 0 or > 3 || !double.IsFinite(x) || !double.IsFinite(y)) throw Invalid();
        // Corner 0 moves the min-x and min-y edges, 1 moves max-x and min-y, 2 moves max-x and
        // max-y, and 3 moves min-x and max-y.
        var moveLeft = corner is 0 or 3; var moveTop = corner < 2;
        // The stamp minimum matches the smallest size Place accepts. Other shapes must stay at
        // least max(2, width) on each side.
        var r = item.Rect; var minimum = item.Kind == "stamp" ? new[] { 48.0, 18.0 } : new[] { Math.Max(2, item.Width), Math.Max(2, item.Width) };
        var target = r.ToArray();
        for (var axis = 0; axis < 2; axis++)
        {
            var moving = axis == 0 ? moveLeft : moveTop; var v = axis == 0 ? x : y; var anchor = moving ? r[axis + 2] : r[axis];
            // Throws if there is less than the minimum room between the fixed edge and the page
            // edge on the moving side.
            if ((moving ? anchor - bounds[axis] : bounds[axis + 2] - anchor) < minimum[axis]) throw Invalid();
            // The moving edge is clamped between the page edge and the fixed edge offset by the
            // minimum. For example, dragging corner 2 of [10,10,50,30] to x = 5 with width 1 gives
            // 12.
            if (moving) target[axis] = Math.Clamp(v, bounds[axis], anchor - minimum[axis]); else target[axis + 2] = Math.Clamp(v, anchor + minimum[axis], bounds[axis + 2]);
        }
        var updated = Copy(item);
        if (target.SequenceEqual(r)) return updated;
        updated = updated with { Rect = target };
        if (item.Strokes is { } paths)
        {
            var inset = item.Width / 2;
            var mapped = paths.Select(path => path.Select((v, i) =>
            {
                // Each point keeps its relative place within the rect minus the inset. A span of
                // almost zero collapses to the new centre instead of dividing by zero.
                var axis = i % 2; var oldSpan = r[axis + 2] - r[axis] - 2 * inset; if (oldSpan <= 1e-9) return (target[axis] + target[axis + 2]) / 2;
                var t = Math.Clamp((v - r[axis] - inset) / oldSpan, 0, 1); return target[axis] + inset + t * (target[axis + 2] - target[axis] - 2 * inset);
            }).ToArray()).ToArray();
            var values = mapped.SelectMany(p => p).ToArray(); var xs = values.Where((_, i) => i % 2 == 0).ToArray(); var ys = values.Where((_, i) => i % 2 != 0).ToArray();
            // The rect is recomputed from the mapped strokes, so it can come out tighter than the
            // dragged target.
            updated = updated with { Strokes = mapped, Rect = [xs.Min() - inset, ys.Min() - inset, xs.Max() + inset, ys.Max() + inset] };
        }
        updated.Validate(); return updated;
    }
    private static PdfMarkupItem Copy(PdfMarkupItem item) => item with
    { Rect = [.. item.Rect], Quad = item.Quad is null ? null : [.. item.Quad], Color = [.. item.Color], Strokes = item.Strokes?.Select(p => p.ToArray()).ToArray() };
    private static void Validate(PdfMarkupItem item, double[] bounds)
    {
        // Besides the item's own checks, the item must be a review shape, and its rect must
        // already lie within valid, finite bounds.
        item.Validate(); if (!item.IsReviewShape || bounds.Length != 4 || bounds.Any(v => !double.IsFinite(v) || Math.Abs(v) > 1e9) || bounds[2] <= bounds[0] || bounds[3] <= bounds[1] || item.Rect[0] < bounds[0] || item.Rect[1] < bounds[1] || item.Rect[2] > bounds[2] || item.Rect[3] > bounds[3]) throw Invalid();
    }
    private static InvalidDataException Invalid() => new("此批註無法移動或縮放；請確認類型、頁面及範圍。");
}
