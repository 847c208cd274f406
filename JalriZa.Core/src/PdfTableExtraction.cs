/*
 * Checks suggested table regions on a PDF page and turns chosen tables or cells back into search
 * hits that point at their page area. Regions are four values, x, y, width and height, as
 * fractions of the page. PdfTableCandidatePage validates a page's candidates against a selection
 * and adds the ones not yet picked. PdfTableNavigation builds a hit from a cell or table bounding
 * box and checks it again with Bounds.
 */
using System.Numerics;
using System.Runtime.Versioning;
using System.Security.Cryptography;

namespace JalriZa.Core;

public sealed record PdfTableCandidate(
    double[]? Region, int Rows, int Columns, string? Method = null)
{
    public void Validate()
    {
        // Region checks are passed to PdfTablePick by building a throwaway pick around the region.
        new PdfTablePick(0, 0, Region).Validate();
        // At least two cells are needed in total, so 1×1 fails while 1×2 passes. 1000×1000 gives
        // 1,000,000, which is beyond the 100,000 cap.
        if (Method is not (null or "raster-rules") || Region is null ||
            Rows is < 1 or > 1_000 ||
            Columns is < 1 or > 1_000 || Rows * Columns is < 2 or > 100_000)
            throw new InvalidDataException("表格建議結構無效。");
    }
}

public sealed record PdfTableCandidatePage(
    string Fingerprint,
    int Page,
    int PageCount,
    PdfTableCandidate[] Candidates)
{
    public void Validate(NativePdfTableSelection selection)
    {
        selection.Validate();
        if (Fingerprint != selection.Fingerprint || Page != selection.Page ||
            PageCount is < 1 or > 5_000 || Page >= PageCount ||
            Candidates is null || Candidates.Length > 64)
            throw new InvalidDataException("表格建議與來源不符。");
        // Each candidate is compared only with the earlier ones, so each pair is tested once.
        for (int i = 0; i < Candidates.Length; i++)
        {
            if (Candidates[i] is null) throw new InvalidDataException("表格建議無效。");
            Candidates[i].Validate();
            var first = Candidates[i].Region!;
            for (int j = 0; j < i; j++)
            {
                var second = Candidates[j].Region!;
                // width and height are the overlap of the two rectangles along each axis; zero or
                // less means they are apart or only touch.
                double width = Math.Min(first[0] + first[2], second[0] + second[2]) -
                    Math.Max(first[0], second[0]);
                double height = Math.Min(first[1] + first[3], second[1] + second[3]) -
                    Math.Max(first[1], second[1]);
                // Example: [0,0,0.5,0.5] and [0.4,0.4,0.5,0.5] overlap by 0.1 on each axis and are
                // refused. Moving the second to x 0.5 gives width 0, which passes. Overlaps of up
                // to 0.0005 on an axis are allowed.
                if (width > 0.0005 && height > 0.0005)
                    throw new InvalidDataException("表格建議範圍重疊，請手動畫框。");
            }
        }
    }

    public PdfTablePick[] Adding(PdfTablePick[] picks)
    {
        // The selection is built from this page's own fingerprint and page, so those comparisons
        // pass and only the remaining checks apply.
        Validate(new NativePdfTableSelection(Fingerprint, Page, 0, null));
        if (picks.Length != 0) PdfTablePick.Validate(picks);
        var result = picks;
        foreach (var candidate in Candidates)
        {
            candidate.Validate();
            // A candidate is skipped when a pick on this page already has a region within 0.00001
            // in every value; otherwise PdfTablePick.Adding returns a new array.
            if (!result.Any(p => p.Page == Page && p.Region is not null &&
                p.Region.Zip(candidate.Region!).All(v => Math.Abs(v.First - v.Second) < 0.00001)))
                result = PdfTablePick.Adding(candidate.Region!, Page, result);
        }
        // When nothing new was added, the caller's array itself is returned.
        return result;
    }
}

public static class PdfTableNavigation
{
    public static Box Bounds(CaseSearchHit hit)
    {
        var values = hit.TableBounds;
        // A table hit must have zero offset and length and no page text digest. Its bounds must
        // lie within the page, with a 0.000001 allowance on the right and bottom edges.
        if (hit.Kind != "pdf" || !Path.GetExtension(hit.Source).Equals(".pdf",
            StringComparison.OrdinalIgnoreCase) || !PageTransferSnapshot.HashValid(
            hit.Fingerprint) || hit.Position is < 0 or >= 5_000 || hit.Offset != 0 ||
            hit.Length != 0 || hit.PageTextDigest is not null ||
            values is null || values.Length != 4 || values.Any(x =>
                !double.IsFinite(x) || x < 0 || x > 1) || values[2] <= 0 || values[3] <= 0 ||
            values[0] + values[2] > 1.000001 || values[1] + values[3] > 1.000001)
            throw new InvalidDataException("PDF表格來源位置無效，請重新開啟工作。");
        return new(values[0], values[1], values[2], values[3]);
    }

    public static CaseSearchHit Hit(
        TableExtractionInput input,
        int index,
        int? cell = null,
        CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        input.ValidatePdfMetadata(true);
        if (input.Format != "pdf" || index < 0 || index >= input.Tables.Length ||
            input.PdfSources is null)
            throw new InvalidDataException("PDF表格來源位置已失效。");
        var table = input.Tables[index];
        var cells = input.PdfSources[index];
        // The table must carry a page number in SourceIndex. When cell is given, it indexes
        // table.Cells.
        if (table.SourceIndex is not int page || cell is < 0 || cell >= table.Cells.Length ||
            cells.Length == 0)
            throw new InvalidDataException("請選擇有效的表格或儲存格。");
        var selected = cell is null ? cells : [cells[cell.Value]];
        // The box is the union of the selected cell bounds. Example: [0.1,0.2,0.3,0.1] and
        // [0.4,0.2,0.2,0.1] give left 0.1, top 0.2, right 0.6 and bottom 0.3, which makes
        // [0.1,0.2,0.5,0.1].
        double left = selected.Min(s => s.Bounds[0]);
        double top = selected.Min(s => s.Bounds[1]);
        double right = selected.Max(s => s.Bounds[0] + s.Bounds[2]);
        double bottom = selected.Max(s => s.Bounds[1] + s.Bounds[3]);
        var target = cell is null ? "整張表格" :
            $"第 {table.Cells[cell.Value].Row + 1} 列、第 {table.Cells[cell.Value].Column + 1} 欄";
        var result = new CaseSearchHit(input.Fingerprint, input.Path, "pdf",
            $"第 {page + 1} 頁 · 表格 {table.TableIndex + 1} · {target}", target, page, 0, 0,
            null, null, null, [left, top, right - left, bottom - top], TextExtractionVersion.Legacy);
        // Running Bounds on the new hit refuses a box that leaves the page or has no area.
        Bounds(result);
        return result;
    }
}
