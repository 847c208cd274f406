/*
 * Immutable records for ruling lines, positioned text fragments, and a grid extraction result with
 * its cell sources.
 */
using JalriZa.Core;

namespace JalriZa.Engine;

public sealed record PdfTableRule(double Position, double Start, double End);

public sealed record PdfTableFragment(string Id, string Text, double[] Bounds, PdfTableTextGlyph[]? Glyphs = null);

public sealed record PdfTableGridResult(ExtractedTable Table, PdfTableCellSource[] Sources, int? SourcePageCount = null);
