using System.Security.Cryptography;

namespace JalriZa.Core;

/// <summary>One rendered page for visual comparison: RGBA pixels and the page size in points.</summary>
public sealed record ComparisonPixels(int Width, int Height, double PageWidth, double PageHeight, byte[] Rgba)
{
    public void Validate()
    {
        if (Width is < 1 or > 16384 || Height is < 1 or > 16384 || Rgba is null ||
            Rgba.LongLength != (long)Width * Height * 4 || !double.IsFinite(PageWidth) ||
            !double.IsFinite(PageHeight) || PageWidth <= 0 || PageHeight <= 0)
            throw new InvalidDataException("視覺比較頁面資料無效。");
    }

    /// <summary>SHA-256 of the size and pixels: equal signatures mean identical previews.</summary>
    public string Signature()
    {
        Validate();
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        hash.AppendData(BitConverter.GetBytes(Width));
        hash.AppendData(BitConverter.GetBytes(Height));
        hash.AppendData(Rgba);
        return Convert.ToHexStringLower(hash.GetHashAndReset());
    }
}

/// <summary>A manual pairing of one before page with one after page, at the comparison's settings.</summary>
public sealed record VisualPairRequest(
    string BeforeFingerprint, string AfterFingerprint, int BeforePage, int AfterPage, int MaxEdge, int Threshold)
{
    public void Validate()
    {
        if (!PageTransferSnapshot.HashValid(BeforeFingerprint) || !PageTransferSnapshot.HashValid(AfterFingerprint) ||
            BeforePage is < 0 or >= 5000 || AfterPage is < 0 or >= 5000 || MaxEdge is < 256 or > 2048 ||
            Threshold is < 0 or > 64)
            throw new InvalidDataException("視覺比較參數無效。");
    }
}

/// <summary>The worker's answer to a VisualPairRequest.</summary>
public sealed record VisualPairComparison(VisualPairRequest Request, VisualPageDifference Difference);

/// <summary>
/// A loaded visual comparison with its current selection, preview pages and manual pairs;
/// Revision counts the pairs applied, so a pair compared against an older state is refused.
/// </summary>
public sealed class VisualComparisonNavigation
{
    public VisualComparisonNavigation(VisualComparisonResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        Result = result;
        Pages = result.Pages;
    }

    /// <summary>Restores a saved visual comparison with its paired pages and selection.</summary>
    public static VisualComparisonNavigation Restore(ComparisonSession saved)
    {
        saved.Validate();
        if (saved.Visual is null) throw new InvalidDataException("此紀錄不是外觀比較。");
        var navigation = new VisualComparisonNavigation(saved.Visual) { Pages = saved.PairedPages ?? saved.Visual.Pages };
        if (saved.SelectedIndex is int index && !navigation.Select(index)) throw new InvalidDataException("比較紀錄的選取位置無效。");
        navigation.BeforePage = saved.BeforePage;
        navigation.AfterPage = saved.AfterPage;
        return navigation;
    }

    public VisualComparisonResult Result { get; }
    public VisualPageDifference[] Pages { get; private set; }
    public int Revision { get; private set; }
    public int? SelectedIndex { get; private set; }
    public VisualPageDifference? Selected => SelectedIndex is int i ? Pages[i] : null;
    public int? BeforePage { get; private set; }
    public int? AfterPage { get; private set; }

    /// <summary>The selected difference's regions, on a side that has a page in its pair.</summary>
    public double[][] Regions(bool before) =>
        Selected is { } selected && (before ? selected.Pair.Before : selected.Pair.After) is not null ? selected.Regions : [];

    /// <summary>The pages of one side that hold a changed difference, in list order.</summary>
    public int[] ChangedPages(bool before) =>
        [.. Pages.Where(p => p.Kind == "changed").Select(p => before ? p.Pair.Before : p.Pair.After).OfType<int>()];

    public bool Select(int index)
    {
        if (index < 0 || index >= Pages.Length) return false;
        SelectedIndex = index; BeforePage = Pages[index].Pair.Before; AfterPage = Pages[index].Pair.After;
        return true;
    }

    public bool Move(int offset) => SelectedIndex is int i && offset is >= -1 and <= 1 && Select(i + offset);

    /// <summary>Sets the current preview page on the given side; pages are zero-based.</summary>
    public bool Go(int page, bool before)
    {
        if (page < 0 || page >= (before ? Result.BeforePages : Result.AfterPages)) return false;
        if (before) BeforePage = page; else AfterPage = page;
        return true;
    }

    /// <summary>Asks for the two current preview pages to be compared as a manual pair.</summary>
    public VisualPairRequest PairRequest() => BeforePage is int before && AfterPage is int after
        ? new(Result.BeforeFingerprint, Result.AfterFingerprint, before, after, Result.MaxEdge, Result.Threshold)
        : throw new InvalidOperationException("請先選擇兩側頁面再配對。");

    /// <summary>
    /// Replaces the entries that held either page with the manual pair and selects it; refused when
    /// another pair was applied since revision was read.
    /// </summary>
    public void Apply(VisualPairComparison comparison, int revision)
    {
        var request = comparison.Request;
        request.Validate();
        if (revision != Revision) throw new IOException("比較狀態已變更，請重新配對。");
        if (request.BeforeFingerprint != Result.BeforeFingerprint || request.AfterFingerprint != Result.AfterFingerprint ||
            request.BeforePage >= Result.BeforePages || request.AfterPage >= Result.AfterPages ||
            comparison.Difference.Pair.Before != request.BeforePage || comparison.Difference.Pair.After != request.AfterPage)
            throw new InvalidDataException("人工配對結果與比較不符。");
        Pages = [.. Pages.Where(p => p.Pair.Before != request.BeforePage && p.Pair.After != request.AfterPage)
            .Append(comparison.Difference)
            .OrderBy(p => p.Pair.Before ?? p.Pair.After).ThenBy(p => p.Pair.After ?? -1)];
        Revision++;
        Select(Array.IndexOf(Pages, comparison.Difference));
    }
}
