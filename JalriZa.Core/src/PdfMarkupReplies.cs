/*
 * Checks the reply links of markup notes before they are recorded, throwing the same
 * InvalidDataException on any failure. A reply points either to an existing source annotation,
 * which must not be deleted, must fit the page count and must match the page in the given index,
 * or to another item in the same batch. Links between batch items are mapped and then walked to
 * reject cycles.
 */
namespace JalriZa.Core;

public static class PdfMarkupReplies
{
    /// <summary>
    /// Strips the seven-character "source:" prefix and keeps the id only when Position can parse
    /// it.
    /// </summary>
    public static string? SourceID(string target) => target.StartsWith("source:", StringComparison.Ordinal) && PdfSourceAnnotationEdit.Position(target[7..]) != null ? target[7..] : null;
    /// <summary>
    /// Accepts only a lowercase hyphenated GUID after "new:", so an uppercase form is rejected.
    /// </summary>
    public static string? NewID(string target) => target.StartsWith("new:", StringComparison.Ordinal) && target[4..] == target[4..].ToLowerInvariant() && Guid.TryParseExact(target[4..], "D", out _) ? target[4..] : null;
    private static InvalidDataException Invalid() => new("回覆對象不存在、已刪除或形成循環；請一併處理回覆，未更新紀錄。");
    public static void Validate(PdfMarkupItem[] items, PdfSourceAnnotationEdit[] edits, int? pageCount = null, PdfAnnotationIndex? source = null)
    {
        Dictionary<string, PdfMarkupItem> items_by_id = new(StringComparer.OrdinalIgnoreCase);
        // Ids are compared case-insensitively, so "A" and "a" count as duplicates.
        foreach (PdfMarkupItem item in items) if (!items_by_id.TryAdd(item.Id, item)) throw Invalid();
        HashSet<string> deleted = edits.Where(e => e.Deleted).Select(e => e.Id).ToHashSet(StringComparer.Ordinal);
        Dictionary<string, PdfAnnotationItem>? source_items = source?.Items.ToDictionary(i => i.Id, StringComparer.Ordinal);
        Dictionary<string, string> target = new(StringComparer.OrdinalIgnoreCase);
        foreach (PdfMarkupItem item in items) if (item.ReplyTo != null)
        {
            if (item.Kind != "note") throw Invalid();
            string? target_id = SourceID(item.ReplyTo);
            if (target_id != null && PdfSourceAnnotationEdit.Position(target_id) is { } position)
            {
                // The first component of Position is checked as a page index against the page
                // count.
                if (deleted.Contains(target_id) || pageCount != null && position.Item1 >= pageCount) throw Invalid();
                if (source_items != null && (!source_items.TryGetValue(target_id, out PdfAnnotationItem? existing_target) || existing_target.Page != position.Item1)) throw Invalid();
                continue;
            }
            string? new_target_id = NewID(item.ReplyTo);
            if (new_target_id == null) throw Invalid();
            // A note cannot reply to itself; longer loops are caught by the walk below.
            if (!items_by_id.ContainsKey(new_target_id) || string.Equals(item.Id, new_target_id, StringComparison.OrdinalIgnoreCase)) throw Invalid();
            target[item.Id] = new_target_id;
        }
        HashSet<string> checked_notes = new(StringComparer.OrdinalIgnoreCase);
        foreach (string start in target.Keys) if (!checked_notes.Contains(start))
        {
            HashSet<string> path = new(StringComparer.OrdinalIgnoreCase);
            string? current = start;
            // For a→b and b→a, the path gains a, then b, then a fails to add and the walk throws;
            // a target with no reply of its own yields null and ends the walk.
            while (current != null && !checked_notes.Contains(current)) { if (!path.Add(current)) throw Invalid(); current = target.GetValueOrDefault(current); }
            // Notes already walked stop later walks early, so each note is followed once.
            checked_notes.UnionWith(path);
        }
    }
}
/// <summary>
/// Estimated defaults to false and the quads to null, so callers may leave them out.
/// </summary>
public sealed record PdfMarkupGlyph(int Order, int Line, string Text, double[] Rect, Box Bounds, bool Supported, bool Estimated = false, double[]? Quad = null, double[]? ScreenQuad = null);
public sealed record PdfMarkupLine(string Text, double[] Rect, Box Bounds, bool Estimated = false, double[]? Quad = null);
public sealed record PdfMarkupPage(int Page, int Pages, string Fingerprint, Raster Raster, PdfMarkupGlyph[] Glyphs, double[] Transform, string[] Warnings);
