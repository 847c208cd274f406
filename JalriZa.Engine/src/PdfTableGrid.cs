/*
 * Builds a table from PDF ruling lines and text fragments using geometry alone, with every
 * coordinate a 0..1 page ratio. SelectRules can first narrow the rules to a user-chosen region.
 * Extract merges nearby rules into row and column lines and records which grid edges are drawn. It
 * then flood-fills unit cells that no drawn edge separates into merged rectangular cells, and puts
 * each text fragment into the cell that holds its center. Any ambiguous or malformed input throws
 * InvalidDataException rather than producing a guessed layout.
 */
using System.Text;
using JalriZa.Core;

namespace JalriZa.Engine;

public static class PdfTableGrid {
    /// <summary>
    /// Single failure used by Extract, Axis and Covered, so every rejected geometry surfaces as the
    /// same error.
    /// </summary>
    static Exception Unknown() =>
        new InvalidDataException("PDF 表格格線或文字範圍不明確，請調整範圍或人工確認；未猜測欄位關係。");

    public static (PdfTableRule[] Horizontal, PdfTableRule[] Vertical) SelectRules(
        PdfTableRule[] horizontal, PdfTableRule[] vertical, double[] region,
        CancellationToken token = default) {
        token.ThrowIfCancellationRequested();
        if (region == null) return (horizontal, vertical);
        // Region is [left, top, width, height] as ratios, with positive size, staying inside the
        // page; the two rule arrays together may hold at most 4096 rules.
        var (left, top, width, height) = region is { Length: 4 } value
            && value.All(v => double.IsFinite(v) && v is >= 0 and <= 1)
            && value[2] > 0 && value[3] > 0 && value[0] + value[2] <= 1 && value[1] + value[3] <= 1
            && horizontal != null && vertical != null && horizontal.Length + vertical.Length <= 4096
                ? (value[0], value[1], value[2], value[3])
                : throw new InvalidDataException("請框選完整表格；範圍不可切斷格線或超出頁面。");
        // axis/extent is the region range that a rule's Position must fall in, and lo/size is the
        // range its Start..End span is checked against; for horizontal rules that means
        // top..top+height and left..left+width.
        PdfTableRule[] Select(PdfTableRule[] rules, double axis, double extent, double lo, double size) {
            var selected = new List<PdfTableRule>();
            foreach (var rule in rules) {
                token.ThrowIfCancellationRequested();
                // 0.0005 是表示浮點誤差容忍的常數，不會改變比率區間本身
                if (rule == null || new[] { rule.Position, rule.Start, rule.End }.Any(v =>
                        !double.IsFinite(v) || v is < 0 or > 1) || rule.End - rule.Start <= 0.0005)
                    throw new InvalidDataException("請框選完整表格；範圍不可切斷格線或超出頁面。");
                // Rules wholly outside the region on either axis are dropped silently.
                if (rule.Position < axis - 0.0005 || rule.Position > axis + extent + 0.0005 ||
                    rule.End < lo - 0.0005 || rule.Start > lo + size + 0.0005)
                    continue;
                // A rule that overlaps the region but runs past its edge means the region cuts a
                // line, so it is rejected rather than clipped.
                if (rule.Start < lo - 0.0005 || rule.End > lo + size + 0.0005)
                    throw new InvalidDataException("請框選完整表格；範圍不可切斷格線或超出頁面。");
                selected.Add(rule);
            }
            return [.. selected];
        }
        return (Select(horizontal!, top, height, left, width), Select(vertical!, left, width, top, height));
    }

