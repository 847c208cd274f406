namespace JalriZa.Core;

public record TableSessionHistory(TableSession[] Entries, int Unreadable, bool HasMore);

/// <summary>
/// An immutable restore point of one <see cref="TableSession"/> extraction state.
///
/// Only what <see cref="TableSession"/> already derives is captured
/// (SnapshotFingerprint, CellCounts, Order, Included, SelectedTable, SelectedCell, Zoom,
/// OutputMode, ChangedTables, UnmatchedIncluded); nothing is re-extracted.
/// </summary>
public sealed record TableSessionExtraction(
    string Id,
    string RecordedAt,
    string SnapshotFingerprint,
    string OutputMode,
    int[] CellCounts,
    int[] Order,
    int[] Included,
    int? SelectedTable,
    int? SelectedCell,
    double Zoom,
    int[]? ChangedTables = null,
    int? UnmatchedIncluded = null)
{
    /// <summary>Captures the client's current extraction state as a new version.</summary>
    public static TableSessionExtraction Capture(TableSession s)
    {
        return new TableSessionExtraction(
            Guid.NewGuid().ToString("D").ToUpperInvariant(),
            s.UpdatedAt,
            s.SnapshotFingerprint,
            s.EffectiveOutputMode,
            s.CellCounts.ToArray(),
            s.Order.ToArray(),
            s.Included.ToArray(),
            s.SelectedTable,
            s.SelectedCell,
            s.Zoom,
            s.ChangedTables?.ToArray(),
            s.UnmatchedIncluded);
    }

    /// <summary>
    /// Applies this snapshot to a state: the captured fields are taken as they are,
    /// all other fields are left alone and the extraction history is cleared.
    /// </summary>
    public TableSession Applying(TableSession state)
    {
        // Version depends on whether any source is a PDF: 5 if so, otherwise 4.
        var result = state with
        {
            Version = state.Sources.Any(s => s.Format == "pdf") ? 5 : 4,
            SnapshotArchived = true,
            SnapshotFingerprint = SnapshotFingerprint,
            CellCounts = CellCounts.ToArray(),
            Order = Order.ToArray(),
            Included = Included.ToArray(),
            SelectedTable = SelectedTable,
            SelectedCell = SelectedCell,
            Zoom = Zoom,
            OutputMode = OutputMode,
            // Set in the with-expression, so these fields are assigned on the copy, not the state
            // passed in.
            ChangedTables = ChangedTables?.ToArray(),
            UnmatchedIncluded = UnmatchedIncluded,
            // Clearing the history keeps a restored state from carrying entries of other restore
            // points.
            ExtractionHistory = null,
        };
        return result;
    }

    /// <summary>
    /// Checks the snapshot against a reference state before it is restored; nothing is changed.
    /// </summary>
    public void Validate(TableSession reference, CancellationToken token = default)
    {
        // The Id must be a GUID in upper-case "D" form, exactly as Capture writes it; a lower-case
        // form of the same GUID fails.
        if (
            !Guid.TryParseExact(Id, "D", out var guid)
            || guid.ToString("D").ToUpperInvariant() != Id
        )
            throw new InvalidDataException("表格萃取版本識別無效。");
        if (CellCounts is null || Order is null || Included is null)
            throw new InvalidDataException("表格萃取版本無效。");

        // Validation runs on the applied copy, so the snapshot must fit the reference state's own
        // sources.
        Applying(reference).Validate(token);
    }
}
