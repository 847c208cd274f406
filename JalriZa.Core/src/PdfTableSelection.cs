using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json.Serialization;

namespace JalriZa.Core;

// A selected table on a PDF page. An optional Region restricts the pick to
// part of the page; a null Region selects the whole page.
//
// Each pick's own Region, not just its page/index, is part of its Identity,
// so two selections with the same page/index but different regions differ.
public sealed record PdfTablePick(
    int Page,
    int TableIndex = 0,
    double[]? Region = null)
{
    /// <summary>
    /// A fixed 64-character placeholder fingerprint lets the selection rules check page, index and
    /// region alone.
    /// </summary>
    public void Validate() =>
        // Page count is independent of this page selection and is not
        // checked here.
        new NativePdfTableSelection(new string('a', 64), Page, TableIndex, Region).Validate();

    [JsonIgnore]
    public string Identity => $"{Page}:{TableIndex}:{RegionIdentity}";

    [JsonIgnore]
    public string RegionIdentity =>
        Region is null
            ? "*"
            : string.Join(',', Region.Select(x =>
                BitConverter.DoubleToUInt64Bits(x == 0d ? 0d : x).ToString("x16", CultureInfo.InvariantCulture)));

    public static void Validate(PdfTablePick[] picks)
    {
        if (picks.Length is < 1 or > 1000)
            throw new InvalidDataException("請選取1至1000個PDF表格範圍。");
        HashSet<string> indexes = [];
        HashSet<string> regions = [];
        foreach (PdfTablePick pick in picks)
        {
            if (pick is null)
                throw new InvalidDataException("PDF表格範圍無效。");
            pick.Validate();
            // Within a page, both the table index and the exact region must be unique, so one
            // region cannot appear under two indexes.
            if (!indexes.Add($"{pick.Page}:{pick.TableIndex}") ||
                !regions.Add($"{pick.Page}:{pick.RegionIdentity}"))
                throw new InvalidDataException("PDF表格範圍或序號重複。");
        }
        // A whole-page pick must be the only pick on its page.
        if (picks.GroupBy(p => p.Page).Any(g => g.Count() > 1 && g.Any(p => p.Region is null)))
            throw new InvalidDataException("同頁不可同時選取整頁與局部表格。");
    }

    // Appends a pick for the region on the page, using the lowest table
    // index still free on that page; a full-page region is stored as null.
    public static PdfTablePick[] Adding(double[] region, int page, PdfTablePick[] picks)
    {
        if (picks.Length != 0)
            Validate(picks);
        HashSet<int> used = picks.Where(p => p.Page == page).Select(p => p.TableIndex).ToHashSet();
        // Nullable cast lets FirstOrDefault signal exhaustion with null instead of 0, which is a
        // valid index.
        int? index = Enumerable.Range(0, 1000).Cast<int?>().FirstOrDefault(i => !used.Contains(i!.Value));
        if (index is null)
            throw new InvalidDataException("同頁表格數量過多。");
        // Only the exact unit rectangle 0,0,1,1 counts as full page, so it collapses to a null
        // Region.
        bool fullPage = region.AsSpan().SequenceEqual(new double[] { 0d, 0d, 1d, 1d });
        PdfTablePick[] next = [.. picks, new PdfTablePick(page, index.Value, fullPage ? null : region)];
        // Revalidates the grown list, so adding past 1000 picks, a duplicate region or a mix with
        // a whole-page pick throws.
        Validate(next);
        return next;
    }

    /// <summary>
    /// Order-sensitive: the same picks in another order are not Same.
    /// </summary>
    public static bool Same(PdfTablePick[]? a, PdfTablePick[]? b) =>
        a is null
            ? b is null
            : b is not null && a.Select(p => p.Identity).SequenceEqual(b.Select(p => p.Identity));
}

// Fingerprint-pinned versioned checkpoint for a table-selection session:
// the current page and zoom, the picks made so far, and a pending region
// on the current page.
public sealed record PdfTablePickDraft(
    string Fingerprint,
    int PageCount,
    int Page = 0,
    double Zoom = 1.0,
    PdfTablePick[] Picks = null!,
    double[]? Pending = null,
    int Version = 1,
    int Revision = 0,
    string? Generation = null)
{
    public void Validate()
    {
        // Revision stops below int.MaxValue so a later increment cannot overflow.
        if (!PdfTableStateStore.Valid(Generation) || Version != 1 || Revision is < 0 or int.MaxValue ||
            !PageTransferSnapshot.HashValid(Fingerprint) ||
            PageCount is < 1 or > 5000 ||
            Page < 0 || Page >= PageCount ||
            !double.IsFinite(Zoom) || Zoom is < 0.6 or > 3.0 || Picks is null || Picks.Length > 1000 ||
            Picks.Any(p => p is null || p.Page >= PageCount))
            throw new InvalidDataException("PDF框選草稿格式或頁碼無效，未覆寫原紀錄。");
        if (Picks.Length != 0)
            PdfTablePick.Validate(Picks);
        // The pending region is checked as if it were table 0 on the current page.
        if (Pending is not null)
            new PdfTablePick(Page, 0, Pending).Validate();
    }
}
