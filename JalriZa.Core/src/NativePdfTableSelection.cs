/*
 * Names one table on one PDF page, optionally with an x, y, width, height region in page
 * fractions; Validate rejects invalid fingerprints, pages or table indexes out of range, and
 * regions leaving the page.
 */
using System.Collections.Immutable;

namespace JalriZa.Core;

public sealed record NativePdfTableSelection(string Fingerprint, int Page, int TableIndex = 0, double[]? Region = null)
{
    public void Validate()
    {
        if (!PageTransferSnapshot.HashValid(Fingerprint) || Page is < 0 or >= 5000 || TableIndex is < 0 or >= 1000)
            throw new InvalidDataException("PDF表格工作來源或範圍無效。");
        if (Region is not null && (Region.Length != 4 || Region.Any(x => !double.IsFinite(x) || x is < 0 or > 1)
            || Region[2] <= 0 || Region[3] <= 0 || Region[0] + Region[2] > 1 || Region[1] + Region[3] > 1))
            throw new InvalidDataException("請框選完整表格；範圍不可超出頁面。");
    }
}
