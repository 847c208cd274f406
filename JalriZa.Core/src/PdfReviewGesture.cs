/*
 * Tracks one pointer gesture on a single page and collects its clamped points for a note,
 * rectangle, ink stroke or stamp. Both the constructor and every build send the data through
 * PdfReviewInteraction.Place, so invalid settings never produce an item. Append changes the points
 * according to the kind. Preview builds a trial item and Complete builds the final one. Complete,
 * Cancel, or any failure in Append ends the gesture for good. Hit is a separate lookup that finds
 * the newest item under a point.
 */
namespace JalriZa.Core;

/// <summary>一筆進行中的手勢；座標已夾緊在頁面內，每筆手寫最多 16 384 個座標值。</summary>
public sealed class PdfReviewGesture
{
    /// <summary>
    /// Made once per gesture, so every preview and the completed item share the same Id.
    /// </summary>
    private readonly string id = Guid.NewGuid().ToString();
    private readonly string kind, author, stamp, stampText, contents;
    private readonly double[] bounds, color, stampSize;
    private readonly double opacity, width;
    private readonly List<double> points = new();
    private bool active = true;
    public int Page { get; }
    public bool Active => active;
    /// <summary>
    /// Points are stored as flat x, y pairs, so the count is half the list length.
    /// </summary>
    public int PointCount => points.Count / 2;

    public PdfReviewGesture(string kind, int page, double x, double y, double[] bounds, double[] color,
                            double opacity, double width, string contents, string author,
                            string stamp = "review", string? stampText = null, double[]? stampSize = null)
    {
        if (kind is not "note" and not "rectangle" and not "ink" and not "stamp")
            throw new InvalidDataException("請選擇新增批註工具。");
        // 先讓既有規則驗證顏色、不透明度、作者與標示；失敗就不建立手勢。
        PdfReviewInteraction.Place(kind == "rectangle" ? "ink" : kind, page, new[] { x, y }, bounds, color,
                                    opacity, width, contents, author, stamp, stampText, stampSize);
        this.kind = kind;
        Page = page;
        // The arrays are copied, so later changes to the caller's arrays do not alter this
        // gesture.
        this.bounds = bounds.ToArray();
        this.color = color.ToArray();
        this.opacity = opacity;
        this.width = width;
        this.contents = contents;
        this.author = author;
        this.stamp = stamp;
        this.stampText = stampText;
        this.stampSize = stampSize?.ToArray();
        var clamped = Clamp(x, y);
        points.AddRange([clamped.x, clamped.y]);
    }

    private (double x, double y) Clamp(double x, double y)
    {
        if (!double.IsFinite(x) || !double.IsFinite(y)) throw new InvalidDataException("批註座標無效。");
        // Ink is pulled in by half the line width so the whole stroke stays inside the page.
        // Example: bounds 0, 0, 612, 792 with width 4 keeps x within 2 to 610.
        var inset = kind == "ink" ? width / 2 : 0;
        return (Math.Clamp(x, bounds[0] + inset, bounds[2] - inset),
                Math.Clamp(y, bounds[1] + inset, bounds[3] - inset));
    }

    /// <summary>手寫只在離上一個夾緊點至少 0.4 個 PDF 點時追加。</summary>
    public void Append(double x, double y, double minimumDistance = .4)
    {
        // After Complete or Cancel, further moves are ignored.
        if (!active) return;
        try
        {
            if (!double.IsFinite(minimumDistance) || minimumDistance < 0) throw new InvalidDataException("手寫間距無效。");
            var point = Clamp(x, y);
            if (kind == "ink")
            {
                var dx = point.x - points[^2];
                var dy = point.y - points[^1];
                // Moves shorter than the minimum distance are dropped. Example: from (10, 10) to
                // (10.3, 10) is 0.3 points, below the default of 0.4, so no point is added.
                if ((dx == 0 && dy == 0) || Math.Sqrt(dx * dx + dy * dy) < minimumDistance) return;
                // 16 384 is the limit on stored values, so a stroke holds at most 8 192 points.
                if (points.Count >= 16_384)
                    throw new InvalidDataException("這筆手寫已達上限，請分成較短的筆畫；既有批註仍保留。");
                points.AddRange([point.x, point.y]);
            }
            else if (kind == "rectangle")
            {
                // The first move adds the opposite corner; later moves overwrite it, so a
                // rectangle always keeps exactly two corners.
                if (points.Count == 2) points.AddRange([point.x, point.y]);
                else { points[2] = point.x; points[3] = point.y; }
            }
            else { points[0] = point.x; points[1] = point.y; }
        }
        catch
        {
            // Any failure ends the gesture before the exception is rethrown, so a half-built
            // stroke cannot continue.
            Cancel();
            throw;
        }
    }

    private PdfMarkupItem Build() => PdfReviewInteraction.Place(kind, Page, points.ToArray(), bounds, color,
        opacity, width, contents, author, stamp, stampText, stampSize) with { Id = id };

    /// <summary>尚未鬆手時的有效預覽；絕不寫檔。夾緊暫時讓一筆手寫不到兩點時沒有預覽。</summary>
    public PdfMarkupItem? Preview
    {
        get
        {
            if (!active) return null;
            // Only validation failures become null; any other exception still reaches the caller.
            try { return Build(); } catch (InvalidDataException) { return null; }
        }
    }

    public PdfMarkupItem? Complete()
    {
        if (!active) return null;
        // The finally block ends the gesture even when Build throws, so Complete can succeed or
        // fail only once.
        try { return Build(); }
        finally { Cancel(); }
    }

    public void Cancel()
    {
        active = false;
        points.Clear();
    }

    /// <summary>滑鼠/筆的命中測試會加上容差，方便點到細線；同一點選最近新增的批註。</summary>
    public static string? Hit(IEnumerable<PdfMarkupItem> items, int page, double x, double y, double tolerance)
    {
        // Non-finite input or a negative tolerance means no hit rather than an exception.
        if (!double.IsFinite(x) || !double.IsFinite(y) || !double.IsFinite(tolerance) || tolerance < 0) return null;
        // Items are scanned from last to first, so where rectangles overlap the newest one is
        // chosen. Rect is read as left, bottom, right, top, each widened by the tolerance.
        return items.Reverse().FirstOrDefault(i => i.Page == page && x >= i.Rect[0] - tolerance &&
            x <= i.Rect[2] + tolerance && y >= i.Rect[1] - tolerance && y <= i.Rect[3] + tolerance)?.Id;
    }
}
