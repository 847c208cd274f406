using System.Globalization;
using System.Text;
using System.Text.Json.Serialization;

namespace JalriZa.Core;

/// <summary>
/// Reversible project state for the table workbench. It owns selections,
/// revisions, and per-file PDF picks, but never source bytes or table cells.
/// Every read recomputes the current extraction signature before applying them.
/// </summary>
public record TableSession(
    int Version,
    string Id,
    string CreatedAt,
    string SnapshotFingerprint,
    int[] CellCounts,
    int Revision,
    string UpdatedAt,
    TableSessionSource[] Sources,
    int[] Order,
    int[] Included,
    int? SelectedTable,
    int? SelectedCell,
    double Zoom,
    string? OutputMode = null,
    bool? SnapshotArchived = null,
    TableSessionExtraction[]? ExtractionHistory = null,
    int[]? ChangedTables = null,
    int? UnmatchedIncluded = null)
{
    /// <summary>Session JSON version currently written by this engine.</summary>
    [JsonIgnore]
    public int StorageVersion =>
        (SnapshotArchived == true ? 4 : 2)
        + (Sources.Any(s => s.Format == "pdf") ? 1 : 0);

    /// <summary>Output mode with the backward-compatible missing field default.</summary>
    [JsonIgnore]
    public string EffectiveOutputMode => OutputMode ?? "original";

    /// <summary>Creates an unrevised session from a freshly normalized extraction.</summary>
    /// <param name="batch">The normalized extraction to snapshot. The session stores no cell matrices.</param>
    /// <param name="snapshotFingerprint">Canonical identity of the source snapshot.</param>
    /// <returns>A new session for the same batch, order, and inclusion state.</returns>
    public static TableSession Create(
        TableExtractionBatch batch, string snapshotFingerprint)
    {
        // Uses the same canonical layout that ValidTimestamp requires, so a freshly created
        // session passes its own check.
        string now = DateTimeOffset.UtcNow.ToString(
            "yyyy-MM-dd'T'HH:mm:ss'Z'",
            CultureInfo.InvariantCulture);
        // Tables from all sources are flattened into one global index space. For example, sources
        // holding 2 and 3 tables give indices 0 through 4.
        int[] counts = batch.Sources
            .SelectMany(s => s.Tables)
            .Select(t => t.Cells.Length)
            .ToArray();
        // The identity permutation over all tables, which is also copied as the included list, so
        // every table starts included and in extraction order.
        int[] order = Enumerable.Range(0, counts.Length).ToArray();
        // A batch of version 2 yields session version 3, and any other batch yields 2. Validate
        // accepts version 3 only when some source is a PDF.
        return new(batch.Version == 2
                ? 3
                : 2,
            batch.Signature, now, snapshotFingerprint, counts, 0, now,
            batch.Sources.Select(TableSessionSource.From).ToArray(), order,
            [.. order], counts.Length == 0 ? null : 0, null, 1,
            "original");
    }

    /// <summary>
    /// Checks every revision invariant, including persisted PDF
    /// metadata, before any extracted fields are read.
    /// </summary>
    /// <param name="token">Cancellation checked across every source fingerprint.</param>
    /// <exception cref="InvalidDataException">
    /// The stored revision is inconsistent with its own saved extraction signature.
    /// </exception>
    public void Validate(CancellationToken token = default)
    {
        // Every rejection throws the same message, so an inconsistent stored state is never partly
        // applied.
        Exception Invalid()
        {
            return new InvalidDataException("表格工作紀錄無效，未套用舊選取。");
        }

        // Checked before any field is read, so a cancelled load never reaches the per-entry or
        // per-source work.
        token.ThrowIfCancellationRequested();
        // Legacy version-1 data omitted the output mode key.
        bool invalid = !(Version == 1 && OutputMode is null ||
            Version is >= 2 and <= 5 && OutputMode is
                "original" or "reversible" or "permanent") ||
            !PageTransferSnapshot.HashValid(Id) ||
            !PageTransferSnapshot.HashValid(SnapshotFingerprint) ||
            Revision is < 0 or >= int.MaxValue - 1 ||
            !ValidTimestamp(CreatedAt) || !ValidTimestamp(UpdatedAt) ||
            StringComparer.Ordinal.Compare(UpdatedAt, CreatedAt) < 0 ||
            Sources is null || Sources.Length is < 1 or > 100 ||
            CellCounts is not { Length: <= 1000 } ||
            CellCounts.Any(n => n is < 0 or > 100_000) ||
            CellCounts.Sum() > 100_000 ||
            Order is null || Included is null ||
            Order.Length != CellCounts.Length ||
            !Order.Order().SequenceEqual(Enumerable.Range(0, CellCounts.Length)) ||
            !Included.SequenceEqual(Included.Distinct().Order()) ||
            Included.Any(n => n < 0 || n >= CellCounts.Length) ||
            !double.IsFinite(Zoom) || Zoom is < .6 or > 2 ||
            SelectedTable is < 0 ||
            SelectedTable is not null &&
                SelectedTable.Value >= CellCounts.Length ||
            SelectedCell is not null &&
                (SelectedCell.Value < 0 ||
                SelectedTable is null ||
                SelectedCell.Value >= CellCounts[SelectedTable.Value]) ||
            Version >= 4 != (SnapshotArchived == true) ||
            (ExtractionHistory?.Length ?? 0) > 100 ||
            ChangedTables is not null && (!ChangedTables.SequenceEqual(
                ChangedTables.Distinct().Order()) ||
                ChangedTables.Any(n => n < 0 || n >= CellCounts.Length)) ||
            UnmatchedIncluded is not null and (< 0 or > 1000) ||
            Version < 4 && (ExtractionHistory is not null ||
                ChangedTables is not null || UnmatchedIncluded is not null);
        // The structural checks must pass first. The loops below index CellCounts by SelectedTable
        // and walk Sources, and would otherwise fail on null or out-of-range data.
        if (invalid)
            throw Invalid();
        // Entries validate against this session, and the cancellation token is passed through to
        // each one.
        var extractionIds = new HashSet<string>();
        foreach (TableSessionExtraction entry in ExtractionHistory ??
                 Array.Empty<TableSessionExtraction>())
        {
            // Each history entry needs a unique Id and a timestamp within the session's own
            // CreatedAt..UpdatedAt span. Ordinal comparison is valid only because ValidTimestamp
            // fixes the 20-character UTC layout.
            if (entry is null || !extractionIds.Add(entry.Id) ||
                !ValidTimestamp(entry.RecordedAt) ||
                StringComparer.Ordinal.Compare(entry.RecordedAt, CreatedAt) < 0 ||
                StringComparer.Ordinal.Compare(entry.RecordedAt, UpdatedAt) > 0)
                throw Invalid();
            entry.Validate(this, token);
        }
        // Duplicate source fingerprints are rejected, so each file appears once in the signature.
        var fingerprints = new HashSet<string>();
        foreach (TableSessionSource source in Sources)
        {
            // Paths are capped at 32768 UTF-8 bytes and must contain no control characters.
            if (source is null || string.IsNullOrEmpty(source.Path) ||
                Encoding.UTF8.GetByteCount(source.Path) > 32768 ||
                source.Path.Any(char.IsControl) ||
                !PageTransferSnapshot.HashValid(source.Fingerprint) ||
                !fingerprints.Add(source.Fingerprint) ||
                source.Format is not ("docx" or "xlsx" or "pptx" or "odt") &&
                (Version is not (3 or 5) || source.Format is not "pdf"))
                throw Invalid();
        }
        // The version and the sources must agree both ways: versions 3 and 5 require at least one
        // PDF source, and any other version must contain none.
        if ((Version is 3 or 5) != Sources.Any(s => s.Format == "pdf"))
            throw Invalid();
        // Persisted PDF page candidates and chronological cell-region evidence
        // share one validator with extraction input.
        foreach (TableSessionSource source in Sources)
            new TableExtractionInput(source.Path, source.Fingerprint,
                source.Format, Array.Empty<ExtractedTable>(), source.PdfPicks,
                null, null).ValidatePdfMetadata(false);
        // The stored Id must match the signature recomputed from the saved sources with empty
        // tables, so a session saved for a different file set or different PDF picks is rejected.
        if (!TableExtractionBatch.Create(Sources.Select(s =>
            new TableExtractionInput(s.Path, s.Fingerprint, s.Format,
                Array.Empty<ExtractedTable>(), s.PdfPicks, null, null)).ToArray()).
            Signature.Equals(Id, StringComparison.Ordinal))
            throw Invalid();
    }

    /// <summary>
    /// Accepts only the exact form yyyy-MM-ddTHH:mm:ssZ. A null value or any other length fails at
    /// once.
    /// </summary>
    internal static bool ValidTimestamp(string? text)
    {
        // Formatting the parsed moment again and requiring an exact match rejects text that parses
        // but is not canonical, so the ordinal timestamp comparisons stay chronological.
        return text is { Length: 20 } &&
            DateTimeOffset.TryParseExact(text, "yyyy-MM-dd'T'HH:mm:ss'Z'",
                CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal,
                out DateTimeOffset moment) &&
            moment.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'",
                CultureInfo.InvariantCulture).Equals(text, StringComparison.Ordinal);
    }
}

/// <summary>Session loaded for a snapshot, retained across transient save failures.</summary>
public record ResumedTableSession(
    TableSession Session, TableExtractionBatch Batch, bool Reused);
