/*
 * Builds an .xlsx package inside the given zip archive, with one worksheet for each PDF page's
 * text lines. Write reads the pages in order and groups each page's lines into rows with
 * PdfOfficeTranscript.Rows. Worksheet then puts each line in a column, using boundaries that
 * ColumnDividers derives from the horizontal gaps between neighbouring lines. A local helper
 * writes every part and keeps a running UTF-8 byte total across all of them. The workbook,
 * relationship and content-type parts are written after the loop because they gather one entry per
 * sheet.
 */
using System.IO.Compression;
using System.Xml.Linq;
using JalriZa.Core;
namespace JalriZa.Engine;
internal static class PdfExcelWorkbook
{
    static readonly XNamespace S = "http://schemas.openxmlformats.org/spreadsheetml/2006/main",
        R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships",
        P = "http://schemas.openxmlformats.org/package/2006/relationships",
        T = "http://schemas.openxmlformats.org/package/2006/content-types";
    /// <summary>
    /// Header texts that mark their column as numeric for the rows below them; matching is exact,
    /// with no trimming.
    /// </summary>
    static readonly HashSet<string> NumericHeaders = new()
        { "份數", "數量", "金額", "單價", "小計", "總額", "合計", "Quantity", "Amount" };
    public static async Task Write(ZipArchive zip, int count, Func<int, Task<PdfOfficeTranscript.TranscriptPage>> readPage,
        CancellationToken token)
    {
        var types = new XElement(T + "Types",
            new XElement(T + "Default", new XAttribute("Extension", "rels"),
                new XAttribute("ContentType", "application/vnd.openxmlformats-package.relationships+xml")),
            Override("/xl/workbook.xml", "sheet.main"));
        var links = new XElement(P + "Relationships");
        var sheets = new XElement(S + "sheets");
        long bytes = 0;
        for (int page = 1; page <= count; page++) {
            // readPage takes a zero-based page index, while sheet numbers, sheetId and rId values
            // are one-based.
            var rows = PdfOfficeTranscript.Rows((await readPage(page - 1)).Lines);
            string name = $"worksheets/sheet{page}.xml", rid = $"rId{page}";
            Add("xl/" + name, Worksheet(rows, token));
            sheets.Add(new XElement(S + "sheet", new XAttribute("name", $"第 {page} 頁"), new XAttribute("sheetId", page), new XAttribute(R + "id", rid)));
            links.Add(Relationship(rid, "worksheet", name)); types.Add(Override("/xl/" + name, "worksheet"));
        }
        Add("xl/workbook.xml", new XElement(S + "workbook", new XAttribute(XNamespace.Xmlns + "r", R), sheets));
        Add("xl/_rels/workbook.xml.rels", links);
        Add("_rels/.rels", new XElement(P + "Relationships", Relationship("rId1", "officeDocument", "xl/workbook.xml")));
        Add("[Content_Types].xml", types);
        void Add(string name, XElement content) {
            string text = content.ToString(SaveOptions.DisableFormatting);
            bytes += System.Text.Encoding.UTF8.GetByteCount(text);
            // The limit covers the total uncompressed XML text of all parts so far, and it is
            // checked before the entry is created, so one oversized part aborts the whole write.
            if (bytes > 32L * 1024 * 1024) throw new InvalidDataException("Excel 活頁簿過大，請先拆分 PDF。");
            using var writer = new StreamWriter(zip.CreateEntry(name).Open(), new System.Text.UTF8Encoding(false));
            writer.Write(text);
        }
    }
    static XElement Override(string part, string type) => new(T + "Override", new XAttribute("PartName", part),
        new XAttribute("ContentType", "application/vnd.openxmlformats-officedocument.spreadsheetml." + type + "+xml"));
    static XElement Relationship(string id, string type, string target) => new(P + "Relationship",
        new XAttribute("Id", id), new XAttribute("Type", R.NamespaceName + "/" + type), new XAttribute("Target", target));
    internal static XElement Worksheet(List<TextLine[]> rows, CancellationToken token)
    {
        var columns = ColumnDividers(rows);
        // N dividers give N + 1 columns, so 16384 dividers would pass Excel's 16384-column limit;
        // rows are capped at 1048576 in the same way.
        if (columns.Count >= 16384 || rows.Count > 1048576) throw new InvalidDataException("頁面超過 Excel 的列欄上限。");
        var widths = Enumerable.Repeat(8, columns.Count + 1).ToArray();
        var data = new XElement(S + "sheetData");
        var numeric = new HashSet<int>();
        for (int rowIndex = 0; rowIndex < rows.Count; rowIndex++) {
            token.ThrowIfCancellationRequested();
            var cells = new SortedDictionary<int, string>();
            foreach (var line in rows[rowIndex]) {
                // When X is not found, BinarySearch returns the complement of the first larger
                // divider, so ~boundary counts the dividers left of X; an exact hit goes to the
                // right of its divider. With dividers [50, 120], X 80 gives column 1 and X 120
                // gives column 2.
                int boundary = columns.BinarySearch(line.Bounds.X); boundary = boundary < 0 ? ~boundary : boundary + 1;
                // Lines that fall in the same column of one row are joined with a space.
                string text = cells.TryGetValue(boundary, out string? old) ? old + " " + line.Text : line.Text;
                if (text.Length > 32767) throw new InvalidDataException("單格文字超過 Excel 上限。");
                cells[boundary] = text;
            }
            var row = new XElement(S + "row", new XAttribute("r", rowIndex + 1));
            foreach (var (boundary, rawText) in cells) {
                string reference = SpreadsheetCell.ColumnName(boundary + 1) + (rowIndex + 1);
                var cell = new XElement(S + "c", new XAttribute("r", reference));
                // Each rune above U+00FF counts as two units, so three CJK characters give 6;
                // adding 2 and capping at 60 keeps every width within 8..60.
                int width = rawText.EnumerateRunes().Sum(r => r.Value > 255 ? 2 : 1);
                widths[boundary] = Math.Max(widths[boundary], Math.Min(60, width + 2));
                // A value becomes a number only in a column marked by an earlier header row, and
                // only as a plain decimal of at most 17 characters and 15 digits; -12.50 passes,
                // while 007 or 1,200 stays text.
                if (!numeric.Contains(boundary) || rawText.Length > 17 || rawText.Count(char.IsAsciiDigit) > 15 ||
                    !System.Text.RegularExpressions.Regex.IsMatch(rawText, @"\A-?(?:0|[1-9][0-9]*)(?:\.[0-9]+)?\z"))
                {
                    // An underscore that begins an _xHHHH_ sequence is escaped as _x005F_, so
                    // _x0041_ stays literal text instead of being read as an escape. Control
                    // characters that XML forbids are then written as escapes, with U+0001
                    // becoming _x0001_.
                    string text = System.Text.RegularExpressions.Regex.Replace(rawText, @"_(?=[xX][0-9a-fA-F]{4}_)", "_x005F_");
                    text = System.Text.RegularExpressions.Regex.Replace(text, @"[\x00-\x08\x0B\x0C\x0E-\x1F\uFFFE\uFFFF]",
                        match => $"_x{(int)match.Value[0]:X4}_");
                    cell.Add(new XAttribute("t", "inlineStr"),
                        new XElement(S + "is", new XElement(S + "t", new XAttribute(XNamespace.Xml + "space", "preserve"), text)));
                }
                else cell.Add(new XElement(S + "v", rawText));
                row.Add(cell);
            }
            // The set is replaced only after the row is written, so the header row itself stays
            // text. Its columns apply from the next row until another header row with two or more
            // cells appears.
            if (cells.Count > 1 && cells.Values.Any(NumericHeaders.Contains))
                numeric = cells.Where(v => NumericHeaders.Contains(v.Value)).Select(v => v.Key).ToHashSet();
            data.Add(row);
        }
        // Every column index gets a col element, and columns that never received a cell keep width
        // 8.
        var cols = new XElement(S + "cols", widths.Select((w, i) => new XElement(S + "col",
            new XAttribute("min", i + 1), new XAttribute("max", i + 1), new XAttribute("width", w), new XAttribute("customWidth", 1))));
        return new XElement(S + "worksheet", cols, data);
    }
    /// <summary>
    /// Returns ascending x positions that separate columns, taken from the gap between each line's
    /// right edge and the next line's left edge in every row.
    /// </summary>
    static List<double> ColumnDividers(List<TextLine[]> rows)
    {
        var gaps = new List<(double Start, double End)>();
        foreach (var line in rows)
            for (int i = 1; i < line.Length; i++) {
                var previous = line[i - 1].Bounds; double start = previous.X + previous.Width, end = line[i].Bounds.X;
                // Lines that touch or overlap produce no gap.
                if (end > start) gaps.Add((start, end));
            }
        var output = new List<double>();
        (double Start, double End)? merged = null;
        foreach (var gap in gaps.OrderBy(g => g.Start)) {
            if (merged is null) { merged = gap; continue; }
            // Gaps are sorted by start, so an overlapping gap narrows the merged range to their
            // intersection: (10,20) then (15,25) becomes (15,20), and a later (30,40) emits 17.5.
            // The midpoints come out ascending, as BinarySearch in Worksheet requires.
            if (gap.Start < merged.Value.End) merged = (gap.Start, Math.Min(merged.Value.End, gap.End));
            else { output.Add((merged.Value.Start + merged.Value.End) / 2); merged = gap; }
        }
        if (merged is not null) output.Add((merged.Value.Start + merged.Value.End) / 2);
        return output;
    }
}