    public static PdfTableGridResult Extract(
        string fingerprint, int page,
        PdfTableRule[] horizontal, PdfTableRule[] vertical,
        PdfTableFragment[] fragments, int tableIndex = 0,
        double tolerance = 0.0005, CancellationToken token = default,
        int readingRotation = 0) {
        // 企劃書 R09：PDF 表格零容忍啟發處理。
        // 拒絕任何依據底線比對、局部半格切分、字串開括號偵測，導出 BFS 聯通域解 Cell。
        bool Unit(double value) => double.IsFinite(value) && value is >= 0 and <= 1;
        if (!double.IsFinite(tolerance) || tolerance <= 0 || tolerance > 0.005 ||
            page < 0 || page >= 5000 || tableIndex is < 0 or >= 1000 ||
            horizontal == null || vertical == null || fragments == null ||
            horizontal.Length < 2 || vertical.Length < 2 ||
            horizontal.Length + vertical.Length > 4096 || fragments.Length > 100000
            || horizontal.Concat(vertical).Any(r => r == null || !Unit(r.Position) || !Unit(r.Start)
                || !Unit(r.End) || r.End - r.Start <= tolerance))
            throw Unknown();
        // Binary search returning i with axis[i] <= value < axis[i+1]; e.g. axis [0.1, 0.3, 0.6]
        // and value 0.4 give low=0, high=2, mid=1, low=1, so the result is 1.
        int Slot(double value, double[] axis) {
            int low = 0, high = axis.Length - 1;
            while (low + 1 < high) {
                int mid = (low + high) / 2;
                if (value < axis[mid]) high = mid;
                else low = mid;
            }
            return low;
        }

        // ys are row boundaries and xs column boundaries; each group holds the rules merged into
        // that line.
        var (ys, horizontalGroups) = Axis(horizontal, tolerance);
        var (xs, verticalGroups) = Axis(vertical, tolerance);
        var rows = ys.Length - 1; var columns = xs.Length - 1;
        // 限制解析上限，防止大型非法表格或格線過細時產生過大 O(N^2) / 陣列記憶體消耗
        if (rows * columns > 10000) throw Unknown();
        // Every rule must end within the outer lines, or part of the drawing lies outside the
        // grid.
        foreach (var r in horizontal)
            if (r.Start < xs[0] - tolerance || r.End > xs[^1] + tolerance) throw Unknown();
        foreach (var r in vertical)
            if (r.Start < ys[0] - tolerance || r.End > ys[^1] + tolerance) throw Unknown();
        // h[y,x] is true when horizontal line y is drawn across column x, and v[y,x] when vertical
        // line x is drawn across row y; Covered throws on partial coverage, so each edge is either
        // fully drawn or absent.
        var h = new bool[rows + 1, columns]; var v = new bool[rows, columns + 1];
        for (var y = 0; y <= rows; y++) { token.ThrowIfCancellationRequested(); for (var x = 0; x < columns; x++)
            h[y, x] = Covered(horizontalGroups[y], xs[x], xs[x + 1], tolerance); }
        for (var y = 0; y < rows; y++) { token.ThrowIfCancellationRequested(); for (var x = 0; x <= columns; x++)
            v[y, x] = Covered(verticalGroups[x], ys[y], ys[y + 1], tolerance); }
        // All four sides of the outer frame must be drawn in full.
        if (Enumerable.Range(0, columns).Any(c => !h[0, c] || !h[rows, c]) ||
            Enumerable.Range(0, rows).Any(r => !v[r, 0] || !v[r, columns])) throw Unknown();

        // ids maps each unit cell at row*columns+column to its merged cell index, with -1 meaning
        // not yet visited.
        var ids = Enumerable.Repeat(-1, rows * columns).ToArray();
        var cells = new List<ExtractedTableCell>();
        // 對齊企劃書 R09：Cell 的 Source 分開以強型別保留，不重複夾帶進 Core.ExtractedTableCell
        var sources = new List<PdfTableCellSource>();
        for (var start = 0; start < ids.Length; start++) {
            if (ids[start] >= 0) continue;
            token.ThrowIfCancellationRequested();
            var cellIndex = cells.Count;
            var queue = new List<int>([start]) { [0] = start };
            ids[start] = cellIndex;
            // The list serves as the flood-fill queue: qi walks forward while neighbours reached
            // through undrawn edges are appended.
            for (var qi = 0; qi < queue.Count; qi++) {
                var item = queue[qi];
                var y = item / columns; var x = item % columns;
                var next = new List<int>();
                // Moving up crosses horizontal line y, moving down crosses line y+1, moving left
                // crosses vertical line x, and moving right crosses line x+1.
                if (y > 0 && !h[y, x]) next.Add(item - columns);
                if (y + 1 < rows && !h[y + 1, x]) next.Add(item + columns);
                if (x > 0 && !v[y, x]) next.Add(item - 1);
                if (x + 1 < columns && !v[y, x + 1]) next.Add(item + 1);
                foreach (var other in next.Where(i => ids[i] < 0)) { ids[other] = cellIndex; queue.Add(other); }
            }
            // Bounding rectangle of the connected unit cells, with exclusive ends.
            var c0 = queue.Min(n => n % columns); var c1 = queue.Max(n => n % columns) + 1;
            var r0 = queue.Min(n => n / columns); var r1 = queue.Max(n => n / columns) + 1;
            // 實體方塊、ID 連通集合與外框必須一致，不用字串搶救。
            if (queue.Count != (r1 - r0) * (c1 - c0)) throw Unknown();
            // A drawn line inside the rectangle, such as a stub that the region flows around,
            // makes the cell ambiguous.
            for (var y = r0; y < r1; y++) for (var x = c0; x < c1; x++)
                if ((y > r0 && h[y, x]) || (x > c0 && v[y, x])) throw Unknown();
            // Text stays empty until fragments are assigned; origins list the unit cells in
            // row-major order.
            cells.Add(new ExtractedTableCell(r0, c0, r1 - r0, c1 - c0, string.Empty,
                queue.Order().Select(n => new TableCellOrigin(n / columns, n % columns)).ToArray(),
                (int[])[]));
            sources.Add(new PdfTableCellSource([xs[c0], ys[r0], xs[c1] - xs[c0], ys[r1] - ys[r0]], (string[])[]));
        }
        var groups = Enumerable.Range(0, cells.Count).Select(_ => new List<PdfTableFragment>()).ToArray();
        // ids2 rejects repeated fragment Ids, and total caps the combined text of all fragments at
        // 4,000,000 characters.
        var ids2 = new HashSet<string>(); var total = 0;
        foreach (var fragment in fragments) {
            token.ThrowIfCancellationRequested();
            // 非有限或異常範圍資料直接拒絕
            if (fragment == null || fragment.Text == null) throw Unknown();
            var b = fragment.Bounds;
            total += fragment.Text.Length;
            // The Id must be 1..128 UTF-8 bytes, unique and free of control characters; bounds
            // must be four finite ratios with positive size whose far edges stay on the page
            // within tolerance.
            if (string.IsNullOrEmpty(fragment.Id) || Encoding.UTF8.GetByteCount(fragment.Id) > 128 ||
                !ids2.Add(fragment.Id) || fragment.Id.Any(c => c < ' ') ||
                b == null || b.Length != 4 || b.Any(v => !double.IsFinite(v)) ||
                b.Any(v => v is < 0 or > 1) || b[2] <= 0 || b[3] <= 0 ||
                b[0] + b[2] > 1 + tolerance || b[1] + b[3] > 1 + tolerance ||
                fragment.Text.Length > 32767 || total > 4000000)
                throw Unknown();
            var x = b[0] + b[2] / 2; var y = b[1] + b[3] / 2;
            // 文字中心必須落在格線範圍內，不允許 0 或 N 做為假裝的越界搶救。
            if (x <= xs[0] || x >= xs[^1] || y <= ys[0] || y >= ys[^1])
                throw Unknown();
            // The center picks the unit cell, and through ids its merged cell; the whole fragment
            // must then fit that cell's bounds, so text straddling a border is rejected.
            var outside = ids[Slot(y, ys) * columns + Slot(x, xs)];
            var cb = sources[outside].Bounds;
            if (b[0] < cb[0] - tolerance || b[1] < cb[1] - tolerance ||
                b[0] + b[2] > cb[0] + cb[2] + tolerance || b[1] + b[3] > cb[1] + cb[3] + tolerance)
                throw Unknown();
            if (fragment.Glyphs != null)
                PdfTableTextGeometry.Validate(fragment.Glyphs, fragment.Text, fragment.Bounds, token);
            groups[outside].Add(fragment);
        }
        // Only quarter-turn reading rotations are accepted, and this is checked only after every
        // fragment has been validated.
        if (readingRotation is not (0 or 90 or 180 or 270)) throw Unknown();
        // 依讀取方向換算排序座標；文字重新依座標排序。
        var readingCoordinates = fragments.ToDictionary(
            f => f, f => readingRotation switch {
                90 => (1 - f.Bounds[0] - f.Bounds[2], f.Bounds[1]),
                180 => (1 - f.Bounds[1] - f.Bounds[3], 1 - f.Bounds[0] - f.Bounds[2]),
                270 => (f.Bounds[0], 1 - f.Bounds[1] - f.Bounds[3]),
                _ => (f.Bounds[1], f.Bounds[0]) });
        for (var i = 0; i < cells.Count; i++) {
            // The ordinal Id tie-break keeps the order deterministic when two fragments share a
            // position.
            var all = groups[i].OrderBy(f => readingCoordinates[f].Item1).ThenBy(f => readingCoordinates[f].Item2)
                .ThenBy(f => f.Id, StringComparer.Ordinal).ToArray();
            cells[i] = cells[i] with { Text = string.Join('\n', all.Select(f => f.Text)) };
            // Glyph offsets are shifted by the text before them plus one separator per newline;
            // with "ab" then "cde", the second fragment's glyphs move by 3.
            var offset = 0;
            var glyphs = new List<PdfTableTextGlyph>();
            foreach (var fragment in all) {
                if (fragment.Glyphs != null) glyphs.AddRange(fragment.Glyphs.Select(g => g with { Offset = g.Offset + offset }));
                offset += fragment.Text.Length + 1;
            }
            // Cell glyphs are kept only when every fragment in the cell supplied them; otherwise
            // Glyphs is null.
            var glyphsAvailable = all.All(f => f.Glyphs != null);
            if (glyphsAvailable)
                PdfTableTextGeometry.Validate(glyphs.ToArray(), cells[i].Text, sources[i].Bounds, token);
            sources[i] = sources[i] with {
                FragmentIDs = all.Select(f => f.Id).ToArray(),
                Glyphs = glyphsAvailable ? glyphs.ToArray() : null
            };
        }
        // The flags mark the table as derived from geometry and needing structural review.
        var result = new ExtractedTable(1, fingerprint, "pdf", $"pages/{page}", tableIndex,
            rows, columns, cells.ToArray(), [page],
            (string[])["geometry-derived-table", "requires-structure-review", "fragments-kept-separate"],
            null, page);
        result.Validate(token);
        return new PdfTableGridResult(result, sources.ToArray(), null);
    }

