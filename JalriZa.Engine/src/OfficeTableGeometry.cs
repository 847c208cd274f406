/*
 * Immutable records holding a table's frame, column widths, row heights, shape groups and cells.
 */
namespace JalriZa.Engine;
internal sealed record OfficeGroupGeometry(
 uint ObjectID,
 OfficeAuthoredBox Frame,
 OfficeAuthoredBox Children,
 int Rotation,
 bool FlipH,
 bool FlipV,
 double[] Matrix);
/// <summary>
/// Each cell's source keys are what a paragraph binding uses to select that cell's text blocks.
/// </summary>
internal sealed record OfficeTableCellGeometry(
 int Row,
 int Column,
 int RowSpan,
 int ColumnSpan,
 OfficeAuthoredBox GridBounds,
 string[] SourceKeys);
internal sealed record OfficeTableGeometry(
 uint ObjectID,
 OfficeAuthoredBox Frame,
 double[] ColumnWidths,
 double[] RowHeights,
 OfficeGroupGeometry[] Groups,
 OfficeTableCellGeometry[] Cells);
