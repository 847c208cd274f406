/*
 * Defines the records for a table extraction job and an index used to preview an extracted table.
 * An input holds one source's fingerprint, format and tables. For PDF sources it also holds the
 * saved table picks, the provenance of each cell and the page count, and ValidatePdfMetadata
 * checks these. A batch signs its inputs with SHA-256 over a canonical text built from them.
 * TablePreviewLayout builds a row-to-cell index once, so lookups scan only the cells that touch
 * the rows asked for.
 */
using System.Security.Cryptography;
using System.Text;

namespace JalriZa.Core;

public record TableExtractionInput(string Path, string Fingerprint, string Format, ExtractedTable[] Tables, PdfTablePick[]? PdfPicks = null, PdfTableCellSource[][]? PdfSources = null, int? PdfPageCount = null)
{
  /// <summary>
  /// With snapshot false, only the picks and page count are checked. With snapshot true, Tables,
  /// PdfSources and PdfPicks must also match index by index, and each cell's source is checked.
  /// </summary>
  public void ValidatePdfMetadata(bool snapshot)
  {
    if (Format != "pdf")
    {
      if (PdfPicks is not null || PdfSources is not null || PdfPageCount is not null) { throw new InvalidDataException("Office工作不可混用PDF表格範圍。"); }
      return;
    }
    if (PdfPicks is null) { throw new InvalidDataException("PDF工作缺少保存的表格範圍。"); }
    PdfTablePick.Validate(PdfPicks);
    // Any pick whose Page is at least the count fails, so with 3 pages only Page values below 3
    // pass.
    if (PdfPageCount is int pages && (pages is < 1 or > 5000 || PdfPicks.Any(p => p.Page >= pages))) { throw new InvalidDataException("PDF完整來源頁數無效。"); }
    if (!snapshot) { return; }
    if (PdfSources is null || PdfSources.Length != PdfPicks.Length || Tables.Length != PdfPicks.Length) { throw new InvalidDataException("PDF表格快照來源數量不符。"); }
    for (int index = 0; index < PdfPicks.Length; index++)
    {
      PdfTablePick pick = PdfPicks[index]; ExtractedTable table = Tables[index];
      table.Validate();
      PdfTableCellSource[] sources = PdfSources[index];
      if (table.Format != "pdf" || table.SourceFingerprint != Fingerprint || !table.Pages.SequenceEqual([pick.Page]) || table.Part != $"pages/{pick.Page}" || table.SourceIndex != pick.Page || table.TableIndex != pick.TableIndex || sources is null || sources.Length != table.Cells.Length) { throw new InvalidDataException("PDF表格快照頁面或位置不符。"); }
      // The result decides which fragment ID prefixes are accepted below: only "ocr:" when true,
      // otherwise "native:" or "pdfium:".
      bool provenance = PdfTableProvenance.Validate(table, sources);
      foreach ((ExtractedTableCell cell, PdfTableCellSource source) in table.Cells.Zip(sources))
      {
        if (source?.Glyphs is not null) { PdfTableTextGeometry.Validate(source.Glyphs, cell.Text, source.Bounds); }
      }
      // A null Region stands for the full unit square. seen is shared by every cell of one table,
      // so a fragment ID used by two cells fails.
      double[] pickRegion = pick.Region ?? [0, 0, 1, 1]; HashSet<string> seen = new();
      foreach (PdfTableCellSource source in sources)
      {
        // Bounds are x, y, width and height in 0..1 and may overshoot the page or pick region by
        // 0.0005. For example, with region [0.1,0.2,0.5,0.5], bounds [0.1,0.2,0.5,0.5001] pass
        // because 0.7001 is at most 0.7005.
        if (source is not { } provenanceSource || provenanceSource.Bounds is not { Length: 4 } bounds || bounds.Any(x => !double.IsFinite(x) || x is < 0 or > 1) || bounds[2] <= 0 || bounds[3] <= 0 || bounds[0] + bounds[2] > 1.0005 || bounds[1] + bounds[3] > 1.0005 || bounds[0] < pickRegion[0] - 0.0005 || bounds[1] < pickRegion[1] - 0.0005 || bounds[0] + bounds[2] > pickRegion[0] + pickRegion[2] + 0.0005 || bounds[1] + bounds[3] > pickRegion[1] + pickRegion[3] + 0.0005 || provenanceSource.FragmentIDs is null) { throw new InvalidDataException("PDF表格快照座標不符。"); }
        // Each ID is also capped at 128 UTF-8 bytes.
        foreach (string id in provenanceSource.FragmentIDs) { if (id is null || !(provenance ? id.StartsWith("ocr:", StringComparison.Ordinal) : id.StartsWith("native:", StringComparison.Ordinal) || id.StartsWith("pdfium:", StringComparison.Ordinal)) || Encoding.UTF8.GetByteCount(id) > 128 || !seen.Add(id)) { throw new InvalidDataException("PDF表格快照片段不符。"); } }
      }
    }
  }
}
public record TableExtractionBatch(int Version, string Signature, TableExtractionInput[] Sources)
{
  public static TableExtractionBatch Create(TableExtractionInput[] inputs)
  {
    // A single PDF input is enough to move the whole batch to version 2.
    int version = inputs.Any(s => s.Format == "pdf") ? 2 : 1; // 舊版簽章格式不可變更。
    // The text is a header line, then "fingerprint/format" per input, plus each pick identity on
    // its own line in version 2. Reordering inputs or picks changes the signature.
    string canonical = (version == 1 ? "jalriza-tables-original-v1\n" : "jalriza-tables-native-pdf-v2\n") + string.Concat(inputs.Select(s => $"{s.Fingerprint}/{s.Format}\n" + (version == 2 ? string.Concat((s.PdfPicks ?? []).Select(p => p.Identity + "\n")) : "")));
    return new(version, Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(canonical))), inputs);
  }
}
public record TableExtractionCompletion(string Output, string Signature, string Fingerprint, int Tables, bool Redacted = false, bool VerifiedForAI = false, ExportArchiveCompletion? Archive = null);
public sealed class TablePreviewLayout
{
  /// <summary>
  /// rows[r] lists, in cell order, the index of every cell that covers row r, including cells
  /// spanning into it from rows above.
  /// </summary>
  private readonly List<int>[] rows;
  public ExtractedTable Table { get; }
  public TablePreviewLayout(ExtractedTable table, CancellationToken token = default)
  {
    token.ThrowIfCancellationRequested(); table.Validate(token); Table = table;
    rows = [.. Enumerable.Range(0, table.Rows).Select(_ => new List<int>())];
    for (int i = 0; i < table.Cells.Length; i++)
    {
      token.ThrowIfCancellationRequested();
      ExtractedTableCell cell = table.Cells[i];
      // For example, a cell at Row 2 with RowSpan 3 is added to rows 2, 3 and 4.
      for (int r = cell.Row; r < cell.Row + cell.RowSpan; r++) { rows[r].Add(i); }
    }
  }
  public int? Cell(int row, int column)
  {
    if (row < 0 || row >= Table.Rows || column < 0 || column >= Table.Columns) { return null; }
    // If cells overlap, the first one in cell order wins.
    foreach (int candidate in rows[row])
    {
      ExtractedTableCell cell = Table.Cells[candidate];
      if (column >= cell.Column && column < cell.Column + cell.ColumnSpan) { return candidate; }
    }
    return null;
  }
  /// <summary>
  /// Ranges are half-open. Rows are clamped to the table, and columns only enter the overlap test.
  /// The set drops repeats from cells that span rows, and the result is sorted ascending.
  /// </summary>
  public int[] Visible(int rowStart, int rowEnd, int columnStart, int columnEnd)
  {
    int start = Math.Max(0, rowStart), end = Math.Min(Table.Rows, rowEnd);
    if (start >= end || columnStart >= columnEnd) { return []; }
    HashSet<int> result = [];
    for (int row = start; row < end; row++)
    {
      foreach (int candidate in rows[row])
      {
        ExtractedTableCell cell = Table.Cells[candidate];
        if (cell.Column < columnEnd && cell.Column + cell.ColumnSpan > columnStart) { result.Add(candidate); }
      }
    }
    return [.. result.Order()];
  }
  public static string Address(int row, int column)
  {
    if (row is < 0 or >= 10000 || column is < 0 or >= 16384) { return ""; }
    int number = column + 1; string letters = "";
    while (number > 0) { number--; letters = (char)('A' + number % 26) + letters; number /= 26; } return letters + (row + 1);
  }
  public string Address(int index)
  {
    if (index < 0 || index >= Table.Cells.Length) { return ""; }
    ExtractedTableCell cell = Table.Cells[index]; string start = Address(cell.Row, cell.Column);
    // A merged cell gives a range, such as "A1:B2" for a 2 by 2 cell at the origin.
    return cell.RowSpan == 1 && cell.ColumnSpan == 1 ? start : start + ":" + Address(cell.Row + cell.RowSpan - 1, cell.Column + cell.ColumnSpan - 1);
  }
}
