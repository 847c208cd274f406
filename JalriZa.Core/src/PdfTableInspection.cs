namespace JalriZa.Core;

/// <summary>One cell of an inspected table, with its span in rows and columns.</summary>
public sealed record PdfTableInspectionCell(int Row, int Column, int RowSpan, int ColumnSpan, string Text);

/// <summary>The rows of an inspected table; the first HeaderRows rows are its header.</summary>
public sealed record PdfTableCellGrid(PdfTableInspectionCell[][] Rows, int HeaderRows);

/// <summary>A table found on a page: its bounds in page units, its cells and the y of each row boundary.</summary>
public sealed record PdfTableInspection(int Page, double Left, double Top, double Right, double Bottom, PdfTableCellGrid Candidate, double[] RowBoundaries);
