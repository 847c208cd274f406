using System;
using System.Linq;

namespace JalriZa.Core;

/// <summary>
/// The counts can overlap, and a source with neither glyphs nor fragment IDs falls in none of them.
/// </summary>
public static class PdfTableProvenance
{
    /// <summary>
    /// Every count returns 0 for a null table or null Cells.
    /// </summary>
    public static int OcrCellCount(PdfTableResult table)
    {
        return table?.Cells?.Count(cell => IsOcr(cell.Source)) ?? 0;
    }

    public static int GlyphCellCount(PdfTableResult table)
    {
        // Checks only Glyphs, so a cell with glyphs and an "ocr:" fragment is counted here and by
        // OcrCellCount.
        return table?.Cells?.Count(cell => cell.Source?.Glyphs != null) ?? 0;
    }

    public static int GeometryOnlyCellCount(PdfTableResult table)
    {
        // Counts a cell with no glyphs when at least one fragment ID is null or lacks the "ocr:"
        // prefix, so a cell can count here and as OCR.
        return table?.Cells?.Count(cell => cell.Source != null && cell.Source.Glyphs == null && cell.Source.FragmentIDs != null && cell.Source.FragmentIDs.Any(id => id == null || !id.StartsWith("ocr:", StringComparison.Ordinal))) ?? 0;
    }

    public static int NoSourceCellCount(PdfTableResult table)
    {
        return table?.Cells?.Count(cell => cell.Source == null) ?? 0;
    }

    /// <summary>
    /// True when the table's cells came from OCR rather than from the PDF's own text.
    /// </summary>
    public static bool Validate(ExtractedTable table, PdfTableCellSource[] sources)
    {
        if (table?.Cells is null || sources is null || sources.Length != table.Cells.Length || sources.Any(s => s?.FragmentIDs is null))
            throw new InvalidDataException("PDF表格來源不符。");
        // The callers then require every fragment ID to carry the prefix this answer implies.
        return sources.Any(IsOcr);
    }

    public static bool IsOcr(PdfTableCellSource source)
    {
        return source?.FragmentIDs?.Any(id => id?.StartsWith("ocr:", StringComparison.Ordinal) == true) == true;
    }
}
