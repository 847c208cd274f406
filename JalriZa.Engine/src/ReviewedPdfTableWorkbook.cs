/*
 * Produces masked copies of the PDF tables a user selected. Each selected cell becomes a one-line
 * synthetic page. That page carries the enabled page masks that overlap the cell, turned into text
 * offsets through the cell's glyph geometry. A ReplacementPlan built over these synthetic pages
 * supplies each replacement. Edits are applied per cell and the texts are written back into the
 * tables in the same order. The result keeps only the plan entries whose tokens still appear in
 * the output.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using JalriZa.Core;

namespace JalriZa.Engine;

public sealed record ReviewedTableBatchSource(ReviewedTableWorkbookResult Prepared, string ProjectId);

public static class ReviewedPdfTableWorkbook
{
    public static ReviewedTableWorkbookResult Prepare(TableExtractionInput input, Job job, LocalStore store,
        bool reversible, int[] selected, CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested(); input.ValidatePdfMetadata(snapshot: true);
        // Selected indexes are 1-based, non-empty and distinct, and job page numbers must be
        // exactly 0 to count-1.
        if (input.Format != "pdf" || input.Fingerprint != job.Fingerprint || input.PdfPageCount is not int count ||
            job.Pages.Count != count || !job.Pages.Select(p => p.Number).Order().SequenceEqual(Enumerable.Range(0, count)) ||
            selected.Length == 0 || selected.Distinct().Count() != selected.Length ||
            selected.Any(i => i < 1 || i > input.Tables.Length) ||
            job.Pages.SelectMany(p => p.Masks).Any(m => !m.Bounds.Valid)) throw new InvalidDataException("PDF表格選取或遮蔽範圍無效。");
        var pages = new List<PageState>(); var masks = new List<List<(Mask Mask, PdfTableTextRange Range)>>(); var outputTables = new List<ExtractedTable>(); int inputLength = 0;
        foreach (int selectedIndex in selected.Select(i => i - 1))
        {
            // A table is tied to the job page of its first listed page.
            var table = input.Tables[selectedIndex]; var pageState = job.Pages.Single(p => p.Number == table.Pages[0]);
            if (pageState.Removed) throw new InvalidDataException("選取表格位於已移除頁面，請先取消選取該表格。");
            if (table.Notes.Contains("ocr-text-unverified")) throw new InvalidDataException("掃描表格請先另存原文 XLSX，再開啟該檔案進行文字遮蔽；目前不能直接套用原 PDF 的遮蔽位置。");
            outputTables.Add(table);
            // Cells and their PDF sources are paired by position.
            foreach (var item in table.Cells.Zip(input.PdfSources[selectedIndex]))
            {
                token.ThrowIfCancellationRequested(); var cell = item.First; var anchor = item.Second;
                if (anchor.Glyphs is null) throw new InvalidDataException("PDF表格缺少逐字座標，請重新建立工作。");
                PdfTableTextGeometry.Validate(anchor.Glyphs, cell.Text, anchor.Bounds, token);
                var cellMasks = new List<Mask>(); var ranges = new List<(Mask Mask, PdfTableTextRange Range)>();
                // A mask applies only when both the width and height of its intersection with the
                // cell box are positive; a mask from X 10 with width 5 ends at 15 and misses a
                // cell starting at 15.
                foreach (var mask in pageState.Masks.Where(m => m.Enabled && Math.Min(m.Bounds.X + m.Bounds.Width, anchor.Bounds[0] + anchor.Bounds[2]) > Math.Max(m.Bounds.X, anchor.Bounds[0]) && Math.Min(m.Bounds.Y + m.Bounds.Height, anchor.Bounds[1] + anchor.Bounds[3]) > Math.Max(m.Bounds.Y, anchor.Bounds[1])))
                    foreach (var range in PdfTableTextGeometry.Ranges(cell.Text, anchor, mask.Bounds, token))
                    {
                        string range_text = cell.Text.Substring(range.Offset, range.Length);
                        bool identity = PdfTableTextGeometry.MatchesIdentity(cell.Text, anchor, range, mask.Text, token);
                        // A manual mask with empty text marks an area without known text, so it
                        // takes whatever text the range covers.
                        bool manual = mask.Kind == "manual" && mask.Text.Length == 0;
                        if (reversible && !identity && !manual) throw new InvalidDataException("PDF遮蔽範圍未完整對應原文；請確認姓名或資料範圍。");
                        if (manual)
                        {
                            // The id is shaped from the hash of the mask id and the covered text,
                            // so the same mask over the same text yields the same id.
                            string digest = Recovery.Hash(System.Text.Encoding.UTF8.GetBytes("pdf-manual-text-v1\0" + mask.Id.ToLowerInvariant() + "\0" + range_text)); string id = $"{digest[..8]}-{digest.Substring(8,4)}-{digest.Substring(12,4)}-{digest.Substring(16,4)}-{digest.Substring(20,12)}";
                            // In reversible mode the replacement is left null so the plan assigns
                            // one; otherwise a fixed placeholder is used.
                            cellMasks.Add(mask with { Id = id, Text = range_text, Start = range.Offset, GroupKey = null, Canonical = range_text, Identity = null, IdentityState = null, Inherited = null, Replacement = reversible ? null : "〔已遮蔽〕" });
                        }
                        else cellMasks.Add(mask with { Id = mask.Id, Text = identity ? mask.Text : range_text, Start = range.Offset, GroupKey = Review.Key(mask), Canonical = Review.Canonical(job, mask), Replacement = !identity ? "〔已遮蔽〕" : reversible ? null : mask.Replacement });
                        ranges.Add((cellMasks[^1], range));
                    }
                // The masks list is indexed by page number, since both lists grow once per cell.
                masks.Add(ranges);
                pages.Add(new(pages.Count, cellMasks, false, false, false, null, null, [new("cell", cell.Text, new(0, 0, 1, 1), [], false, 0, null, null)], null, false, null));
                inputLength += cell.Text.Length;
                // Caps total work at 100000 cells and 4000000 characters of cell text.
                if (pages.Count > 100000 || inputLength > 4000000) throw new InvalidDataException("表格文字超過處理上限。");
            }
        }

        var selectedJob = job with { Pages = pages, ReversibleOutput = reversible, NameOrdinals = new(job.NameOrdinals) };
        var plan = new ReplacementPlan(selectedJob,store);
        if (reversible && pages.SelectMany(p=>p.Lines).Any(l=>RecoveryTokens.ContainsReservedPrefix(l.Text)||ReadableIdentities.Contains(l.Text))) throw new InvalidDataException("文件已含去識別化代號，請使用還原流程。");
        var texts=new List<string>();
        foreach(var source in pages)
        {
            token.ThrowIfCancellationRequested();
            var item=source.Lines[0];
            string text=item.Text;
            // Edits run from the highest start down, so earlier offsets stay valid; with edits at
            // 2 and 8, the one at 8 is applied first.
            foreach(var edit in Documents.Coalesce(masks[source.Number].Select(p=>new SpanEdit(p.Range.Offset,p.Range.Length,text.Substring(p.Range.Offset,p.Range.Length),plan.For(p.Mask,true)??"〔已遮蔽〕"))).OrderByDescending(e=>e.Start))
            {
                // A replacement that already occurs in any cell text would make restoring that
                // text ambiguous.
                if(reversible&&pages.SelectMany(p=>p.Lines).Any(l=>l.Text.Contains(edit.Replacement,StringComparison.Ordinal))) throw new InvalidDataException("原文與還原代號衝突，未匯出。");
                text=text.Remove(edit.Start,edit.Length).Insert(edit.Start,edit.Replacement);
            }
            texts.Add(text);
        }
        int cursor = 0;
        // The cursor reads texts in the same table-then-cell order that built the pages.
        var reviewed = outputTables.Select(t => t with { Cells = t.Cells.Select(c => c with { Text = texts[cursor++] }).ToArray() }).ToArray();
        // Gathers the tokens actually present so that unused plan entries are dropped from the
        // result.
        var used = reviewed.SelectMany(t => t.Cells).SelectMany(c => Regex.Matches(c.Text, RecoveryTokens.MatchingPattern(plan.Entries.Select(e => e.Token))).Select(m => m.Value)).ToHashSet(StringComparer.Ordinal);
        return new(ExtractedTableWorkbook.ReviewedData(reviewed, token), plan.Entries.Where(e => used.Contains(e.Token)).ToArray(), outputTables.ToArray(), reviewed);
    }
}
