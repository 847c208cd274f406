/*
 * Builds an XLSX package in memory from extracted tables. Data checks the input and its totals,
 * then writes one worksheet per table and, for original data, source and cell-mapping sheets after
 * them. It then writes the workbook, relationship, style and content-type parts and zips them all.
 * Local functions share the parts dictionary, the sheet name list and a byte counter, so sheet
 * numbers follow the order in which sheets are added. FormatIndex fills the format lists that
 * later become the styles part.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using JalriZa.Core;

namespace JalriZa.Engine;

/// <summary>
/// Native XLSX writer for source-original extracted tables. It never uses Excel
/// automation or third-party packages, and text remains ordinary inline text.
/// </summary>
public static class ExtractedTableWorkbook
{
    private const string S = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
    private const string R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    private const string P = "http://schemas.openxmlformats.org/package/2006/relationships";

    /// <summary>
    /// Only these literals become typed error cells; any other value tagged as an error falls
    /// through to a text cell.
    /// </summary>
    private static readonly string[] ErrorValues =
    {
        "#NULL!", "#DIV/0!", "#VALUE!", "#REF!", "#NAME?", "#NUM!", "#N/A", "#GETTING_DATA", "#SPILL!", "#CALC!"
    };

    public static byte[] OriginalData(IReadOnlyList<ExtractedTable> tables, CancellationToken token = default)
    {
        return Data(tables, true, token);
    }

    internal static byte[] ReviewedData(IReadOnlyList<ExtractedTable> tables, CancellationToken token = default)
    {
        return Data(tables, false, token);
    }

    /// <summary>
    /// With provenance true, cells are typed and the two mapping sheets are added; without it,
    /// every table cell is written from its display text. Any breached limit throws
    /// InvalidDataException.
    /// </summary>
    private static byte[] Data(IReadOnlyList<ExtractedTable> tables, bool provenance, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (tables.Count is < 1 or > 1000)
            throw Invalid();
        var seen = new HashSet<string>();
        int cells = 0, links = 0, text = 0;
        foreach (var table in tables)
        {
            table.Validate(token);
            // Two tables with the same fingerprint, part and index are rejected as duplicates.
            if (!seen.Add($"{table.SourceFingerprint}/{table.Part}/{table.TableIndex}")) throw Invalid();
            // The totals add up across tables, so each limit applies to the whole workbook and not
            // to each table.
            cells += table.Cells.Length;
            links += table.Cells.Sum(c => c.Origins.Length);
            text += table.Cells.Sum(c => c.Text.Length);
            if (cells > 100000 ||
                links > 200000 ||
                text > 4000000)
                throw Invalid();
        }

        var parts = new Dictionary<string, byte[]>();
        var doneNames = new List<string>();
        var doneBytes = 0;
        // formats and formatIDs are parallel lists: position i is both the cellXfs style index and
        // the numFmtId that style uses. Position 0 is General, which text cells use through s="0".
        var formats = new List<string> { "General" };
        var formatIDs = new List<int> { 0 };
        var custom = new List<(int Id, string Code)>();

        // The first row is a notice and the second holds column headers; one row per table
        // follows.
        var source = new List<string[]>
        {
            new[] { "本機表格萃取；包含原文，不是去識別化副本。" },
            new[]
            {
                "輸出工作表", "來源指紋", "格式", "原工作表／投影片", "來源順序（1起算）",
                "來源部分", "表格序號（1起算）", "已確認頁碼", "提醒", "原日期系統"
            }
        };
        // Receives one row for each origin of each written cell.
        var links2 = new List<string[]>
        {
            new[]
            {
                "輸出工作表", "輸出儲存格", "跨列", "跨欄", "來源列（1起算）",
                "來源格（1起算）", "巢狀表格序號（1起算）"
            }
        };

        for (var tableIndex = 0; tableIndex < tables.Count; tableIndex++)
        {
            token.ThrowIfCancellationRequested();
            var table = tables[tableIndex];
            var sheetName = $"表格 {tableIndex + 1}";
            // SourceIndex, TableIndex and pages are stored 0-based and shown 1-based; an empty
            // page list shows a not-yet-located marker.
            source.Add(new[]
            {
                sheetName,
                table.SourceFingerprint,
                table.Format,
                table.SourceLabel ?? "",
                (table.SourceIndex + 1)?.ToString() ?? "",
                table.Part,
                (table.TableIndex + 1).ToString(),
                table.Pages.Length == 0 ? "尚未定位" : string.Join(',', table.Pages.Select(p => p + 1)),
                string.Join(';', table.Notes),
                table.DateSystem?.ToString() ?? ""
            });

            var sheetData = new StringBuilder();
            var merges = new List<string>();
            // Tracks the open row element. Because cells are sorted by row then column, each row
            // is opened once and closed when the row number changes.
            int? row = null;
            foreach (var cell in table.Cells.OrderBy(c => c.Row).ThenBy(c => c.Column))
            {
                token.ThrowIfCancellationRequested();
                if (row != cell.Row)
                {
                    if (row.HasValue) sheetData.Append("</row>");
                    sheetData.Append($"<row r=\"{cell.Row + 1}\">");
                    row = cell.Row;
                }
                var address = Address(cell.Row, cell.Column);
                var value = cell.RawValue ?? "";
                string? finalType = null;
                // If no kind matches, or a date value is not numeric, finalType stays null and the
                // cell is written as text.
                if (cell.ValueKind == "number")
                {
                    if (!Numeric(value)) throw Invalid();
                    finalType = "n";
                }
                else if (cell.ValueKind == "boolean")
                {
                    if (value != "0" && value != "1") throw Invalid();
                    finalType = "b";
                }
                else if (cell.ValueKind == "error" && ErrorValues.Contains(value))
                {
                    finalType = "e";
                }
                else if (cell.ValueKind == "date" && Numeric(value))
                {
                    // 2958466 is the exclusive serial bound. For 1904 tables the bound 2957004 is
                    // that value minus the 1462-day offset, so the converted serial stays in
                    // range.
                    if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var serial) ||
                        serial < 0 || serial >= 2958466) throw Invalid();
                    if (table.DateSystem == null)
                        throw new InvalidDataException("表格缺少原日期系統，請重新萃取來源文件。");
                    // The workbook declares the 1900 system, so 1904 serials are shifted; for
                    // example, 100.5 becomes 1562.5.
                    if (table.DateSystem == 1904)
                    {
                        if (serial >= 2957004) throw Invalid();
                        if (!decimal.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var serial1904))
                            throw Invalid();
                        // Store the exact 1900-system serial without floating-point rounding.
                        try
                        {
                            value = (serial1904 + 1462m).ToString(CultureInfo.InvariantCulture);
                        }
                        catch (OverflowException)
                        {
                            throw Invalid();
                        }
                    }
                    finalType = "n";
                }
                // Typed cells get the style index of their number format, while reviewed output
                // never uses RawValue.
                if (provenance && finalType != null)
                    sheetData.Append($"<c r=\"{address}\" s=\"{FormatIndex(cell.NumberFormat, formats, formatIDs, custom)}\" t=\"{finalType}\"><v>{Xml(value)}</v></c>");
                else
                    sheetData.Append(TextCell(address, cell.Text));
                // For example, a cell at row 0 and column 1 spanning 2 rows and 3 columns yields
                // B1:D2.
                if (cell.RowSpan > 1 || cell.ColumnSpan > 1)
                    merges.Add(address + ":" + Address(cell.Row + cell.RowSpan - 1, cell.Column + cell.ColumnSpan - 1));
                foreach (var origin in cell.Origins)
                    links2.Add(new[]
                    {
                        sheetName, address, cell.RowSpan.ToString(), cell.ColumnSpan.ToString(),
                        (origin.Row + 1).ToString(), (origin.Cell + 1).ToString(),
                        string.Join(',', cell.NestedTables.Select(n => n + 1))
                    });
                // Checked after every cell so that an oversized sheet fails before the loop
                // finishes.
                if (sheetData.Length > 33554432) throw Invalid();
            }
            if (row.HasValue) sheetData.Append("</row>");
            // The dimension comes from the table's declared Rows and Columns, not from the cells
            // actually written.
            var body = $"<dimension ref=\"A1:{Address(table.Rows - 1, table.Columns - 1)}\"/><sheetViews><sheetView workbookViewId=\"0\"/></sheetViews><sheetFormatPr defaultRowHeight=\"20\" defaultColWidth=\"20\"/><sheetData>{sheetData}</sheetData>";
            if (merges.Count > 0)
                body += $"<mergeCells count=\"{merges.Count}\">" + string.Concat(merges.Select(m => "<mergeCell ref=\"" + m + "\"/>")) + "</mergeCells>";
            AddSheet(sheetName, body);
        }
        // Adding mapping sheets after all table sheets keeps the table sheets numbered from 1.
        if (provenance)
        {
            AddRows("來源對照", source);
            AddRows("儲存格對照", links2);
        }

        var sb = new StringBuilder();
        var relBuilder = new StringBuilder();
        var overrideBuilder = new StringBuilder();
        // Sheet n, relationship rIdn and worksheets/sheetn.xml share one number because AddSheet
        // names files by list count in this same order.
        for (var i = 0; i < doneNames.Count; i++)
        {
            var n = i + 1;
            sb.Append($"<sheet name=\"{Xml(doneNames[i])}\" sheetId=\"{n}\" r:id=\"rId{n}\"/>");
            relBuilder.Append($"<Relationship Id=\"rId{n}\" Type=\"{R}/worksheet\" Target=\"worksheets/sheet{n}.xml\"/>");
            overrideBuilder.Append($"<Override PartName=\"/xl/worksheets/sheet{n}.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/>");
        }
        Part("xl/workbook.xml", $"<workbook xmlns=\"{S}\" xmlns:r=\"{R}\"><workbookPr date1904=\"0\"/><sheets>{sb}</sheets></workbook>");
        Part("xl/_rels/workbook.xml.rels", $"<Relationships xmlns=\"{P}\">{relBuilder}<Relationship Id=\"styles\" Type=\"{R}/styles\" Target=\"styles.xml\"/></Relationships>");
        var customFormats = string.Concat(custom.Select(f =>
            $"<numFmt numFmtId=\"{f.Id}\" formatCode=\"{Literal(f.Code)}\"/>"));
        // One xf per format entry, in list order, so the index from FormatIndex is the cell's s
        // value; every style wraps text and aligns it to the top.
        var xf = string.Concat(formatIDs.Select(id =>
            $"<xf numFmtId=\"{id}\" fontId=\"0\" fillId=\"0\" borderId=\"0\" xfId=\"0\" applyNumberFormat=\"1\" applyAlignment=\"1\"><alignment vertical=\"top\" wrapText=\"1\"/></xf>"));
        Part("xl/styles.xml", $"<styleSheet xmlns=\"{S}\"><numFmts count=\"{custom.Count}\">{customFormats}</numFmts><fonts count=\"1\"><font><sz val=\"11\"/><name val=\"Calibri\"/></font></fonts><fills count=\"2\"><fill><patternFill patternType=\"none\"/></fill><fill><patternFill patternType=\"gray125\"/></fill></fills><borders count=\"1\"><border/></borders><cellStyleXfs count=\"1\"><xf numFmtId=\"0\" fontId=\"0\" fillId=\"0\" borderId=\"0\"/></cellStyleXfs><cellXfs count=\"{formatIDs.Count}\">{xf}</cellXfs><cellStyles count=\"1\"><cellStyle name=\"Normal\" xfId=\"0\" builtinId=\"0\"/></cellStyles></styleSheet>");
        Part("_rels/.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"office\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"xl/workbook.xml\"/></Relationships>");
        Part("[Content_Types].xml", $"<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/><Override PartName=\"/xl/styles.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.styles+xml\"/>{overrideBuilder}</Types>");

        using var ms = new MemoryStream();
        // leaveOpen keeps ms usable. The archive must be disposed before ToArray, because disposal
        // writes the zip's central directory.
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
        {
            foreach (var file in parts)
            {
                token.ThrowIfCancellationRequested();
                using var entry = zip.CreateEntry(file.Key).Open();
                entry.Write(file.Value);
            }
        }
        token.ThrowIfCancellationRequested();
        if (ms.Length > 33554432) throw Invalid();
        return ms.ToArray();

        void Part(string name, string xml)
        {
            // No BOM is written, and the throwing encoder rejects unpaired surrogates instead of
            // substituting them.
            var data = new UTF8Encoding(false, true).GetBytes(xml);
            doneBytes += data.Length;
            // Each part may be at most 32 MiB and all parts together at most 64 MiB.
            if (data.Length > 33554432 ||
                doneBytes > 67108864) throw Invalid();
            parts.Add(name, data);
        }

        void AddSheet(string name, string body)
        {
            doneNames.Add(name);
            // The limit counts table sheets and mapping sheets together.
            if (doneNames.Count > 1000) throw Invalid();
            Part($"xl/worksheets/sheet{doneNames.Count}.xml", $"<worksheet xmlns=\"{S}\">{body}</worksheet>");
        }

        void AddRows(string title, List<string[]> rows)
        {
            // The first row is repeated at the top of every physical worksheet.
            const int rowsPerSheet = 9999;
            // Trace with 20000 rows: the sheets get rows 1–9998, then 9999–19996, then
            // 19997–19999, each preceded by rows[0], named title, title 2 and title 3. A list
            // holding only rows[0] still produces one sheet.
            var offset = 1;
            var suffix = 1;
            do
            {
                var end = Math.Min(rows.Count, offset + rowsPerSheet - 1);
                var chunk = new[] { rows[0] } .Concat(rows.Skip(offset).Take(end - offset));
                var sb = new StringBuilder();
                var rowIndex = 0;
                foreach (var row in chunk)
                {
                    token.ThrowIfCancellationRequested();
                    sb.Append($"<row r=\"{rowIndex + 1}\">");
                    for (var c = 0; c < row.Length; c++) sb.Append(TextCell(Address(rowIndex, c), row[c]));
                    sb.Append("</row>");
                    rowIndex++;
                }
                AddSheet(suffix == 1 ? title : $"{title} {suffix}", $"<sheetData>{sb}</sheetData>");
                offset = end; suffix++;
            } while (offset < rows.Count);
        }
    }

    private static int FormatIndex(
        string? code,
        List<string> formats,
        List<int> ids,
        List<(int Id, string Code)> custom)
    {
        var formatted = code ?? "General";
        // Identical codes reuse one style; a null code maps to General at index 0.
        var found = formats.IndexOf(formatted);
        if (found >= 0) return found;
        if (formats.Count >= 1000) throw Invalid();
        int id;
        // "builtin:14" selects built-in id 14; anything outside 0–163 or not plain digits is
        // rejected.
        if (formatted.StartsWith("builtin:", StringComparison.Ordinal))
        {
            if (!int.TryParse(formatted[8..], NumberStyles.None, CultureInfo.InvariantCulture, out id) ||
                id is < 0 or > 163)
                throw Invalid();
        }
        else
        {
            // Custom ids start at 164 and rise by one per new code, so they never collide with
            // built-in ids.
            id = 164 + custom.Count;
            custom.Add((id, formatted));
        }
        formats.Add(formatted);
        ids.Add(id);
        return formats.Count - 1;
    }

    private static InvalidDataException Invalid() =>
        new("表格匯出資料無效或過大，請分批處理。");
    /// <summary>
    /// CR is written as a character reference because XML parsers would otherwise normalise it to
    /// LF.
    /// </summary>
    private static string Xml(string text) =>
        (SecurityElement.Escape(text) ?? "").Replace("\r", "&#13;");
    private static string Literal(string text)
    {
        // An existing _xHHHH_ sequence gets its underscore escaped as _x005F_ so it reads back
        // literally. Characters XML cannot hold become _xHHHH_; for example, U+0001 becomes
        // _x0001_.
        text = Regex.Replace(text, "_(?=[xX][0-9a-fA-F]{4}_)", "_x005F_");
        return Xml(Regex.Replace(text, "[\\x00-\\x08\\x0B-\\x1F\\uFFFE\\uFFFF]",
            match => $"_x{(int)match.Value[0]:X4}_"));
    }
    private static string Address(int row, int column)
    {
        var letters = "";
        // Bijective base 26. For column 27: 28→27 gives 'B', 27/26=1, 1→0 gives 'A', so the result
        // is "AB" and row 0 gives "AB1".
        for (var value = column + 1; value > 0; value /= 26)
        {
            value--; letters = (char)(65 + value % 26) + letters;
        }
        return letters + (row + 1).ToString(CultureInfo.InvariantCulture);
    }
    private static string TextCell(string address, string value, int style = 0)
    {
        // 32767 characters is the spreadsheet cell text limit; xml:space="preserve" keeps leading
        // and trailing spaces.
        if (value.Length > 32767) throw Invalid();
        return $"<c r=\"{address}\" s=\"{style}\" t=\"inlineStr\"><is><t xml:space=\"preserve\">{Literal(value)}</t></is></c>";
    }
    /// <summary>
    /// The pattern admits only plain decimal or exponent forms, so NaN, Infinity, hex and grouped
    /// digits are refused, and the finite check rejects overflow such as 1e400.
    /// </summary>
    private static bool Numeric(string raw) =>
        Regex.IsMatch(raw, @"\A[+-]?(?:[0-9]+(?:\.[0-9]*)?|\.[0-9]+)(?:[eE][+-]?[0-9]+)?\z") &&
        double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) &&
        double.IsFinite(value);
}
