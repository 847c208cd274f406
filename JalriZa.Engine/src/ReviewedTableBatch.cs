/*
 * Merges reviewed tables from 1 to 100 Office sources into one batch result. Combine requires that
 * a multi-source batch shares one parsed project GUID, builds each source's token-to-original map,
 * and checks that every reviewed table keeps its origin's layout. It flattens all tables into one
 * list under size caps, then keeps only the recovery tokens found in the selected tables and
 * rejects tokens whose originals differ between sources. The selected reviewed and origin tables
 * are serialized through ExtractedTableWorkbook.ReviewedData. Unselected blanks a table's cell
 * text and tags it, so that Combine later refuses it.
 */
using System.Text.RegularExpressions;
using JalriZa.Core;

namespace JalriZa.Engine;

/// <summary>
/// Data and Original are serialized from Tables and Origins, in that order. InputIndices holds, for
/// each selected table, the index of the source it came from.
/// </summary>
public sealed record ReviewedTableBatchResult(
    byte[] Data,
    byte[] Original,
    RecoveryEntry[] Entries,
    ExtractedTable[] Tables,
    ExtractedTable[] Origins,
    int[] InputIndices);

/// <summary>Combines reviewed Office-only tables from one explicitly selected project.</summary>
public static class ReviewedTableBatch
{
    /// <summary>
    /// The note string is the exact value Combine checks before returning, so a blanked preview
    /// table makes Combine throw.
    /// </summary>
    internal static ExtractedTable Unselected(ExtractedTable t) => t with
    {
        Cells = [.. t.Cells.Select(c => c with { Text = "" })],
        Notes = ["not-selected-preview"]
    };

