/*
 * Holds a review job's saved state: its pages, configuration, output and history fields, and the
 * undo and redo stacks of page edits. Page changes go through EditPage, which checks the new
 * state, blocks removing the last page that could be output, skips edits that change nothing,
 * records the edit and clears redo. EditPages tags the edits of one call with a shared group id,
 * so UndoEdit and RedoEdit move the whole group together. ValidateExport checks pages and masks
 * before export, and Record appends a history event.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace JalriZa.Core;

/// <summary>
/// Captures what was reviewed, the document layout and edit history.
/// </summary>
public sealed record Job
{
    public int Version { get; set; } = 1;
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public InitialDocumentAssembly? InitialAssembly { get; init; }
    public string Fingerprint { get; init; } = "";
    public string Source { get; set; } = "";
    [JsonIgnore] public string Configuration { get; init; } = "";
    [JsonIgnore] public TextExtractionVersion ExtractionVersion { get; init; }

    /// <summary>
    /// Configuration and ExtractionVersion are not serialized themselves; they travel together
    /// under "configuration", encoded on write and decoded back into both on read.
    /// </summary>
    [JsonPropertyName("configuration")]
    public JsonElement StoredConfiguration
    {
        get => TextCoordinateConfiguration.Encode(Configuration, ExtractionVersion);
        init => (Configuration, ExtractionVersion) = TextCoordinateConfiguration.Decode(value);
    }

    public string? ProjectId { get; set; }
    public bool? ReversibleOutput { get; set; }
    public string? ReadableScope { get; init; }
    public bool? RetainNameEnding { get; set; }

    [JsonIgnore]
    public bool UsesReversible => ReversibleOutput ?? (Reversible || ProjectId is not null);
    public bool Reversible { get; set; }
    public string? LastOutput { get; set; }
    /// <summary>A temporary branch left when the work was last closed, opened instead of the source while it can be recovered.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? RestoreRecovery { get; set; }
    public string? LastOutputHash { get; set; }
    public string? ExportSignature { get; set; }
    public double ProcessingSeconds { get; set; }
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;
    public int Revision { get; set; }
    public Dictionary<string, string>? GroupRoles { get; set; }
    public Dictionary<string, int>? NameOrdinals { get; set; } = new();
    public Settings? AnalysisSettings { get; set; }
    public string[]? PublicOrganizations { get; set; }
    public int CurrentPage { get; set; }
    public List<string> Sources { get; set; } = new();
    public List<HistoryEvent>? Events { get; set; } = new();
    public List<PageState> Pages { get; init; } = new();
    public List<Edit> Undo { get; init; } = new();
    public List<Edit> Redo { get; init; } = new();

    public void EditPage(int index, Func<PageState, PageState> change, LocalStore? store = null)
    {
        var before = Pages[index];
        var next = change(before);
        // The change must keep the page's Number equal to its index, and every mask's bounds must
        // be valid; otherwise it throws before anything is modified.
        if (next.Number != index || next.Masks.Any(m => !m.Bounds.Valid))
            throw new InvalidDataException("頁面資料無效。");
        if (next.Removed)
        {
            // When every other page is already removed, removing this one is allowed only if
            // OutputPageSelection.Resolve still returns pages for it.
            var otherRemoved = Pages.Where((_, i) => i != index).All(p => p.Removed);
            if (otherRemoved && OutputPageSelection.Resolve(this, store, null, index).Length == 0)
                throw new InvalidOperationException("至少需保留一頁。");
        }
        // Equal JSON encodings count as no change, so nothing is pushed and Redo is kept.
        if (Json.Encode(before) == Json.Encode(next)) return;
        Pages[index] = next;
        Undo.Add(new(index, before, next));
        // Past 20,000 entries the oldest edit is dropped, along with the following front entries
        // of its group, so no group stays partly undoable.
        if (Undo.Count > 20_000)
        {
            var evictedGroup = Undo[0].Group;
            do { Undo.RemoveAt(0); }
            while (evictedGroup is not null && Undo.Count > 0 && Undo[0].Group == evictedGroup);
        }
        // A new edit makes the redo history invalid.
        Redo.Clear();
    }

    /// <summary>Applies the same edit to several pages as one undoable operation.</summary>
    public void EditPages(IEnumerable<int> indices, Func<PageState, PageState> change, LocalStore? store = null)
    {
        // One id for the whole call, shared by every page edited in it.
        var group = Guid.NewGuid().ToString();
        foreach (var index in indices.Distinct())
        {
            // If EditPage throws for one index, pages already edited in this call stay edited.
            var stackBefore = Undo.Count;
            EditPage(index, change, store);
            // A no-op edit pushes nothing, so the count stays the same and the previous entry is
            // not retagged.
            if (Undo.Count > stackBefore) Undo[^1] = Undo[^1] with { Group = group };
        }
    }

    /// <summary>
    /// Returns false only when Undo is empty; otherwise restores Before for the last edit and keeps
    /// popping while the top edit shares its non-null group.
    /// </summary>
    public bool UndoEdit()
    {
        if (Undo.Count == 0) return false;
        var edit = Undo[^1];
        Undo.RemoveAt(Undo.Count - 1);
        Pages[edit.Page] = edit.Before;
        Redo.Add(edit);
        while (edit.Group is not null && Undo.Count > 0 && Undo[^1].Group == edit.Group)
        {
            edit = Undo[^1];
            Undo.RemoveAt(Undo.Count - 1);
            Pages[edit.Page] = edit.Before;
            Redo.Add(edit);
        }
        return true;
    }

    /// <summary>
    /// Undo pushed a group onto Redo in reverse order, so popping it here reapplies After in the
    /// original order.
    /// </summary>
    public bool RedoEdit()
    {
        if (Redo.Count == 0) return false;
        var edit = Redo[^1];
        Redo.RemoveAt(Redo.Count - 1);
        Pages[edit.Page] = edit.After;
        Undo.Add(edit);
        while (edit.Group is not null && Redo.Count > 0 && Redo[^1].Group == edit.Group)
        {
            edit = Redo[^1];
            Redo.RemoveAt(Redo.Count - 1);
            Pages[edit.Page] = edit.After;
            Undo.Add(edit);
        }
        return true;
    }

    /// <summary>Adds a check's outcome to the history; the first file it wrote is kept as the event's output.</summary>
    public Task Record(string title, string outcome, string summary, string[] files, string source, CancellationToken token)
    {
        // Events is created if null; the work is synchronous and returns a completed task.
        token.ThrowIfCancellationRequested();
        (Events ??= []).Add(new(DateTimeOffset.UtcNow, $"{title}（{Path.GetFileName(source)}）：{outcome}。{summary}", files.FirstOrDefault()));
        return Task.CompletedTask;
    }

    public void ValidateExport(bool requireReview = true, LocalStore? store = null)
    {
        // Export needs at least one page, and when all are removed the output selection must still
        // resolve some page.
        if (Pages.Count == 0 || (Pages.All(p => p.Removed) && OutputPageSelection.Resolve(this, store).Length == 0))
            throw new InvalidOperationException("沒有可匯出的頁面。");
        if (requireReview)
        {
            if (Pages.Any(Review.Pending))
                throw new InvalidOperationException("仍有待確認範圍，請先處理人工檢查清單。");
            if (Pages.Any(p => !p.Removed && !p.Reviewed))
                throw new InvalidOperationException("請先確認所有保留頁面；辨識失敗的頁面也需人工確認。");
        }
        // Masks are checked on every page, removed pages included.
        if (Pages.SelectMany(p => p.Masks).Any(m => !m.Bounds.Valid))
            throw new InvalidDataException("遮蔽範圍無效，停止匯出。");
    }
}
