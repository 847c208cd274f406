/*
 * Carries a table session's order, inclusion and selection from one flattened list of extracted
 * tables to another. Tables of both batches are identified by their key, and only keys that occur
 * exactly once on each side yield an old-to-new index mapping. Every other field of the result is
 * computed from that mapping. Tables of the new batch that have no mapped predecessor, or whose
 * JSON encoding differs from it, are listed as changed.
 */
namespace JalriZa.Core;

/// <summary>
/// Migrates an extraction state across a different batch of extracted tables (for example
/// after a redaction removed rows or files).
/// </summary>
public static class TableSessionReextraction
{
    /// <summary>
    /// Tables with equal keys in one batch cannot be told apart, so whether a table is carried over
    /// depends on its key being unique, not merely present.
    /// </summary>
    private static (string, string, string, int) Key(ExtractedTable t) =>
        (t.SourceFingerprint, t.Format, t.Part, t.TableIndex);

    /// <summary>
    /// Maps each table of <paramref name="before"/> whose key is unique in both batches to
    /// its counterpart in <paramref name="after"/> and carries order, inclusion and
    /// selection of <paramref name="state"/> across; tables without an identical
    /// counterpart are marked as changed.
    /// </summary>
    public static TableSession Migrate(
        TableSession state,
        TableExtractionBatch before,
        TableExtractionBatch after
    )
    {
        // Indices held in the state are positions in this flattened list, with sources
        // concatenated in their given order.
        var oldTables = before.Sources.SelectMany(s => s.Tables).ToArray();
        var currentTables = after.Sources.SelectMany(s => s.Tables).ToArray();
        var currentByKey = Enumerable
            .Range(0, currentTables.Length)
            .GroupBy(i => Key(currentTables[i]))
            .ToDictionary(g => g.Key, g => g.ToArray());
        var oldByKey = Enumerable
            .Range(0, oldTables.Length)
            .GroupBy(i => Key(oldTables[i]))
            .ToDictionary(g => g.Key, g => g.ToArray());
        var mapping = new Dictionary<int, int>();

        for (var i = 0; i < oldTables.Length; i++)
        {
            var key = Key(oldTables[i]);
            // A key duplicated on either side leaves the old table unmapped, so its order,
            // inclusion and selection are dropped.
            if (oldByKey[key].Length == 1 && currentByKey.TryGetValue(key, out var same))
            {
                if (same.Length == 1)
                    mapping[i] = same[0];
            }
        }

        // Mapped tables keep their relative order first, and unmapped new tables are appended
        // later in ascending index order. For example, old Order [2,0,1] with mapping {0→1, 2→0}
        // over three new tables gives [0,1], and then [0,1,2].
        var order = Enumerable
            .Where(state.Order, mapping.ContainsKey)
            .Select(i => mapping[i])
            .ToArray();
        var selected = state.SelectedTable is { } chosen && mapping.TryGetValue(chosen, out var newChosen)
            ? newChosen
            : (int?)null;
        int? selectedCell = null;
        if (
            selected is { } table
            && state.SelectedTable is { } oldTable
            && state.SelectedCell is { } oldCell
            && oldTable < oldTables.Length
            && oldCell < oldTables[oldTable].Cells.Length
        )
        {
            var original = oldTables[oldTable].Cells[oldCell];
            // A cell stays selected only if exactly one cell of the new table has the same row,
            // column and spans; no match or several matches leave no cell selected.
            var match = Enumerable
                .Range(0, currentTables[table].Cells.Length)
                .Where(i =>
                {
                    var cell = currentTables[table].Cells[i];
                    return cell.Row == original.Row
                        && cell.Column == original.Column
                        && cell.RowSpan == original.RowSpan
                        && cell.ColumnSpan == original.ColumnSpan;
                })
                .ToArray();
            if (match.Length == 1)
                selectedCell = match[0];
        }
        // Each unique new key is reached from at most one old index, so the mapping values are
        // distinct and this inversion never meets a duplicate key.
        var inverse = mapping.ToDictionary(pair => pair.Value, pair => pair.Key);

        return state with
        {
            Version = state.Sources.Any(s => s.Format == "pdf") ? 5 : 4,
            SnapshotArchived = true,
            CellCounts = currentTables.Select(v => v.Cells.Length).ToArray(),
            Order = order.Concat(Enumerable.Range(0, currentTables.Length).Except(order)).ToArray(),
            Included = state.Included.Where(mapping.ContainsKey).Select(i => mapping[i]).Order().ToArray(),
            UnmatchedIncluded = state.Included.Count(i => !mapping.ContainsKey(i)),
            SelectedTable = selected,
            SelectedCell = selectedCell,
            ChangedTables = Enumerable
                .Range(0, currentTables.Length)
                .Where(j => !inverse.TryGetValue(j, out var original) || Json.Encode(oldTables[original]) != Json.Encode(currentTables[j]))
                .ToArray(),
        };
    }

}
