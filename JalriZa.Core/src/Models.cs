/*
 * Defines the JSON-serializable records for a table pulled out of a document, plus a validator
 * that rejects malformed or inconsistent tables. An ExtractedTable carries table-level metadata
 * and an array of ExtractedTableCell entries. Validate checks the table fields in one expression,
 * then walks the cells one by one. For each cell it checks bounds and sizes, updates running
 * totals, requires unique origins and confirms that no grid slot is claimed twice. Optional string
 * and index fields are left out of the JSON when null.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace JalriZa.Core;

public record ExtractedTableCell(int Row, int Column, int RowSpan, int ColumnSpan, string Text, TableCellOrigin[] Origins, int[] NestedTables, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string RawValue = null, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string NumberFormat = null, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string ValueKind = null);
public record ExtractedTable(int Version, string SourceFingerprint, string Format, string Part, int TableIndex, int Rows, int Columns, ExtractedTableCell[] Cells, int[] Pages, string[] Notes, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string SourceLabel = null, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? SourceIndex = null, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? DateSystem = null)
{
    public void Validate(CancellationToken token = default)
    {
        static Exception Invalid() => new InvalidDataException("萃取表格的來源、範圍或合併關係無效。");
        // SourceFingerprint must be exactly 64 lowercase hex characters. Part must be a relative
        // slash path with no empty, "." or ".." segment. Pages must equal its own distinct sorted
        // form, so it is strictly ascending: [1,3] passes, while [3,1] or [1,1] fails.
        bool Bad() => Version != 1 || SourceFingerprint == null || SourceFingerprint.Length != 64 || SourceFingerprint.Any(c => (c < '0' || c > '9') && (c < 'a' || c > 'f')) ||
                      Format is not ("docx" or "xlsx" or "pptx" or "odt" or "pdf") || string.IsNullOrEmpty(Part) || Encoding.UTF8.GetByteCount(Part) > 1024 || Part.StartsWith('/') || Part.Contains('\\') || Part.Any(char.IsControl) || Part.Split('/').Any(s => s is "" or "." or "..") ||
                      TableIndex is < 0 or >= 1000 || Rows is < 1 or > 10000 || Columns is < 1 or > 16384 || Cells == null || Cells.Length > 100000 ||
                      Pages == null || Pages.Length > 5000 || !Pages.SequenceEqual(Pages.Distinct().Order()) || Pages.Any(p => p < 0 || p >= 5000) ||
                      (DateSystem != null && (Format != "xlsx" || DateSystem is not (1900 or 1904))) || SourceLabel?.Length > 1024 ||
                      SourceIndex is < 0 or >= 5000 || Notes == null || Notes.Length > 32 || Notes.Any(n => string.IsNullOrEmpty(n) || Encoding.UTF8.GetByteCount(n) > 128);
        if (Bad()) throw Invalid();
        // A slot at row r and column q is keyed as r*16384+q; for example, row 2, column 5 gives
        // 32773. Since Columns is at most 16384, each key maps to one slot.
        var occupied = new HashSet<int>(); var origins = new HashSet<TableCellOrigin>(); var chars = 0; var surface = 0;
        foreach (var c in Cells)
        {
            token.ThrowIfCancellationRequested();
            // The span limits use subtraction (RowSpan > Rows - Row), so Row + RowSpan is never
            // computed here. With Rows=3 and Row=2, only RowSpan 1 passes.
            if (c == null || c.Row < 0 || c.Column < 0 || c.Row >= Rows || c.Column >= Columns || c.RowSpan < 1 || c.ColumnSpan < 1 || c.RowSpan > Rows - c.Row || c.ColumnSpan > Columns - c.Column ||
                c.Text == null || c.Text.Length > 32767 || c.RawValue?.Length > 32767 || c.NumberFormat?.Length > 1024 || c.ValueKind is not (null or "number" or "text" or "boolean" or "error" or "date" or "blank") ||
                c.Origins == null || c.Origins.Length is < 1 or > 100000 || c.NestedTables == null || !c.NestedTables.SequenceEqual(c.NestedTables.Distinct().Order()) ||
                c.NestedTables.Any(i => i < 0 || i >= 1000 || i == TableIndex)) throw Invalid();
            chars += c.Text.Length; surface += c.RowSpan * c.ColumnSpan;
            // These totals are counted across all cells, so many modest cells can still fail
            // together.
            if (chars > 4_000_000 || surface > 200_000) throw Invalid();
            foreach (var o in c.Origins)
            {
                if (o == null || o.Row is < 0 || o.Row >= Rows || o.Cell is < 0 || o.Cell >= Columns || !origins.Add(o)) throw Invalid();
            }
            // Cells need not cover every slot, but a slot claimed by two cells fails.
            for (var r = c.Row; r < c.Row + c.RowSpan; r++)
                for (var q = c.Column; q < c.Column + c.ColumnSpan; q++)
                    if (!occupied.Add(r * 16384 + q)) throw Invalid();
        }
    }
}
