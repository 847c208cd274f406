using JalriZa.Core;

namespace JalriZa.Engine;

/// <summary>
/// Finds the text units of an Office source that carry a table's text, or one cell's text when a
/// cell is chosen. Cells join their paragraphs with '\n', so a unit matches one of those lines.
/// </summary>
internal static class TableSourceSelection
{
    public static TextUnit[] Units(byte[] bytes, ExtractedTable table, int? cell, CancellationToken token, TextExtractionVersion version)
    {
        var lines = (cell is { } index ? [table.Cells[index]] : table.Cells).SelectMany(c => c.Text.Split('\n')).ToHashSet(StringComparer.Ordinal);
        token.ThrowIfCancellationRequested();
        // The extension carries a leading dot, as Documents.ReadText passes it, so unit positions
        // match the ones the case search index reads.
        return [.. new TextDocument(bytes, "." + table.Format, version).Units.Where(u => lines.Contains(u.Text))];
    }
}
