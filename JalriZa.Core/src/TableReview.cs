/*
 * Holds an editable copy of a table review session next to the last saved copy, and lets only one
 * save run at a time. Replace checks and swaps in a new working value, and IsDirty compares just
 * the review fields against the saved copy. BeginSave tags a copy with a fresh id, and Accept
 * adopts the reply only if it matches that request. Reject or Dispose clear the pending id.
 * TableSessionSource describes one input file and compares arrays of them field by field.
 */
namespace JalriZa.Core;

public sealed class TableReviewDraft : IDisposable
{
    /// <summary>
    /// Baseline for IsDirty; after construction only Accept changes it.
    /// </summary>
    private TableSession persisted;
    /// <summary>
    /// Id of the save in flight, or null when none is pending.
    /// </summary>
    private Guid? active;
    public TableSession Value { get; private set; }
    public TableReviewDraft(TableSession value)
    { value.Validate(); Value = Copy(value); persisted = Copy(value); }
    /// <summary>
    /// The four arrays are cloned so that later changes to the caller's arrays reach neither Value
    /// nor persisted.
    /// </summary>
    private static TableSession Copy(TableSession value) => value with
    { Sources = value.Sources.ToArray(), CellCounts = value.CellCounts.ToArray(),
      Order = value.Order.ToArray(), Included = value.Included.ToArray() };
    private static bool SameReview(TableSession a, TableSession b)
        => a.EffectiveOutputMode == b.EffectiveOutputMode
        && a.Order.SequenceEqual(b.Order) && a.Included.SequenceEqual(b.Included)
        && a.SelectedTable == b.SelectedTable && a.SelectedCell == b.SelectedCell
        && a.Zoom == b.Zoom;
    public bool IsDirty => !SameReview(Value, persisted);
    public bool IsSaving => active is not null;
    public void Replace(int[] order, int[] included, int? table, int? cell,
        double zoom, string? outputMode = null)
    {
        var next = Value with
        { Version = Value.StorageVersion,
          OutputMode = outputMode ?? Value.EffectiveOutputMode,
          Order = order.ToArray(), Included = included.ToArray(),
          SelectedTable = table, SelectedCell = cell, Zoom = zoom };
        // Validate runs before the assignment, so input that fails it leaves Value unchanged.
        next.Validate(); Value = next;
    }
    public Request? BeginSave()
    {
        // Null means there is nothing to send, or a save is still pending.
        if (!IsDirty || active is not null) return null;
        var id = Guid.NewGuid(); active = id; return new(id, Copy(Value));
    }
    public void Accept(Request request, TableSession saved)
    {
        saved.Validate();
        // For example, a request at revision 4 needs a reply at revision 5 with the same snapshot
        // fields and review fields, and an UpdatedAt that is not earlier by ordinal order;
        // otherwise it throws and keeps active set.
        if (active != request.Id || saved.Id != Value.Id
            || saved.Revision != request.Value.Revision + 1
            || saved.CreatedAt != request.Value.CreatedAt
            || saved.SnapshotFingerprint != request.Value.SnapshotFingerprint
            || !saved.Sources.SequenceEqual(request.Value.Sources)
            || !saved.CellCounts.SequenceEqual(request.Value.CellCounts)
            || saved.SnapshotArchived != request.Value.SnapshotArchived
            || Json.Encode(saved.ExtractionHistory) != Json.Encode(request.Value.ExtractionHistory)
            || Json.Encode(saved.ChangedTables) != Json.Encode(request.Value.ChangedTables)
            || saved.UnmatchedIncluded != request.Value.UnmatchedIncluded
            || StringComparer.Ordinal.Compare(saved.UpdatedAt, request.Value.UpdatedAt) < 0
            || !SameReview(saved, request.Value))
            throw new InvalidDataException("表格保存回應與目前工作不符，未覆寫畫面上的選取。");
        persisted = Copy(saved);
        // Only the revision and timestamp are taken over, so edits made during the save stay in
        // Value and keep IsDirty true.
        Value = Value with { Revision = saved.Revision, UpdatedAt = saved.UpdatedAt };
        active = null;
    }
    public void Reject(Request request)
    { if (active == request.Id) active = null; }
    /// <summary>Drops the outstanding save, so a reply that arrives after the draft was replaced is refused.</summary>
    public void Dispose() => active = null;
    public sealed record Request(Guid Id, TableSession Value);
}
public record TableSessionSource(string Path, string Fingerprint, string Format,
    PdfTablePick[]? PdfPicks = null)
{
    public static TableSessionSource From(TableExtractionInput input)
        => new(input.Path, input.Fingerprint, input.Format, input.PdfPicks);
    /// <summary>
    /// Sources are paired by position, so the same files in another order compare unequal.
    /// </summary>
    public static bool Same(TableSessionSource[] a, TableSessionSource[] b)
        => a.Length == b.Length && a.Zip(b).All(p => p.First.Path == p.Second.Path
            && p.First.Fingerprint == p.Second.Fingerprint
            && p.First.Format == p.Second.Format
            && PdfTablePick.Same(p.First.PdfPicks, p.Second.PdfPicks));
}