    public static ReviewedTableBatchResult Combine(
        ReviewedTableBatchSource[] sources,
        int[] selected,
        bool reversible,
        CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        if (sources.Length is < 1 or > 100)
            throw new InvalidDataException("一次請選擇1至100份Office文件。");
        // A single-source batch skips this check, so its ProjectId need not be a GUID. With
        // several sources, every ProjectId must parse and equal the first.
        if (sources.Length > 1 && (!Guid.TryParse(sources[0].ProjectId, out var project)
            || sources.Any(s => !Guid.TryParse(s.ProjectId, out var sourceProject) || sourceProject != project)))
            throw new InvalidDataException("合併遮蔽表格前，請將文件加入同一案件並確認人物對應。");
        var tables = new List<ExtractedTable>();
        var origins = new List<ExtractedTable>();
        var owners = new List<int>();
        var sourceMaps = new List<Dictionary<string, string>>();
        var cells = 0;
        var retainedBytes = 0;
        for (var source = 0; source < sources.Length; source++)
        {
            var prepared = sources[source].Prepared;
            if (prepared.Tables.Length != prepared.Origins.Length)
                throw new InvalidDataException("表格準備結果不完整。");
            var values = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var entry in prepared.Entries)
            {
                // A token may repeat if it carries the same original. A repeated token with a
                // different original fails, as does an empty token or an empty original.
                if (string.IsNullOrEmpty(entry.Token) || string.IsNullOrEmpty(entry.Original)
                    || (values.TryGetValue(entry.Token, out var old) && old != entry.Original))
                    throw new InvalidDataException("表格還原代號有衝突。");
                values[entry.Token] = entry.Original;
            }
            // For permanent masking, any recovery entry at all means the tables were prepared for
            // reversible output.
            if (!reversible && values.Count != 0)
                throw new InvalidDataException("永久遮蔽不可沿用可還原表格，請重新預覽。");
            foreach (var (reviewed, origin) in prepared.Tables.Zip(prepared.Origins))
            {
                token.ThrowIfCancellationRequested();
                reviewed.Validate(token);
                origin.Validate(token);
                // Only cell text may differ between a reviewed table and its origin. Position,
                // span, origin references and nested tables must match cell by cell, in order.
                if (reviewed.Part != origin.Part || reviewed.TableIndex != origin.TableIndex
                    || reviewed.Rows != origin.Rows || reviewed.Columns != origin.Columns
                    || reviewed.Cells.Length != origin.Cells.Length
                    || reviewed.Cells.Zip(origin.Cells).Any(pair =>
                        pair.First.Row != pair.Second.Row || pair.First.Column != pair.Second.Column
                        || pair.First.RowSpan != pair.Second.RowSpan || pair.First.ColumnSpan != pair.Second.ColumnSpan
                        || !pair.First.Origins.SequenceEqual(pair.Second.Origins)
                        || !pair.First.NestedTables.SequenceEqual(pair.Second.NestedTables)))
                    throw new InvalidDataException("表格結構與原始來源不符。");
                cells += reviewed.Cells.Length;
                // This counts UTF-16 string lengths rather than encoded bytes, summed over both
                // the reviewed and the origin text.
                retainedBytes += reviewed.Cells.Sum(c => c.Text.Length) + origin.Cells.Sum(c => c.Text.Length);
                // The table cap is checked before the add, so up to 1,000 tables pass. Cells are
                // counted before this check, so 100,000 cells pass and 100,001 fail.
                if (tables.Count >= 1_000 || cells > 100_000 || retainedBytes > 8_000_000)
                    throw new InvalidDataException("合併表格超過處理上限。");
                tables.Add(reviewed with { SourceFingerprint = origin.SourceFingerprint });
                origins.Add(origin);
                owners.Add(source);
            }
            sourceMaps.Add(values);
        }
        // Selections are 1-based positions in the flattened list across all sources. For example,
        // with sources holding 3 and 2 tables, selection 4 means the first table of the second
        // source.
        if (selected.Length is 0 || selected.Distinct().Count() != selected.Length
            || selected.Any(n => n < 1 || n > tables.Count))
            throw new InvalidDataException("選取表格無效。");
        var merged = new Dictionary<string, string>(StringComparer.Ordinal);
        // Sources are visited in ascending index order, so conflicts are found in the same order
        // whatever the order of the selection.
        foreach (var owner in selected.Select(n => owners[n - 1]).Distinct().Order())
        {
            var local = sourceMaps[owner];
            var localPattern = RecoveryTokens.MatchingPattern(local.Keys);
            // Only tokens that actually appear in this source's selected cells reach merged;
            // unused entries are dropped.
            var present = selected.Where(n => owners[n - 1] == owner)
                .SelectMany(n => tables[n - 1].Cells)
                .SelectMany(c => Regex.Matches(c.Text, localPattern).Select(m => m.Value)).ToHashSet(StringComparer.Ordinal);
            foreach (var (code, original) in local.Where(pair => present.Contains(pair.Key)))
            {
                if (merged.TryGetValue(code, out var old) && old != original)
                    throw new InvalidDataException("不同文件的同一還原代號指向不同資料，請先在案件中確認。");
                merged[code] = original;
            }
        }
        var mergedPattern = RecoveryTokens.MatchingPattern(merged.Keys);
        var modified = new HashSet<string>(StringComparer.Ordinal);
        // This second pass matches every merged token in every selected cell. It throws when a
        // cell contains another source's token that its own source maps differently or does not
        // map.
        foreach (var n in selected)
        {
            foreach (var cell in tables[n - 1].Cells)
            {
                foreach (Match match in Regex.Matches(cell.Text, mergedPattern))
                {
                    var code = match.Value;
                    if (merged.TryGetValue(code, out var value))
                    {
                        if (!sourceMaps[owners[n - 1]].TryGetValue(code, out var old) || old != value)
                            throw new InvalidDataException("其他文件的原文與還原代號相同，無法安全合併；請先確認案件資料。");
                        modified.Add(code);
                    }
                }
            }
        }
        if (selected.Any(n => tables[n - 1].Notes.Contains("not-selected-preview")))
            throw new InvalidDataException("表格選取已變更，請更新遮蔽預覽。");
        var indices = selected.Select(n => n - 1).ToArray();
        var selectedTables = indices.Select(i => tables[i]).ToArray();
        var selectedOrigins = indices.Select(i => origins[i]).ToArray();
        // Entries are the matched tokens in ordinal order, each paired with its merged original.
        return new(ExtractedTableWorkbook.ReviewedData(selectedTables, token),
            ExtractedTableWorkbook.ReviewedData(selectedOrigins, token),
            modified.Order(StringComparer.Ordinal).Select(code => new RecoveryEntry(code, merged[code])).ToArray(),
            selectedTables, selectedOrigins, indices.Select(i => owners[i]).ToArray());
    }
}
