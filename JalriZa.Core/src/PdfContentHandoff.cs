/*
 * Keeps an undo/redo timeline of PDF content edits as a chain of fingerprints, and checks an
 * edited copy before it is handed to the workflow. PdfContentDraft stores only appended events;
 * every derived property replays them from the starting fingerprint and throws on any break in the
 * Before/After chain. Adding and Stepping build one event, append it, and validate the new record
 * before returning it. PdfContentHandoff.Validate checks the copy's fingerprints, path, file
 * content and project ownership; Open runs it inside a work scope, opens the job, validates again,
 * then attaches the project.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace JalriZa.Core;
public sealed record PdfContentEditEvent(
    string Action, string Kind, string Before, string After, int[] Pages, DateTimeOffset Created);
/// <summary>One source-bound timeline; document pages are not persisted here.</summary>
public sealed record PdfContentDraft(
    int Version, string Fingerprint, int PageCount, PdfContentEditEvent[] Events) {
    /// <summary>
    /// Counts every event, undo and redo included; Append throws at this size instead of dropping
    /// old entries.
    /// </summary>
    public const int EventLimit = 2000;
    static bool ValidKind(string kind) => kind is "insert-text" or "replace-text" or "insert-image" or "move-image" or "replace-image";
    public static PdfContentDraft Empty(string hash, int pages) => new(1, hash, pages, []);
    [JsonIgnore] public int Revision => Events.Length;
    [JsonIgnore] public string CurrentFingerprint
        => Replay() is ([.. var history], var cursor) && cursor > 0 ? history[cursor - 1].After : Fingerprint;
    [JsonIgnore] public bool CanUndo => Replay().Cursor > 0;
    [JsonIgnore] public bool CanRedo => Replay().Cursor < Replay().Events.Count;
    /// <summary>
    /// Only edits before the cursor count, so pages touched by undone edits drop out; the result is
    /// sorted and distinct.
    /// </summary>
    [JsonIgnore] public int[] ReviewPages => Replay() is ([.. var history], var cursor)
        ? history.Take(cursor).SelectMany(e => e.Pages).Distinct().Order().ToArray()
        : [];
    [JsonIgnore] public int[] OCRPages => Replay() is ([.. var history], var cursor)
        ? history.Take(cursor).Where(e => e.Kind is "insert-image" or "move-image" or "replace-image")
            .SelectMany(e => e.Pages).Distinct().Order().ToArray()
        : [];
    public void Validate() => Replay();
    static InvalidDataException Invalid()
        => new("PDF內容編輯歷程無效，未覆寫紀錄。");
    (List<PdfContentEditEvent> Events, int Cursor) Replay() {
        if (Version != 1 || !RevisionDraft.ValidHash(Fingerprint) || PageCount is < 1 or > 100000 || Events == null || Events.Length > EventLimit)
            throw Invalid();
        List<PdfContentEditEvent> history = [];
        int cursor = 0; string current = Fingerprint;
        foreach (PdfContentEditEvent e in Events) {
            // Each event must continue from the current fingerprint, actually change it, carry a
            // creation time, and list sorted, distinct, in-range pages.
            if (e == null || !RevisionDraft.ValidHash(e.Before) || !RevisionDraft.ValidHash(e.After) || e.Before != current || e.Before == e.After || e.Created == default
                || e.Pages == null || e.Pages.Length == 0 || e.Pages.Length > PageCount || e.Pages.Any(p => p < 0 || p >= PageCount)
                || !e.Pages.SequenceEqual(e.Pages.Distinct().Order())) throw Invalid();
            if (e.Action == "edit") {
                if (!ValidKind(e.Kind)) throw Invalid();
                // A new edit after undos discards the redo branch: history [e1,e2] with cursor 1
                // becomes [e1,e3] with cursor 2.
                history.RemoveRange(cursor, history.Count - cursor);
                history.Add(e); cursor++;
            } else if (e.Action == "undo") {
                // An undo must return to the Before of the edit just below the cursor and name the
                // same pages.
                if (e.Kind != "undo" || cursor == 0 || e.After != history[cursor - 1].Before
                    || !e.Pages.AsSpan().SequenceEqual(history[cursor - 1].Pages)) throw Invalid();
                cursor--;
            } else if (e.Action == "redo") {
                // A redo must reach the After of the edit at the cursor.
                if (e.Kind != "redo" || cursor >= history.Count || e.After != history[cursor].After
                    || !e.Pages.AsSpan().SequenceEqual(history[cursor].Pages)) throw Invalid();
                cursor++;
            } else throw Invalid();
            current = e.After;
        }
        return (history, cursor);
    }
    public PdfContentDraft Adding(string hash, string kind, int[] pages) {
        // The kind and the null-or-empty page list are not checked here; Append's validation
        // rejects them.
        Validate();
        PdfContentEditEvent e = new("edit", kind, CurrentFingerprint, hash,
            pages != null ? pages.Distinct().Order().ToArray() : null!, DateTimeOffset.UtcNow);
        return Append(e);
    }
    public PdfContentDraft Stepping(bool forward) {
        (List<PdfContentEditEvent> history, int cursor) = Replay();
        // With nothing to undo or redo, the same instance comes back and no event is recorded.
        if (forward ? cursor == history.Count : cursor == 0) return this;
        PdfContentEditEvent edited = history[forward ? cursor : cursor - 1];
        string action = forward ? "redo" : "undo";
        return Append(new(action, action, CurrentFingerprint, forward ? edited.After : edited.Before,
            edited.Pages.ToArray(), DateTimeOffset.UtcNow));
    }
    PdfContentDraft Append(PdfContentEditEvent e) {
        // The limit is checked before copying, and the copy is replayed, so a returned draft
        // always validates.
        if (Events.Length >= EventLimit) throw new InvalidDataException("PDF編輯歷程已達容量上限，未刪除舊復原紀錄。");
        PdfContentDraft d = this with {
            Events = [.. Events, e]
        };
        d.Validate();
        return d;
    }
}
public sealed record PdfContentOpenedCopy(Job Job, bool StartAnalysis);
public static class PdfContentHandoff {
    /// <summary>The browser copy is not relationship proof by itself.</summary>
    public static async Task Validate(
        LocalStore store, PdfContentExportResult copy, CancellationToken token = default) {
        token.ThrowIfCancellationRequested();
        // Both fingerprints must be 64 hex characters, and the output must be a fully qualified
        // .pdf path.
        if (copy.SourceFingerprint == null || copy.SourceFingerprint.Length != 64
            || !copy.SourceFingerprint.All(Uri.IsHexDigit)
            || copy.Fingerprint.Length != 64 || !copy.Fingerprint.All(Uri.IsHexDigit)
            || !Path.IsPathFullyQualified(copy.Output) || !copy.Output.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("編輯副本缺少有效來源證明，請重新另存。");
        store.Workspace?.RequirePath(copy.Output, false);
        // The file on disk is hashed again, so a copy changed after export is refused.
        if (await LocalStore.Fingerprint(copy.Output, token) != copy.Fingerprint)
            throw new InvalidDataException("編輯副本已改變，未開始辨識。請重新開啟目前的文件。");
        Projects projects = new(store);
        // The source's owner must match the copy's project exactly, a null owner matching only a
        // null project.
        if (projects.Owner(copy.SourceFingerprint) != copy.ProjectId)
            throw new InvalidDataException("原件的案件歸屬已變更，請重新另存編輯副本。");
        string ?owner = projects.Owner(copy.Fingerprint);
        // An unowned copy passes; one owned by another project is refused.
        if (owner != null && owner != copy.ProjectId)
            throw new InvalidDataException("編輯副本已屬於其他案件，請從該案件開啟文件。");
    }
    public static async Task<PdfContentOpenedCopy> Open(
        LocalStore store, Workflow workflow,
        PdfContentExportResult copy, CancellationToken token = default) {
        bool existing;
        using (DocumentWorkScope work = store.BeginWork(copy.Fingerprint)) {
            await Validate(work.Store, copy, token);
            // Read inside the work scope, before the workflow opens the file.
            existing = work.Store.Load(copy.Fingerprint) != null;
        }
        Job job = await workflow.Open(copy.Output, token, null, copy.Fingerprint);
        // Ownership and file content are checked again after the open, since they can change while
        // it runs.
        await Validate(store, copy, token);
        if (job.ProjectId != null && job.ProjectId != copy.ProjectId)
            throw new InvalidDataException("副本的處理紀錄屬於其他案件，未開始辨識。");
        if (copy.ProjectId != null && job.ProjectId == null)
            new Projects(store).Attach(job, copy.ProjectId);
        // Analysis starts only when no stored record existed for this fingerprint before opening.
        return new(job, !existing);
    }
}
/// <summary>Stable object identity for one selectable browser text run.</summary>
public sealed record PdfContentTextTarget(string Fingerprint, int Page, int Object, string Text) {
    /// <summary>A text object with no characters; it keeps its slot but cannot be edited.</summary>
    [JsonIgnore] public bool Empty => string.IsNullOrEmpty(Text);
    /// <summary>Set by the inventory: not active, drawn invisibly, without a box on the page, clipped.</summary>
    public bool Hidden { get; init; }
    public bool Invisible { get; init; }
    public bool OffPage { get; init; }
    public bool Uncertain { get; init; }
}
