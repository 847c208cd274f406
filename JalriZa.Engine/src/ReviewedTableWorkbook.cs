/*
 * Builds the reviewed workbook bytes for the chosen tables of an Office document. The bytes must
 * hash to the job's fingerprint. Tables are extracted before and after the redaction changes are
 * applied, and the export aborts if their structure differs. Only recovery entries whose tokens
 * appear in the exported text are kept.
 */
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using JalriZa.Core;

namespace JalriZa.Engine;

public sealed record ReviewedTableWorkbookResult(
    byte[] Data,
    RecoveryEntry[] Entries,
    ExtractedTable[] Origins,
    ExtractedTable[] Tables);

public static class ReviewedTableWorkbook
{
    public static ReviewedTableWorkbookResult Prepare(
        byte[] bytes,
        string format,
        Job job,
        LocalStore store,
        bool reversible,
        int[] selected,
        CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        if (!OfficeTableExtraction.Supports(format) ||
            Convert.ToHexStringLower(SHA256.HashData(bytes)) != job.Fingerprint)
            throw new InvalidDataException("表格來源與遮蔽工作不符。");
        var original = OfficeTableExtraction.Extract(bytes, format, token);
        var document = Documents.ReadText(bytes, job.Source, TextCoordinateContext.For(job));
        // Selections are 1-based, distinct and non-empty: with 3 tables, {1,3} is valid but {0},
        // {4} or {2,2} are not. Page numbers must be exactly 0 to n-1, one for each unit.
        if (selected.Length == 0 || selected.Distinct().Count() != selected.Length ||
            selected.Any(i => i is < 1 || i > original.Length) || job.Pages.Count != document.Units.Count ||
            !job.Pages.Select(p => p.Number).Order().SequenceEqual(Enumerable.Range(0, document.Units.Count)))
            throw new InvalidDataException("選取表格或遮蔽範圍無效。");
        // The copied job carries the output mode and a new NameOrdinals collection built from the
        // job's, so planning does not alter the caller's collection.
        var forOutput = job with
        {
            ReversibleOutput = reversible,
            NameOrdinals = new(job.NameOrdinals)
        };
        var plan = new ReplacementPlan(forOutput, store);
        var output = document.Write(
            OutputPreview.OfficeChanges(document, forOutput, plan), false);
        token.ThrowIfCancellationRequested();
        var tables = OfficeTableExtraction.Extract(output, format, token);
        if (original.Length != tables.Length) throw new InvalidDataException("遮蔽後表格結構變更，未套用原選取。");
        // Tables are compared pair by pair on position, spans, origins and nested tables, so index
        // i names the same table before and after redaction.
        foreach (var (before, after) in original.Zip(tables))
        {
            if (before.Part == after.Part && before.TableIndex == after.TableIndex &&
                before.Rows == after.Rows && before.Columns == after.Columns &&
                before.Cells.Length == after.Cells.Length &&
                !before.Cells.Zip(after.Cells).Any(pair =>
                    pair.First.Row != pair.Second.Row || pair.First.Column != pair.Second.Column ||
                    pair.First.RowSpan != pair.Second.RowSpan || pair.First.ColumnSpan != pair.Second.ColumnSpan ||
                    !pair.First.Origins.SequenceEqual(pair.Second.Origins) ||
                    !pair.First.NestedTables.SequenceEqual(pair.Second.NestedTables)))
                continue;
            throw new InvalidDataException("遮蔽後表格位置變更，未套用原選取。");
        }
        var data = ExtractedTableWorkbook.ReviewedData(
            [.. selected.Select(i => tables[i - 1])], token);
        var reviewed = new TextDocument(data, "xlsx", TextExtractionVersion.Legacy);
        // The reviewed workbook text is scanned for the plan's tokens, and only the entries whose
        // tokens occur in it are returned for recovery.
        var pattern = RecoveryTokens.MatchingPattern(plan.Entries.Select(e => e.Token));
        var present = reviewed.Units.SelectMany(u => Regex.Matches(u.Text, pattern).Select(m => m.Value))
            .ToHashSet(StringComparer.Ordinal);
        // Origins come from the original tables and Tables from the redacted ones, both in
        // selection order.
        return new(data, [.. plan.Entries.Where(e => present.Contains(e.Token))],
            [.. selected.Select(i => original[i - 1])],
            [.. selected.Select(i => tables[i - 1])]);
    }
}
