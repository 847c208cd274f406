namespace JalriZa.Core;

/// <summary>One glyph of a table cell: its character range in the cell text and its box as page fractions [x, y, width, height].</summary>
public sealed record PdfTableTextGlyph(int Offset, int Length, double[] Bounds);

/// <summary>A character range of a table cell's text.</summary>
public sealed record PdfTableTextRange(int Offset, int Length);

/// <summary>A PDF table with the source of each cell, as PdfTableProvenance counts it.</summary>
public sealed record PdfTableResult(PdfTableResultCell[] Cells);
public sealed record PdfTableResultCell(PdfTableCellSource? Source);
