/*
 * Reads a PowerPoint package and turns each DrawingML table found on each slide into an
 * ExtractedTable, taking slides in the order of the presentation's slide-id list. A per-table
 * owner grid maps each grid slot to the index of the cell that claims it. This lets merge flags
 * and repeated spans on later slots be checked against the cell that started the merge. Limits on
 * table count, grid size, total cells and total text make oversized or inconsistent input throw
 * the package's Invalid error, and cancellation is checked per slide and per row.
 */
using System.Linq;
using System.Xml.Linq;
using JalriZa.Core;

namespace JalriZa.Engine;

public static class PresentationTableExtraction
{
    public static ExtractedTable[] Extract(byte[] data, CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        var entries = OfficeTablePackage.Read(data, "ppt/presentation.xml", token);
        // The lowercase hex SHA-256 of the whole input is stamped on every table, so all tables
        // from one file share it.
        var digest = Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(data));
        var draw = OfficeTableXml.Drawing;
        var present = OfficeTableXml.Presentation;
        var slides = OfficeTableXml.Children(
            OfficeTableXml.One(OfficeTableXml.Root(OfficeTablePackage.Xml(entries, "ppt/presentation.xml"), "presentation", present), "sldIdLst", present),
            "sldId", present);
        // Parts come back in slide-id order, and that position supplies each table's page index
        // and label.
        var parts = OfficeTablePackage.OrderedParts(entries, slides, "ppt/presentation.xml", "ppt/_rels/presentation.xml.rels", "slide");
        var all = new List<ExtractedTable>();
        int allCells = 0, allBytes = 0;
        for (int page = 0; page < parts.Length; page++)
        {
            token.ThrowIfCancellationRequested();
            var part = parts[page];
            var slide = OfficeTableXml.Root(OfficeTablePackage.Xml(entries, part), "sld", present);
            // A missing show attribute counts as visible; a hidden slide's tables are still
            // extracted but flagged hidden-slide-included.
            var hidden = !OfficeTableXml.Bool(OfficeTableXml.Attr(slide, "show"), true);
            var found = OfficeTableXml.Descendants(slide, "tbl", draw);
            // The count is cumulative and checked before any table of this slide is added, so more
            // than 1000 tables in the whole file fails the extraction.
            if (all.Count + found.Length > 1000) throw OfficeTablePackage.Invalid();
            for (int tableIndex = 0; tableIndex < found.Length; tableIndex++)
            {
                var table = found[tableIndex];
                var rowsWithSource = OfficeTableXml.Children(table, "tr", draw);
                var columns = OfficeTableXml.Children(OfficeTableXml.One(table, "tblGrid", draw), "gridCol", draw).Length;
                // Rows and columns must be nonzero, with the grid area at most 200000; for example
                // 500 rows by 401 grid columns (200500) is rejected, which also bounds the owner
                // array below.
                if (rowsWithSource.Length is > 10000 or 0 || columns is > 16384 or 0 || rowsWithSource.Length * columns > 200000) throw OfficeTablePackage.Invalid();
                var cells = new List<ExtractedTableCell>();
                // Each slot holds the index in cells of the cell covering it, or -1 while
                // unclaimed.
                var owner = Enumerable.Repeat(-1, rowsWithSource.Length * columns).ToArray();
                var kinds = new HashSet<string>(["pagination-unresolved"]);
                if (hidden) kinds.Add("hidden-slide-included");
                for (int row = 0; row < rowsWithSource.Length; row++)
                {
                    token.ThrowIfCancellationRequested();
                    var source = OfficeTableXml.Children(rowsWithSource[row], "tc", draw);
                    // Every row must list one tc per grid column, continuation cells included, or
                    // the row*columns indexing would not line up.
                    if (source.Length != columns) throw OfficeTablePackage.Invalid();
                    for (int column = 0; column < columns; column++)
                    {
                        var sourceCell = source[column];
                        bool horizontal = OfficeTableXml.Bool(OfficeTableXml.Attr(sourceCell, "hMerge"), false);
                        bool vertical = OfficeTableXml.Bool(OfficeTableXml.Attr(sourceCell, "vMerge"), false);
                        // The rows or columns remaining from this slot are passed as the span's
                        // upper limit.
                        var rowSpan = OfficeTableXml.Integer(OfficeTableXml.Attr(sourceCell, "rowSpan"), 1, rowsWithSource.Length - row, 1);
                        var columnSpan = OfficeTableXml.Integer(OfficeTableXml.Attr(sourceCell, "gridSpan"), 1, columns - column, 1);
                        int entry = owner[row * columns + column];
                        // An unclaimed slot starts a new cell: it must not carry a merge flag, and
                        // every slot in its span must still be free, so overlapping spans throw.
                        if (entry < 0)
                        {
                            if (horizontal || vertical) throw OfficeTablePackage.Invalid();
                            entry = cells.Count;
                            for (int yy = row; yy < row + rowSpan; yy++) for (int xx = column; xx < column + columnSpan; xx++)
                            {
                                if (owner[yy * columns + xx] >= 0) throw OfficeTablePackage.Invalid();
                                owner[yy * columns + xx] = entry;
                            }
                            cells.Add(new(row, column, rowSpan, columnSpan, "", Array.Empty<TableCellOrigin>(), Array.Empty<int>(), null, null, null));
                        }
                        else
                        {
                            var first = cells[entry];
                            // A continuation slot must set hMerge exactly when it lies right of
                            // the owner's column and vMerge exactly when below its row. Any span
                            // it repeats must equal what is left of the owner's span. Example:
                            // owner at row 2 with rowSpan 3, slot at row 3 may give rowSpan 1 or
                            // 2+3-3=2.
                            if (horizontal != (column > first.Column) || vertical != (row > first.Row) ||
                                ((rowSpan != 1 && rowSpan != first.Row + first.RowSpan - row) || (columnSpan != 1 && columnSpan != first.Column + first.ColumnSpan - column)))
                                throw OfficeTablePackage.Invalid();
                        }
                        var paragraphs = OfficeTableXml.Children(OfficeTableXml.One(sourceCell, "txBody", draw), "p", draw);
                        // Paragraphs are joined with newlines; within one, t elements in the
                        // drawing namespaces give their text, br gives a newline, other elements
                        // give nothing.
                        var text = string.Join("\n", paragraphs.Select(para =>
                            string.Concat(para.Descendants().Where(n => draw.Contains(n.Name.NamespaceName))
                                .Select(n => n.Name.LocalName == "t" ? n.Value : n.Name.LocalName == "br" ? "\n" : ""))));
                        var existing = cells[entry];
                        if (text.Length > 0)
                        {
                            // Text in a continuation slot is appended to the owning cell on a new
                            // line and flags the table merged-continuation-text.
                            if (horizontal || vertical) kinds.Add("merged-continuation-text");
                            existing = existing with { Text = existing.Text + (existing.Text.Length == 0 ? "" : "\n") + text };
                        }
                        // Every slot, empty or not, adds its position to the owner's Origins, so a
                        // merged cell lists all covered slots in row-major order.
                        cells[entry] = existing with { Origins = [.. existing.Origins, new(row, column)] };
                    }
                }
                var extracted = new ExtractedTable(1, digest, "pptx", part, tableIndex, rowsWithSource.Length, columns, cells.ToArray(), Array.Empty<int>(), kinds.Order(StringComparer.Ordinal).ToArray(), $"投影片 {page + 1}", page, null);
                extracted.Validate(token);
                allCells += cells.Count;
                allBytes += cells.Sum(c => c.Text.Length);
                // Totals span all tables in the file: more than 100000 cells or 4000000 UTF-16
                // characters of text fails the whole extraction.
                if (allCells > 100000 || allBytes > 4000000) throw OfficeTablePackage.Invalid();
                all.Add(extracted);
            }
        }
        return all.ToArray();
    }
}
