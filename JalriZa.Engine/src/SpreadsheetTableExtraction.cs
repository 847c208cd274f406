/*
 * Converts an xlsx byte array into one ExtractedTable per worksheet, in the order the workbook
 * lists its sheets. Extract loads the package, the sheet list, and the optional styles and
 * shared-strings parts. For each sheet it walks the rows and cells and turns each cell, by its
 * type attribute, into display text, a raw value and a number-format string. It then folds merged
 * ranges into their top-left cell and collects warnings. Address turns A1 references into
 * zero-based indices, and Format resolves a cell's style to a format code. Limit breaches,
 * duplicates and malformed input throw rather than truncate.
 */
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using JalriZa.Core;
namespace JalriZa.Engine
{
/// <summary>
/// Bounded OOXML SpreadsheetML reader with no shared-formula expansion, external links, macros, formulas,
/// formatting-only row/column data, or hidden content inference.
/// </summary>
public static class SpreadsheetTableExtraction
{
/// <summary>
/// Namespace set passed to every element lookup so that children and roots match SpreadsheetML
/// names.
/// </summary>
private static readonly string[] Ns = OfficeTableXml.Spreadsheet;

/// <summary>
/// Accepts only uppercase column letters followed by a row number with no leading zero, so "$A$1",
/// "a1" and "A01" all throw.
/// </summary>
private static (int Row, int Column) Address(string raw)
{
var m = Regex.Match(raw, @"\A([A-Z]{1,3})([1-9][0-9]{0,6})\z");
if (!m.Success) throw OfficeTablePackage.Invalid();
var column = 0;
// Column letters are read as base 26 with A worth 1, so "AB" gives 1*26+2 = 28; after the final
// subtraction, "AB12" becomes column 27, row 11.
foreach (var ch in m.Groups[1].Value) column = column * 26 + ch - 'A' + 1;
// The regex caps the row at seven digits, so the parse cannot overflow; the sheet limits reject
// anything past row 1048576 or column 16384 ("XFD"), and "ZZZ" (18278) is rejected.
if (!int.TryParse(m.Groups[2].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var row) ||
    row > 1048576 || column > 16384)
        throw OfficeTablePackage.Invalid();
return (row - 1, column - 1);
}
/// <summary>
/// Maps the cell's s attribute to an xf entry in cellXfs, then to its numFmtId. A custom numFmt
/// with that id wins, otherwise a small builtin table is used. Unknown builtin ids come back as
/// "builtin:N".
/// </summary>
private static string Format(XElement cell, XDocument? styles)
{
var style = OfficeTableXml.Integer(OfficeTableXml.Attr(cell, "s"), 0, 100000, 0);
// Without a styles part, only style index 0 is allowed and it means General.
if (styles is null) { if (style != 0) throw OfficeTablePackage.Invalid(); return "General"; }
var root = OfficeTableXml.Root(styles, "styleSheet", Ns);
var xfs = OfficeTableXml.Children(OfficeTableXml.One(root, "cellXfs", Ns), "xf", Ns);
if (style >= xfs.Length) throw OfficeTablePackage.Invalid();
var id = OfficeTableXml.Integer(OfficeTableXml.Attr(xfs[style], "numFmtId"), 0, 65535, 0);
var custom = OfficeTableXml.Children(OfficeTableXml.One(root, "numFmts", Ns), "numFmt", Ns)
    .Where(e => OfficeTableXml.Attr(e, "numFmtId") == id.ToString(CultureInfo.InvariantCulture)).ToArray();
// Two numFmt entries sharing one id are treated as an invalid package, not resolved by order.
if (custom.Length > 1) throw OfficeTablePackage.Invalid();
if (custom.Length == 1)
{
    var code = OfficeTableXml.Attr(custom[0], "formatCode");
    if (code is null || code.Length > 1024) throw OfficeTablePackage.Invalid();
    return code;
}
return id switch
{
    0 => "General", 1 => "0", 2 => "0.00", 3 => "#,##0", 4 => "#,##0.00", 9 => "0%",
    10 => "0.00%", 14 => "mm-dd-yy", 22 => "m/d/yy h:mm", 49 => "@",
    _ => "builtin:" + id.ToString(CultureInfo.InvariantCulture)
};
}
/// <summary>
/// Returns one table per sheet. The cell and character caps apply to the running totals over all
/// sheets, not to each sheet alone.
/// </summary>
public static ExtractedTable[] Extract(byte[] data, CancellationToken token = default)
{
    token.ThrowIfCancellationRequested();
    var parts = OfficeTablePackage.Read(data, "xl/workbook.xml", token);
    // Lowercase hex SHA-256 of the whole input, stamped on every table produced from this file.
    var hash = Convert.ToHexStringLower(SHA256.HashData(data));
    var workbook = OfficeTableXml.Root(OfficeTablePackage.Xml(parts, "xl/workbook.xml"), "workbook", Ns);
    var sheets = OfficeTableXml.Children(OfficeTableXml.One(workbook, "sheets", Ns), "sheet", Ns);
    // Each worksheet path is resolved through the workbook relationships, and the loop pairs
    // orderedParts[index] with sheets[index].
    var orderedParts = OfficeTablePackage.OrderedParts(parts, sheets, "xl/workbook.xml", "xl/_rels/workbook.xml.rels", "worksheet");
    // The date1904 flag feeds date rendering and the epoch year (1904 or 1900) recorded on each
    // table.
    var date1904 = OfficeTableXml.Bool(OfficeTableXml.Attr(OfficeTableXml.One(workbook, "workbookPr", Ns), "date1904"), false);
    var styles = parts.ContainsKey("xl/styles.xml") ? OfficeTablePackage.Xml(parts, "xl/styles.xml") : null;
    // With no shared-strings part the array is empty, so any "s" cell then fails its index check.
    var strings = parts.ContainsKey("xl/sharedStrings.xml")
        ? OfficeTableXml.Children(OfficeTableXml.Root(OfficeTablePackage.Xml(parts, "xl/sharedStrings.xml"), "sst", Ns), "si", Ns)
        : [];
    var tables = new List<ExtractedTable>();
    // Sheet names must be non-empty, at most 31 characters and unique ignoring case.
    var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    var retainedCells = 0; var retainedCharacters = 0;
    for (var index = 0; index < orderedParts.Length; index++)
    {
        token.ThrowIfCancellationRequested();
        var path = orderedParts[index]; var sheet = sheets[index];
        var name = OfficeTableXml.Attr(sheet, "name") ?? "";
        if (string.IsNullOrEmpty(name) || name.Length > 31 || !names.Add(name)) throw OfficeTablePackage.Invalid();
        var visibility = OfficeTableXml.Attr(sheet, "state") ?? "visible";
        if (visibility is not ("visible" or "hidden" or "veryHidden")) throw OfficeTablePackage.Invalid();
        // Every table carries these two warnings; the others are added when their case is met.
        var warnings = new HashSet<string> { "pagination-unresolved", "worksheet-grid" };
        if (visibility != "visible") warnings.Add("hidden-sheet-included");
        var worksheet = OfficeTableXml.Root(OfficeTablePackage.Xml(parts, path), "worksheet", Ns);
        var rows = OfficeTableXml.Children(OfficeTableXml.One(worksheet, "sheetData", Ns), "row", Ns);
        // Cells are keyed by row*16384+column; seen also counts cells with no content and caps one
        // sheet at 100000 cell elements.
        var values = new Dictionary<long, ExtractedTableCell>();
        var seen = new HashSet<long>(); var rowNumbers = new HashSet<int>();
        var previousRow = 0; var maximumRow = 0; var maximumColumn = 0;
        // Any hidden column marks the whole sheet, since its cells are still extracted.
        if (OfficeTableXml.Children(OfficeTableXml.One(worksheet, "cols", Ns), "col", Ns).Any(c => OfficeTableXml.Bool(OfficeTableXml.Attr(c, "hidden"), false)))
            warnings.Add("hidden-cells-included");
        foreach (var row in rows)
        {
            token.ThrowIfCancellationRequested();
            var number = OfficeTableXml.Integer(OfficeTableXml.Attr(row, "r"), previousRow + 1, 1048576, 1);
            // A repeated row number makes the sheet invalid.
            if (number < 1 || number > 1048576 || !rowNumbers.Add(number)) throw OfficeTablePackage.Invalid();
            previousRow = number;
            if (OfficeTableXml.Bool(OfficeTableXml.Attr(row, "hidden"), false)) warnings.Add("hidden-cells-included");
            // A cell without an r attribute takes the column after the previous cell in its row,
            // so B5 followed by an unaddressed cell lands at C5.
            var nextColumn = 0;
            foreach (var cell in OfficeTableXml.Children(row, "c", Ns))
            {
                int rowIndex; int column;
                var reference = OfficeTableXml.Attr(cell, "r");
                if (reference is null) { rowIndex = number - 1; column = nextColumn; }
                else
                {
                    var address = Address(reference);
                    rowIndex = address.Row; column = address.Column;
                    // An explicit reference must agree with its enclosing row element.
                    if (rowIndex != number - 1) throw OfficeTablePackage.Invalid();
                }
                if (column >= 16384) throw OfficeTablePackage.Invalid();
                nextColumn = column + 1;
                // For example, zero-based row 2, column 3 gives key 2*16384+3 = 32771.
                var key = (long)rowIndex * 16384 + column;
                if (!seen.Add(key) || seen.Count > 100000) throw OfficeTablePackage.Invalid();
                var value = OfficeTableXml.One(cell, "v", Ns);
                var inline = OfficeTableXml.One(cell, "is", Ns);
                var formula = OfficeTableXml.One(cell, "f", Ns);
                // Formulas are never evaluated; a formula cell must carry a cached value, which is
                // what gets extracted.
                if (formula is not null)
                {
                    if (value is null) throw new InvalidDataException("試算表公式尚無快取值，請先重新計算並儲存。");
                    warnings.Add("formula-cached-values");
                }
                // Empty cell elements produce no output but were already counted toward duplicates
                // and the cap.
                if (value is null && inline is null && formula is null) continue;
                var type = OfficeTableXml.Attr(cell, "t") ?? "n";
                var raw = value?.Value ?? "";
                var format = Format(cell, styles);
                if (type != "inlineStr" && inline is not null) throw OfficeTablePackage.Invalid();
                string text; string rawType; string? rawValue;
                switch (type)
                {
                    case "s":
                        // The shared-string index must lie within the si list; an inline string on
                        // an "s" cell is rejected.
                        var sharedIndex = OfficeTableXml.Integer(value?.Value, -1, Math.Max(0, strings.Length - 1), 0);
                        if (sharedIndex < 0 || sharedIndex >= strings.Length || inline is not null) throw OfficeTablePackage.Invalid();
                        text = OfficeTableXml.SpreadsheetText(strings[sharedIndex]); rawType = "text"; rawValue = null;
                        break;
                    case "inlineStr":
                        if (inline is null || value is not null || formula is not null) throw OfficeTablePackage.Invalid();
                        text = OfficeTableXml.SpreadsheetText(inline); rawType = "text"; rawValue = null;
                        break;
                    case "str":
                        text = OfficeTableXml.DecodeEscapes(raw); rawType = "text"; rawValue = null;
                        break;
                    case "b":
                        // Booleans must be exactly "0" or "1" and are shown as TRUE or FALSE.
                        if (raw is not ("0" or "1")) throw OfficeTablePackage.Invalid();
                        text = raw == "1" ? "TRUE" : "FALSE"; rawType = "boolean"; rawValue = raw;
                        break;
                    case "e":
                        text = raw; rawType = "error"; rawValue = raw;
                        break;
                    case "d":
                        text = raw; rawType = "date"; rawValue = raw;
                        break;
                    case "n":
                        // Numbers must parse under the invariant culture to a finite double, with
                        // no whitespace anywhere in the text.
                        if (raw.Length == 0 || raw.Any(char.IsWhiteSpace) || !double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var numeric) || !double.IsFinite(numeric) || inline is not null)
                            throw OfficeTablePackage.Invalid();
                        // ExcelDate decides from the style whether the number is a date; if so,
                        // the displayed text is the rendered date and the raw serial is kept in
                        // rawValue.
                        var displayDate = ExcelDate.Display(raw, OfficeTableXml.Attr(cell, "s"), styles, date1904);
                        if (displayDate is not null) { text = displayDate; rawType = "date"; warnings.Add("dates-normalized"); }
                        else
                        {
                            text = raw; rawType = "number";
                            // Other numbers keep their raw text, so any format other than General
                            // or text is flagged as not applied.
                            if (format is not ("General" or "@")) warnings.Add("number-format-not-rendered");
                        }
                        rawValue = raw;
                        break;
                    default:
                        throw OfficeTablePackage.Invalid();
                }
                values[key] = new ExtractedTableCell(rowIndex, column, 1, 1, text,
                    [new TableCellOrigin(rowIndex, column)], [], rawValue, format, rawType);
                maximumColumn = Math.Max(maximumColumn, column + 1); maximumRow = Math.Max(maximumRow, rowIndex + 1);
            }
        }
        // Tracks every cell covered by any merge, so overlapping ranges or more than 200000
        // covered cells throw.
        var mergedMembers = new HashSet<int>();
        foreach (var merge in OfficeTableXml.Children(OfficeTableXml.One(worksheet, "mergeCells", Ns), "mergeCell", Ns))
        {
            token.ThrowIfCancellationRequested();
            var range = (OfficeTableXml.Attr(merge, "ref") ?? "").Split(':');
            if (range.Length != 2) throw OfficeTablePackage.Invalid();
            var first = Address(range[0]); var last = Address(range[1]);
            // Ranges must run top-left to bottom-right, end before row 10000 and cover at most
            // 200000 cells.
            if (last.Row < first.Row || last.Column < first.Column || last.Row >= 10000 ||
                (long)(last.Row - first.Row + 1) * (last.Column - first.Column + 1) > 200000)
                throw OfficeTablePackage.Invalid();
            var origin = first.Row * 16384 + first.Column;
            // A merge whose top-left cell is empty gets a blank placeholder so the span is still
            // represented.
            var box = values.GetValueOrDefault(origin) ?? new ExtractedTableCell(first.Row, first.Column, 1, 1, "", [new TableCellOrigin(first.Row, first.Column)], [], null, null, "blank");
            for (var row = first.Row; row <= last.Row; row++)
                for (var column = first.Column; column <= last.Column; column++)
                {
                    var key = row * 16384 + column;
                    if (!mergedMembers.Add(key) || mergedMembers.Count > 200000) throw OfficeTablePackage.Invalid();
                    // Covered cells must be textless; their origins are appended to the anchor so
                    // the source positions stay traceable. For example, A1:B2 keeps key 0 with
                    // spans 2 by 2 and removes keys 1, 16384 and 16385.
                    if (key != origin && values.TryGetValue(key, out var hidden))
                    {
                        if (hidden.Text.Length != 0) throw new InvalidDataException("Excel 合併範圍內有額外儲存值，請先檢查原檔，未丟棄隱藏內容。");
                        box = box with { Origins = [.. box.Origins, .. hidden.Origins] };
                    }
                    values.Remove(key);
                }
            values[origin] = box with { RowSpan = last.Row - first.Row + 1, ColumnSpan = last.Column - first.Column + 1 };
            // A merge can extend the table past the last cell that holds a value.
            maximumColumn = Math.Max(maximumColumn, last.Column + 1); maximumRow = Math.Max(maximumRow, last.Row + 1);
        }
        if (values.Count == 0) warnings.Add("empty-worksheet");
        // Dimensions are at least 1 by 1 even for an empty sheet, cells are sorted by row then
        // column, and warnings are sorted ordinally so the output is deterministic.
        var table = new ExtractedTable(1, hash, "xlsx", path, 0, Math.Max(1, maximumRow), Math.Max(1, maximumColumn),
            [..values.Values.OrderBy(c => c.Row).ThenBy(c => c.Column)], [], [..warnings.Order(StringComparer.Ordinal)], name, index, date1904 ? 1904 : 1900);
        table.Validate(token);
        retainedCells += table.Cells.Length; retainedCharacters += table.Cells.Sum(c => c.Text.Length);
        // Totals accumulate across sheets, so a later sheet can push the whole workbook over
        // 100000 cells or 4000000 characters.
        if (retainedCells > 100000 || retainedCharacters > 4000000) throw OfficeTablePackage.Invalid();
        tables.Add(table);
    }
    return [.. tables];
}
}
}
