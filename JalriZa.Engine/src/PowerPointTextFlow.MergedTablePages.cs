/*
 * Resolves DrawingML table fills and borders from direct properties or theme format-scheme
 * references, folds table columns or rows whose merge ownership never differs, and splits a merged
 * table across several slide copies. Both collapse methods build an owner grid from TableAnchors,
 * mark the indices where some neighbouring owner changes, call PreserveTableBands before changing
 * anything, sum widths or heights into each surviving line, and carry the folded edge border over
 * before removing the rest. MergedTablePages cuts rows into bands that no merged cell crosses. It
 * measures each band's minimum and complete text heights through Flow objects and fills pages
 * through the local NewTable, which shares pageRows, used and page with the loop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;

namespace JalriZa.Engine;

internal sealed partial class PowerPointTextFlow
{
    /// <summary>
    /// A direct element wins and is copied. Otherwise the reference's idx selects a theme style:
    /// idx 3 as fill picks fillStyleLst item 2, idx 1002 picks bgFillStyleLst item 1, and idx 2 as
    /// line picks lnStyleLst item 1.
    /// </summary>
    private XElement TableStylePaint(XElement direct, XElement reference, string part, bool line)
    {
        if (direct is not null)
        { var copy = new XElement(direct); RebindTableImages(copy, direct, part); return copy; }
        if (reference is null) return null;
        if (!int.TryParse(Attr(reference, "idx"), out var idx) || idx < 0)
            throw Unsupported("交錯欄主題樣式索引無效");
        // Index 0 means no paint, wrapped in a:ln when a line is wanted.
        if (idx == 0) return line ? new XElement(A + "ln", new XElement(A + "noFill")) : new XElement(A + "noFill");
        var layout = Related(part, "slideLayout");
        var master = layout is null ? null : Related(layout, "slideMaster");
        // The theme is looked up in order: an override on the part, then on the layout, then the
        // master's theme.
        var theme = Related(part, "themeOverride") ?? (layout is null ? null : Related(layout, "themeOverride")) ?? (master is null ? null : Related(master, "theme"));
        XElement[] styles = theme is null || documents.GetValueOrDefault(theme)?.Descendants(A + "fmtScheme").FirstOrDefault() is not { } scheme
            ? null : scheme.Element(A + (line ? "lnStyleLst" : idx >= 1001 ? "bgFillStyleLst" : "fillStyleLst"))?.Elements().ToArray();
        styles ??= [];
        var styleIndex = line ? idx - 1 : idx >= 1001 ? idx - 1001 : idx - 1;
        // A missing theme leaves styles empty, so any nonzero index ends here.
        if (styleIndex < 0 || styleIndex >= styles.Length) throw Unsupported("缺少交錯欄所需的主題樣式");
        var style = new XElement(styles[styleIndex]); RebindTableImages(style, styles[styleIndex], part);
        var baseColor = reference.Elements().FirstOrDefault();
        // The reference's first child is the base colour. Each phClr placeholder becomes a copy of
        // it with the placeholder's own children, such as colour modifiers, appended.
        if (baseColor is not null)
            foreach (var placeholder in style.Descendants(A + "schemeClr").Where(n => Attr(n, "val") == "phClr").ToArray())
            {
                var clone = new XElement(baseColor);
                clone.Add(placeholder.Elements().Select(n => new XElement(n)));
                placeholder.ReplaceWith(clone);
            }
        return style;
    }
    /// <summary>
    /// Returns false without changing anything when there are fewer than two grid columns, the
    /// anchors are invalid, or no column can be folded.
    /// </summary>
    private bool CollapseMergedPreviewColumns(XElement table, string part)
    {
        var rows = table.Elements(A + "tr").ToArray();
        var grid = table.Element(A + "tblGrid")?.Elements(A + "gridCol").ToArray() ?? [];
        if (grid.Length < 2) return false;
        List<TableAnchor> cells;
        try { cells = TableAnchors(rows, grid.Length); } catch (InvalidDataException) { return false; }
        var owners = new TableAnchor[rows.Length, grid.Length];
        // Every grid slot maps to the anchor covering it, so two columns with the same anchor in
        // every row are never told apart.
        foreach (var a in cells) for (var r = a.Row; r < a.Row + a.Rows; r++)
            for (var c = a.Column; c < a.Column + a.Columns; c++) owners[r, c] = a;
        // Example: with three columns where every row has one anchor spanning columns 1 and 2,
        // groups is [0, 1] and column 2 is folded into column 1.
        var groups = Enumerable.Range(0, grid.Length).Where(c => c == 0 || Enumerable.Range(0, rows.Length).Any(r => owners[r, c] != owners[r, c - 1])).ToArray();
        if (groups.Length == grid.Length) return false;
        PreserveTableBands(table, cells, groups, rows.Length, grid.Length, part, false, false);
        for (var i = 0; i < groups.Length; i++)
        {
            var start = groups[i]; var end = i + 1 < groups.Length ? groups[i + 1] : grid.Length; long width = 0;
            foreach (var c in grid[start..end])
            {
                // Widths must be positive, and the overflow check keeps the running sum within
                // long.
                if (!long.TryParse(Attr(c, "w"), out var w) || w <= 0 || w > long.MaxValue - width)
                    throw Unsupported("表格欄寬無效");
                width += w;
            }
            // The first column of a group takes the whole group's width; the others are removed
            // next.
            grid[start].SetAttributeValue("w", width);
        }
        for (var i = grid.Length - 1; i >= 0; i--) if (!groups.Contains(i)) grid[i].Remove();
        for (var r = 0; r < rows.Length; r++)
        {
            var cols = rows[r].Elements(A + "tc").ToArray();
            for (var i = 0; i < groups.Length; i++)
            {
                // Here end uses the row's own cell count rather than the grid length.
                var start = groups[i]; var end = i + 1 < groups.Length ? groups[i + 1] : cols.Length;
                var cell = cols[start]; var a = owners[r, start];
                // Counts how many of the anchor's columns survive, which becomes the new gridSpan.
                var visibleSpan = Enumerable.Range(a.Column, a.Columns).Count(groups.Contains);
                if (end > start + 1)
                {
                    // The right border of the group's last cell becomes the surviving cell's right
                    // edge, so it is combined into that cell's lnR.
                    var merged = cols[end - 1].Element(A + "tcPr")?.Element(A + "lnR");
                    if (merged is not null)
                    {
                        var target = cell.Element(A + "tcPr") ?? new XElement(A + "tcPr");
                        if (cell.Element(A + "tcPr") is null) cell.Add(target);
                        var style = TableStyleOverlay(target.Element(A + "lnR"), merged); style.Name = A + "lnR";
                        target.Element(A + "lnR")?.Remove();
                        // lnR goes after any lnL and before every other tcPr child.
                        var anchor = target.Elements().FirstOrDefault(n => n.Name != A + "lnL");
                        if (anchor is null) target.Add(style); else anchor.AddBeforeSelf(style);
                    }
                }
                // Only the anchor's starting column keeps a gridSpan, and only when more than one
                // column survives; otherwise the attribute is removed.
                cell.SetAttributeValue("gridSpan", start == a.Column && visibleSpan > 1 ? visibleSpan : null);
            }
            for (var i = cols.Length - 1; i >= 0; i--) if (!groups.Contains(i)) cols[i].Remove();
        }
        return true;
    }
    /// <summary>
    /// Mirrors the column collapse for rows: same-owner rows fold into the first row of their
    /// group, heights are summed and lnB and rowSpan are adjusted.
    /// </summary>
    private bool CollapseMergedPreviewRows(XElement table, string part)
    {
        var rows = table.Elements(A + "tr").ToArray();
        var columns = table.Element(A + "tblGrid")?.Elements(A + "gridCol").Count() ?? 0;
        if (rows.Length < 2 || columns == 0) return false;
        List<TableAnchor> cells;
        try { cells = TableAnchors(rows, columns); } catch (InvalidDataException) { return false; }
        var cellsByRow = rows.Select(r => r.Elements(A + "tc").ToArray()).ToArray();
        var owners = new TableAnchor[rows.Length, columns];
        foreach (var a in cells) for (var r = a.Row; r < a.Row + a.Rows; r++)
            for (var c = a.Column; c < a.Column + a.Columns; c++) owners[r, c] = a;
        // A row starts a group when some column's owner differs from the row above it.
        var groups = Enumerable.Range(0, rows.Length).Where(r => r == 0 || Enumerable.Range(0, columns).Any(c => owners[r, c] != owners[r - 1, c])).ToArray();
        if (groups.Length == rows.Length) return false;
        PreserveTableBands(table, cells, groups, rows.Length, columns, part, true, false);
        for (var i = 0; i < groups.Length; i++)
        {
            var start = groups[i]; var end = i + 1 < groups.Length ? groups[i + 1] : rows.Length; long height = 0;
            foreach (var r in rows[start..end])
            {
                if (!long.TryParse(Attr(r, "h"), out var h) || h <= 0 || h > long.MaxValue - height)
                    throw Unsupported("表格列高無效");
                height += h;
            }
            rows[start].SetAttributeValue("h", height);
            for (var c = 0; c < columns; c++)
            {
                var cell = cellsByRow[start][c]; var a = owners[start, c];
                var visibleSpan = Enumerable.Range(a.Row, a.Rows).Count(groups.Contains);
                if (end > start + 1)
                {
                    var merged = cellsByRow[end - 1][c].Element(A + "tcPr")?.Element(A + "lnB");
                    if (merged is not null)
                    {
                        var target = cell.Element(A + "tcPr") ?? new XElement(A + "tcPr");
                        if (cell.Element(A + "tcPr") is null) cell.Add(target);
                        var style = TableStyleOverlay(target.Element(A + "lnB"), merged); style.Name = A + "lnB";
                        // The bottom border of the group's last row becomes the surviving cell's
                        // bottom edge.
                        target.Element(A + "lnB")?.Remove(); InsertCellProperty(target, style);
                    }
                }
                cell.SetAttributeValue("rowSpan", start == a.Row && visibleSpan > 1 ? visibleSpan : null);
            }
        }
        for (var i = rows.Length - 1; i >= 0; i--) if (!groups.Contains(i)) rows[i].Remove();
        return true;
    }
    private List<XElement> MergedTablePages(XElement shape, XElement table, List<TableAnchor> anchors, double[] widths, string part, Box box, double firstHeight, double slideHeight)
    {
        var rows = table.Elements(A + "tr").ToArray();
        var cells = rows.Select(r => r.Elements(A + "tc").ToArray()).ToArray();
        var bands = new List<(int First, int After)>();
        // A band grows while any anchor starting inside it reaches further. An anchor at row 0
        // spanning 2 rows and one at row 1 spanning 2 rows give band (0, 3).
        for (int r = 0, next; r < rows.Length; r = next)
        {
            next = r + 1;
            for (var cursor = r; cursor < next; cursor++)
                foreach (var a in anchors.Where(a => a.Row == cursor)) next = Math.Max(next, a.Row + a.Rows);
            bands.Add((r, next));
        }
        // The header repeats only when the first-row flag is set and the first band is a single
        // row.
        var repeat = Attr(table.Element(A + "tblPr"), "firstRow") is "1" or "true" && bands[0].After == 1;
        var result = new List<XElement>(); List<XElement> pageRows = []; double used = 0;
        var page = 0; XElement header = null; double headerHeight = 0;
        foreach (var band in bands)
        {
            // Anchors spanning fewer rows come first, so single-row cells set row heights before
            // multi-row cells add only their shortfall.
            var visible = anchors.Where(a => a.Row >= band.First && band.After > a.Row).OrderBy(a => a.Rows).ThenBy(a => a.Row).ThenBy(a => a.Column).ToArray();
            var flows = new List<Flow>();
            try
            {
                // Each visible anchor gets one Flow, kept across pages for the band and disposed
                // in the finally block.
                foreach (var a in visible) flows.Add(new Flow(cells[a.Row][a.Column].Element(A + "txBody"), part, shape, this));
                var first = true;
                do
            {
                // A continuation page starts with a copy of the header row and its height.
                if (page > 0 && pageRows.Count == 0 && header is not null) { pageRows.Add(new XElement(header)); used = headerHeight; }
                // Later pages get the slide height minus 72, matching the Y of 36 used in
                // NewTable.
                var available = (page == 0 ? firstHeight : slideHeight - 72) - used;
                var lower = Enumerable.Range(band.First, band.After - band.First).Select(_ => 0d).ToArray();
                var upper = (double[])lower.Clone();
                foreach (var (a, i) in visible.Select((a, i) => (a, i)))
                {
                    var cell = cells[a.Row][a.Column]; var margins = Insets(cell.Element(A + "txBody"), cell);
                    var size = flows[i].Heights(Enumerable.Sum(widths.Skip(a.Column).Take(a.Columns)) - margins.Left - margins.Right);
                    var offset = a.Row - band.First;
                    // The shortfall is spread evenly over the spanned rows. For a need of 50 over
                    // rows holding 10 and 20, each row gains 10.
                    var inset = Math.Max(0, size.Minimum + margins.Top + margins.Bottom - Enumerable.Sum(lower.Skip(offset).Take(a.Rows))) / a.Rows;
                    var upperInset = Math.Max(0, size.Complete + margins.Top + margins.Bottom - Enumerable.Sum(upper.Skip(offset).Take(a.Rows))) / a.Rows;
                    for (var rowIndex = offset; rowIndex < offset + a.Rows; rowIndex++)
                    {
                        lower[rowIndex] += inset; upper[rowIndex] += upperInset;
                    }
                }
                for (var r = 0; r < upper.Length; r++) upper[r] = Math.Max(upper[r], lower[r]);
                var low = Enumerable.Sum(lower); var high = Enumerable.Sum(upper);
                // When even the minimum height does not fit, a page holding more than the header
                // is flushed and the band retried. Otherwise nothing can fit, so it fails.
                if (low > available + .001)
                {
                    if (pageRows.Count > (page > 0 && header is not null ? 1 : 0)) NewTable();
                    else throw Unsupported("合併表格的一組完整列或代號放不進投影片，請先拆分合併範圍");
                    continue;
                }
                // Heights are interpolated between minimum and complete. With 80 available, low 60
                // and high 100, the ratio is 0.5 and each row gets halfway.
                var ratio = high > low ? Math.Clamp((available - low) / (high - low), 0, 1) : 0;
                var rowHeights = lower.Zip(upper, (lo, hi) => lo + (hi - lo) * ratio).ToArray();
                var range = rows[band.First..band.After].Select(r => new XElement(r)).ToArray();
                for (var i = 0; i < visible.Length; i++)
                {
                    var a = visible[i]; var cell = cells[a.Row][a.Column]; var margins = Insets(cell.Element(A + "txBody"), cell);
                    // The added .001 tolerance keeps rounding from rejecting text that exactly
                    // fills the height.
                    var texts = flows[i].Take(Enumerable.Sum(widths.Skip(a.Column).Take(a.Columns)) - margins.Left - margins.Right,
                        Enumerable.Sum(rowHeights.Skip(a.Row - band.First).Take(a.Rows)) - margins.Top - margins.Bottom + .001);
                    // Taking nothing while text remains would make the loop run forever.
                    if (texts.Item1.Count == 0 && !flows[i].Done) throw Unsupported("合併表格一個完整文字／代號放不進投影片");
                    Put(range[a.Row - band.First].Elements(A + "tc").ElementAt(a.Column).Element(A + "txBody"), texts.Item1);
                }
                for (var i = 0; i < range.Length; i++)
                {
                    // Row heights are rounded up to whole EMUs.
                    var height = Math.Ceiling(rowHeights[i] * Emu);
                    if (!double.IsFinite(height) || height >= long.MaxValue) throw Unsupported("表格列高無效");
                    range[i].SetAttributeValue("h", (long)height);
                }
                if (band.First == 0 && repeat)
                {
                    // The header must finish in one pass, or it could not be repeated whole.
                    if (!first || flows.Any(f => !f.Done)) throw Unsupported("表格標題列太長，無法在續頁重複標題");
                    header = new XElement(range[0]); headerHeight = rowHeights[0];
                }
                pageRows.AddRange(range); used += rowHeights.Sum(); first = false;
                // Unfinished text closes the page, and the loop continues the same band on the
                // next one.
                if (flows.Any(f => !f.Done)) NewTable();
            } while (first || flows.Any(f => !f.Done));
            } finally { foreach (var flow in flows) flow.Dispose(); }
        }
        // Flushes the last page.
        NewTable();
        return result;
        void NewTable()
        {
            // Same as ShapePages.Flush: an empty page emits nothing, so the final call is harmless.
            if (pageRows.Count == 0) return;
            // Each page is a copy of the shape with its table rows replaced by this page's rows.
            var copy = new XElement(shape);
            var output = copy.Descendants(A + "tbl").Single();
            output.Elements(A + "tr").Remove();
            output.Add(pageRows);
            // The first page keeps the original Y; later pages sit at Y 36 with the height they
            // use.
            Geometry(copy, new Box(box.X, page == 0 ? box.Y : 36, box.W, used));
            result.Add(copy);
            pageRows = [];
            used = 0;
            // Continuation pages are capped at 128.
            if (++page > 128) throw Unsupported("單一表格續頁超過 128 張");
        }
    }
}
