/*
 * Edits a flat outline in which an item's subsection is the run of following items with a deeper
 * level. Each operation returns a new array, or the input itself when the id is unknown or the
 * edit is not allowed.
 */
namespace JalriZa.Core;

public static class OutlineEditing
{
    private static int End(OutlineItem[] items, int index) { int end = index + 1; while (end < items.Length && items[end].Level > items[index].Level) end++; return end; }
    public static OutlineItem[] Remove(OutlineItem[] items, string id)
    {
        int index = Array.FindIndex(items, x => x.Id == id); if (index < 0) return items;
        var list = items.ToList(); list.RemoveRange(index, End(items, index) - index); return list.ToArray();
    }
    public static OutlineItem[] Move(OutlineItem[] items, string id, int direction)
    {
        int index = Array.FindIndex(items, x => x.Id == id); if (index < 0 || direction == 0) return items;
        int end = End(items, index); var block = items[index..end]; var list = items.ToList();
        // Moving up needs an earlier item at the same level, reached by skipping deeper items. The
        // block is inserted before that sibling's subsection.
        int insert; if (direction < 0) { int prev = index - 1; while (prev >= 0 && items[prev].Level > items[index].Level) prev--; if (prev < 0 || items[prev].Level != items[index].Level) return items; insert = prev; }
        else { if (end >= items.Length || items[end].Level != items[index].Level) return items; insert = End(items, end) - block.Length; }
        list.RemoveRange(index, block.Length); list.InsertRange(insert, block); return list.ToArray();
    }
    /// <summary>Changes the level of one item and its subsection. Promotion moves the block to the end
    /// of its parent's subsection. Demotion may either become the child of the
    /// preceding item or a sibling of it; either way every title keeps its preview location.</summary>
    public static OutlineItem[] ChangeLevel(OutlineItem[] items, string id, int delta)
    {
        int index = Array.FindIndex(items, x => x.Id == id); if (index < 0 || delta is not (-1 or 1)) return items;
        int end = End(items, index); var block = items[index..end]; var list = items.ToList(); int insert = index;
        // Demotion leaves the block in place. It needs a previous item at the same or a deeper
        // level, and no item in the block may already be at level 6.
        if (delta > 0) { if (index == 0 || items[index - 1].Level < items[index].Level || block.Any(x => x.Level >= 6)) return items; }
        else
        {
            if (items[index].Level <= 1) return items;
            int parent = Array.FindLastIndex(items, index - 1, index, x => x.Level == items[index].Level - 1);
            // For levels [1P, 2x, 2y, 1Q], promoting x gives parent 0, End(0)=3 and insert 2,
            // which yields [P, y, x at level 1, Q].
            if (parent < 0) return items; insert = End(items, parent) - block.Length;
        }
        list.RemoveRange(index, block.Length); list.InsertRange(insert, block.Select(x => x with { Level = x.Level + delta })); return list.ToArray();
    }
    public static OutlineItem[] Adding(OutlineItem[] items, OutlineCandidate[] candidates, HashSet<string> selected)
    {
        var list = items.ToList();
        foreach (var candidate in candidates.Where(c => selected.Contains(c.Item.Id)))
        {
            var item = candidate.Item; var normalized = new string(item.Title.Where(c => !char.IsWhiteSpace(c)).ToArray());
            // A duplicate has the same page and the same whitespace-free title. The check includes
            // items added earlier in this call.
            if (list.Any(x => x.Page == item.Page && new string(x.Title.Where(c => !char.IsWhiteSpace(c)).ToArray()) == normalized)) continue;
            if (list.Count >= 2000) throw new InvalidDataException("目錄最多 2000 筆，請縮小選取範圍。");
            list.Add(new(Guid.NewGuid().ToString(), item.Title, item.Page, 1));
        }
        return list.ToArray();
    }
}
