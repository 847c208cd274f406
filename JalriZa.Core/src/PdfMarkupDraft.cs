/*
 * Keeps an undoable history of markup edits for one PDF, tied to a fingerprint and page count.
 * Each edit holds changes with before and after states, and the live state is rebuilt by replaying
 * edits up to Cursor, so undo and redo only move Cursor. Changing appends an edit and drops any
 * redo tail, Stepping moves Cursor, and both finish in Advance, which raises Revision and
 * revalidates. Validate replays the whole history and checks every change against the replayed
 * state. ApplyingSourceEdits and ReviewIndex lay the draft over an existing annotation index.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace JalriZa.Core;

/// <summary>
/// Cursor is how many Edits are applied. Revision rises by one on every effective change or step,
/// so it is never below the number of edits.
/// </summary>
public sealed record PdfMarkupDraft(
    int Version,
    string Fingerprint,
    int PageCount,
    int Revision,
    int Cursor,
    PdfMarkupEdit[] Edits) {
    /// <summary>
    /// A new draft starts at version 1 with no edits, revision 0 and cursor 0.
    /// </summary>
    public static PdfMarkupDraft Empty(string fingerprint, int pages) =>
        new(1, fingerprint, pages, 0, 0, []);

    [JsonIgnore]
    public bool CanUndo => Cursor > 0;
    [JsonIgnore]
    public bool CanRedo => Cursor < Edits.Length;

    /// <summary>
    /// Replays applied edits for markup ids only, skipping "source:" ids. The last change for an id
    /// wins, and a null After removes the item.
    /// </summary>
    [JsonIgnore]
    public PdfMarkupItem[] Items {
        get {
            var result = new Dictionary<string, PdfMarkupItem>(StringComparer.Ordinal);
            foreach (var edit in Edits.Take(Cursor)) {
                foreach (var change in edit.Changes.Where(c => !c.Id.StartsWith("source:", StringComparison.Ordinal))) {
                    if (change.After == null) result.Remove(change.Id);
                    else result[change.Id] = Copy(change.After);
                }
            }
            // Results are sorted by page, then by ordinal id, and each is a Copy with its own
            // arrays.
            return result.Values.OrderBy(i => i.Page).ThenBy(i => i.Id, StringComparer.Ordinal).ToArray();
        }
    }

    /// <summary>
    /// Same replay as Items, but only for "source:" ids, sorted by id; the stored edit objects are
    /// returned as they are.
    /// </summary>
    [JsonIgnore]
    public PdfSourceAnnotationEdit[] SourceEdits {
        get {
            var result = new Dictionary<string, PdfSourceAnnotationEdit>(StringComparer.Ordinal);
            foreach (var edit in Edits.Take(Cursor)) {
                foreach (var change in edit.Changes.Where(c => c.Id.StartsWith("source:", StringComparison.Ordinal))) {
                    if (change.AfterSource == null) result.Remove(change.Id);
                    else result[change.Id] = change.AfterSource;
                }
            }
            return result.Values.OrderBy(i => i.Id, StringComparer.Ordinal).ToArray();
        }
    }

    static InvalidDataException Invalid() => new("批註草稿或復原紀錄無效，未覆寫紀錄。");
    /// <summary>
    /// Builds new Rect, Color, Quad and stroke arrays so the result shares no arrays with the
    /// stored history.
    /// </summary>
    static PdfMarkupItem Copy(PdfMarkupItem item) => item with {
        Rect = [.. item.Rect],
        Color = [.. item.Color],
        Quad = item.Quad == null ? null : [.. item.Quad],
        Strokes = item.Strokes?.Select(p => p.ToArray()).ToArray()
    };

    /// <summary>
    /// Two nulls are equal and one null is not. A null Rect or Color on either side makes the items
    /// unequal, even when both are null.
    /// </summary>
    static bool Same(PdfMarkupItem? a, PdfMarkupItem? b) {
        if (a == null || b == null) return a == null && b == null;
        return a.Id == b.Id && a.Page == b.Page && a.Kind == b.Kind && a.StampText == b.StampText &&
            a.ReplyTo == b.ReplyTo && a.Contents == b.Contents && a.Author == b.Author && a.Stamp == b.Stamp &&
            SameStrokes(a.Strokes, b.Strokes) &&
            a.Opacity == b.Opacity && a.Width == b.Width && a.Rect != null && b.Rect != null && a.Rect.SequenceEqual(b.Rect) &&
            a.Color != null && b.Color != null && a.Color.SequenceEqual(b.Color) &&
            (a.Quad == null ? b.Quad == null : b.Quad != null && a.Quad.SequenceEqual(b.Quad));
    }

    /// <summary>
    /// Two null stroke lists are equal; a null inner stroke makes the lists unequal.
    /// </summary>
    static bool SameStrokes(double[][]? a, double[][]? b)
        => a == null ? b == null : b != null && a.Length == b.Length &&
            a.Zip(b).All(p => p.First != null && p.Second != null && p.First.SequenceEqual(p.Second));

    public void Validate() {
        // Only versions 1 to 6 are accepted, with at most 2000 edits. Revision must be at least
        // Edits.Length, and it must be 0 when there are no edits.
        if (Version is not (1 or 2 or 3 or 4 or 5 or 6) || !PageTransferSnapshot.HashValid(Fingerprint) ||
            PageCount is < 1 or > 100000 || Revision is < 0 or >= int.MaxValue ||
            Edits == null || Edits.Length > 2000 || Revision < Edits.Length ||
            Edits.Length == 0 && Revision != 0 || Cursor is < 0 || Cursor > Edits.Length)
            throw Invalid();
        var live = new Dictionary<string, PdfMarkupItem>(StringComparer.Ordinal);
        var liveSource = new Dictionary<string, PdfSourceAnnotationEdit>(StringComparer.Ordinal);
        var totalChanges = 0;
        foreach (var edit in Edits) {
            // The subtraction form caps total changes at 20,000 across the history without risking
            // integer overflow.
            if (edit?.Changes == null || edit.Changes.Length == 0 || edit.Changes.Length > 20_000 - totalChanges) throw Invalid();
            totalChanges += edit.Changes.Length;
            var localIds = new HashSet<string>(StringComparer.Ordinal);
            foreach (var change in edit.Changes) {
                // An id may appear only once within one edit.
                if (change == null || change.Id == null || !localIds.Add(change.Id)) throw Invalid();
                if (change.Id.StartsWith("source:", StringComparison.Ordinal)) {
                    // Source changes need version 4 or later and use only the source fields. They
                    // must change something, and Before must equal the replayed source state, so
                    // the history has to chain exactly.
                    if (Version < 4 || change.Before != null || change.After != null ||
                        change.BeforeSource == change.AfterSource ||
                        change.BeforeSource != liveSource.GetValueOrDefault(change.Id)) throw Invalid();
                    foreach (var state in new[] { change.BeforeSource, change.AfterSource }) {
                        if (state == null) continue;
                        state.Validate();
                        // The state must carry the change's own id, and the page taken from its
                        // source id must be within PageCount.
                        if (state.HistoryId != change.Id || PdfSourceAnnotationEdit.Position(state.Id)!.Value.Page >= PageCount) throw Invalid();
                    }
                    if (change.AfterSource == null) liveSource.Remove(change.Id);
                    else liveSource[change.Id] = change.AfterSource;
                    continue;
                }
                // Markup ids must be lowercase GUIDs in hyphenated "D" form. Before must match the
                // replayed item, and After must differ from Before.
                if (change.BeforeSource != null || change.AfterSource != null || !Guid.TryParseExact(change.Id, "D", out _) ||
                    change.Id != change.Id.ToLowerInvariant() || Same(change.Before, change.After) ||
                    !Same(change.Before, live.GetValueOrDefault(change.Id))) throw Invalid();
                foreach (var state in new[] { change.Before, change.After }) {
                    if (state == null) continue;
                    state.Validate();
                    // Features are tied to versions: Quad from 2, review data from 3, ReplyTo from
                    // 5 and StampText from 6.
                    if (state.Id != change.Id || state.Page >= PageCount || Version == 1 && state.Quad != null ||
                        Version < 3 && state.HasReviewData ||
                        Version < 5 && state.ReplyTo != null ||
                        Version < 6 && state.StampText != null) throw Invalid();
                }
                if (change.After == null) live.Remove(change.Id);
                else live[change.Id] = change.After;
            }
            // The live-count limit and the reply checks run after each edit, so an invalid middle
            // state fails even if later edits would repair it.
            if (live.Count + liveSource.Count > 5_000) throw Invalid();
            PdfMarkupReplies.Validate(live.Values.ToArray(), liveSource.Values.ToArray(), PageCount);
        }
    }

    public PdfMarkupDraft Changing(
        PdfMarkupItem[] upserts, string[] removing,
        PdfSourceAnnotationEdit[]? sourceEdits = null, string[]? revertingSource = null) {
        sourceEdits ??= [];
        revertingSource ??= [];
        Validate();
        // The sum is taken as long so that four large lengths cannot overflow before being
        // compared with 5,000.
        if (upserts == null || removing == null || upserts.Length > 5_000 ||
            removing.Length > 5_000 - upserts.Length || upserts.Any(i => i == null) ||
            removing.Any(i => i == null) || sourceEdits.Any(i => i == null) ||
            revertingSource.Any(i => i == null) ||
            (long)upserts.Length + removing.Length + sourceEdits.Length + revertingSource.Length > 5_000) throw Invalid();
        foreach (var item in upserts) item.Validate();
        // Ids are lowercased to match the form Validate requires.
        var cloned = upserts.Select(i => Copy(i) with { Id = i.Id.ToLowerInvariant() }).ToArray();
        var ids = removing.Select(i => i.ToLowerInvariant()).ToArray();
        var sourceIds = cloned.Select(i => i.Id).Concat(ids).Concat(sourceEdits.Select(i => i.HistoryId))
            .Concat(revertingSource.Select(i => "source:" + i)).ToArray();
        // An id may appear only once across all four lists. Reverted ids get the "source:" prefix
        // so they compare against HistoryId values.
        if (sourceIds.Distinct(StringComparer.Ordinal).Count() != sourceIds.Length) throw Invalid();
        var state = Items.ToDictionary(i => i.Id, StringComparer.Ordinal);
        var changes = new List<PdfMarkupChange>();
        foreach (var item in cloned) {
            if (item.Page >= PageCount) throw Invalid();
            var old = state.GetValueOrDefault(item.Id);
            // An upsert equal to the current item adds no change, so resending an unchanged item
            // is a no-op.
            if (!Same(old, item)) changes.Add(new(item.Id, old, item));
        }
        foreach (var id in ids) {
            // Removing an id that is not live fails instead of being ignored.
            if (!state.TryGetValue(id, out var old)) throw Invalid();
            changes.Add(new(id, old, null));
        }
        var sourceState = SourceEdits.ToDictionary(i => i.HistoryId, StringComparer.Ordinal);
        foreach (var edit in sourceEdits) {
            edit.Validate();
            if (PdfSourceAnnotationEdit.Position(edit.Id)!.Value.Page >= PageCount) throw Invalid();
            var old = sourceState.GetValueOrDefault(edit.HistoryId);
            if (old != edit)
                changes.Add(new(edit.HistoryId, null, null, old, edit));
        }
        foreach (var historyId in revertingSource) {
            if (!sourceState.TryGetValue("source:" + historyId, out var old)) throw Invalid();
            changes.Add(new(old.HistoryId, null, null, old, null));
        }
        // With no effective change the same instance is returned and Revision stays the same.
        if (changes.Count == 0) return this;
        // Version only rises. StampText forces 6, replies need at least 5, and source work at
        // least 4. Otherwise the floor is 3, 2 or 1 by feature, so a version-2 draft given a plain
        // item stays 2. Edits past Cursor are discarded, and the new edit's changes are sorted by
        // id.
        var next = this with {
            Version = cloned.Any(i => i.StampText != null) ? 6
                : cloned.Any(i => i.ReplyTo != null) ? Math.Max(Version, 5)
                : sourceEdits.Length == 0 && revertingSource.Length == 0
                    ? Math.Max(Version, cloned.Any(i => i.HasReviewData) ? 3 : cloned.Any(i => i.Quad != null) ? 2 : 1)
                    : Math.Max(Version, 4),
            Edits = [.. Edits.Take(Cursor), new([.. changes.OrderBy(c => c.Id, StringComparer.Ordinal)])]
        };
        // Moving the cursor past the new edit makes it applied; undo steps back over it.
        next = next with { Cursor = Cursor + 1 };
        return next.Advance();
    }

    public PdfMarkupDraft Stepping(bool forward) {
        Validate();
        // At either end of the history the same instance is returned, with no revision bump.
        if (forward ? !CanRedo : !CanUndo) return this;
        return (this with { Cursor = Cursor + (forward ? 1 : -1) }).Advance();
    }

    PdfMarkupDraft Advance() {
        // Keeps Revision + 1 below int.MaxValue, as Validate requires.
        if (Revision >= int.MaxValue - 1) throw Invalid();
        var next = this with { Revision = Revision + 1 };
        // Any invalid result throws here instead of being returned.
        next.Validate();
        return next;
    }

    /// <summary>
    /// Existing annotations come first with source edits applied, then draft items are added with
    /// "new:" ids. A reply target is mapped through SourceID when that resolves, otherwise kept as
    /// is, and the kind is marked "reply".
    /// </summary>
    public PdfAnnotationIndex ReviewIndex(PdfAnnotationIndex source) {
        var existing = ApplyingSourceEdits(source);
        PdfMarkupReplies.Validate(Items, SourceEdits, PageCount, source);
        var added = Items.Select(item => new PdfAnnotationItem(
            "new:" + item.Id, item.Page, item.Subtype.TrimStart('/'), item.Contents ?? "",
            item.Author ?? "", item.StampText ?? (item.Stamp is { } s ? PdfReviewInteraction.StampTitle(s) : ""), "",
            item.Rect.ToArray(), false,
            item.ReplyTo is { } target ? PdfMarkupReplies.SourceID(target) ?? target : null, false, null,
            item.ReplyTo == null ? null : "reply"));
        return (existing with {
            Items = existing.Items.Concat(added).ToArray(),
        }).ResolvingConversations();
    }

    public void RequireNewAnnotationsOnly() {
        // Throws whenever any source edit is applied, even a deletion.
        if (SourceEdits.Length != 0)
            throw new InvalidDataException("此視窗尚未支援原有批註修改預覽，未只匯出部分結果。請保留草稿；CLI可匯出完整結果。");
    }

    public PdfAnnotationIndex ApplyingSourceEdits(PdfAnnotationIndex source) {
        Validate();
        // The index must come from the same document and page count as the draft.
        if (source.Fingerprint != Fingerprint || source.Pages != PageCount)
            throw new InvalidDataException("原有批註清單與草稿來源不符。");
        var resolved = source.ResolvingConversations();
        PdfMarkupReplies.Validate(Items, SourceEdits, PageCount, resolved);
        var sourceItems = resolved.Items.ToDictionary(i => i.Id, StringComparer.Ordinal);
        var edits = SourceEdits.ToDictionary(i => i.Id, StringComparer.Ordinal);
        foreach (var edit in edits.Values) {
            edit.Validate();
            // Each edit must target an existing item of the same kind on the page encoded in its
            // id.
            if (!sourceItems.TryGetValue(edit.Id, out var item) || item.Kind != edit.Kind ||
                PdfSourceAnnotationEdit.Position(edit.Id)?.Page != item.Page)
                throw new InvalidDataException("原有批註已變更或不存在，未猜測套用修改。");
        }
        var deleted = edits.Values.Where(i => i.Deleted).Select(i => i.Id).ToHashSet(StringComparer.Ordinal);
        foreach (var item in resolved.Items) {
            // Deleting an item that a surviving item replies to is refused, so no reply is left
            // without its target.
            if (!deleted.Contains(item.Id) && item.ReplyTo is { } id && deleted.Contains(id))
                throw new InvalidDataException("所選批註仍有回覆或群組成員；請明確一併選取後再刪除。");
        }
        // Null edit fields keep the original values. Replaced contents clear TextWarning, and Rect
        // is copied for every item.
        var final = resolved.Items.Where(i => !deleted.Contains(i.Id)).Select(item =>
            edits.TryGetValue(item.Id, out var edit)
                ? item with {
                    Text = edit.Contents ?? item.Text,
                    Author = edit.Author ?? item.Author,
                    Subject = edit.Subject ?? item.Subject,
                    TextWarning = edit.Contents == null ? item.TextWarning : null,
                    Rect = item.Rect.ToArray()
                }
                : item with { Rect = item.Rect.ToArray() }).ToArray();
        return new PdfAnnotationIndex(PageCount, final, Fingerprint).ResolvingConversations();
    }
}