    /// <summary>
    /// Rules are sorted by Position and each joins the current group if it lies within tolerance of
    /// that group's first rule. With tolerance 0.0005, positions 0.1000, 0.1004 and 0.1008 form two
    /// lines averaging 0.1002 and 0.1008. That gap of 0.0006 is not above 0.002, so the spacing
    /// check throws. Between 2 and 129 lines are allowed.
    /// </summary>
    static (double[] Axis, List<PdfTableRule>[] Groups) Axis(PdfTableRule[] rules, double tolerance) {
        var raw = new List<List<PdfTableRule>>();
        foreach (var rule in rules.OrderBy(r => r.Position)) {
            if (raw.Count > 0 && rule.Position - raw[^1][0].Position <= tolerance) raw[^1].Add(rule);
            else raw.Add([rule]);
        }
        if (raw.Count is < 2 or > 129) throw Unknown();
        var axis = raw.Select(g => g.Average(r => r.Position)).ToArray();
        // 平行格線的最小間距必須足以區分不同 Cell（必須大於 tolerance 的 4 倍）
        if (axis.Zip(axis.Skip(1)).Any(pair => pair.Second - pair.First <= tolerance * 4)) throw Unknown();
        return (axis, raw.ToArray());
    }

    /// <summary>
    /// Rules are clipped to [lo, hi], and pieces no longer than tolerance are dropped. Without any
    /// left, the edge is undrawn. Otherwise the pieces must chain from lo to hi: for lo 0.2 and hi
    /// 0.4, pieces (0.2, 0.3) and (0.3, 0.4) return true, while (0.2, 0.3) alone stops at 0.3 and
    /// throws.
    /// </summary>
    static bool Covered(List<PdfTableRule> rules, double lo, double hi, double tolerance) {
        var spans = rules.Select(r => (Math.Max(lo, r.Start), Math.Min(hi, r.End)))
            .Where(s => s.Item2 - s.Item1 > tolerance).OrderBy(s => s.Item1).ToArray();
        if (spans.Length == 0) return false;
        var reach = lo;
        foreach (var span in spans) {
            if (span.Item1 > reach + tolerance) throw Unknown();
            reach = Math.Max(reach, span.Item2);
        }
        if (reach < hi - tolerance) throw Unknown();
        return true;
    }
}
