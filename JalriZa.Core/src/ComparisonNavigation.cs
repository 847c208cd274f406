using System;
using System.IO;
using System.Linq;

namespace JalriZa.Core;

/// <summary>
///     A loaded comparison with its current selection and preview pages.
/// </summary>
public sealed class ComparisonNavigation
{
    public ComparisonNavigation(DocumentComparisonResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        Result=result;
    }

    /// <summary>Restores a saved text comparison.</summary>
    public static ComparisonNavigation Restore(ComparisonSession saved)
    {
        saved.Validate();
        if(saved.Text is null)throw new InvalidDataException("此紀錄不是文字比較。");
        return new ComparisonNavigation(saved.Text) { SelectedIndex=saved.SelectedIndex,BeforePage=saved.BeforePage,AfterPage=saved.AfterPage };
    }

    public DocumentComparisonResult Result { get; }
    public int? SelectedIndex { get; private set; }
    public ComparisonDifference? Selected=>SelectedIndex is int i?Result.Differences[i]:null;
    public int? BeforePage { get; private set; }
    /// <summary>The current preview page for the after result.</summary>
    public int? AfterPage { get; private set; }
    public bool Select(int index)
    {
        if(index<0||index>=Result.Differences.Length)return false;
        // Each side's page becomes the first unit page of the difference, or null when that side
        // has no units.
        SelectedIndex=index;BeforePage=Result.Differences[index].Before.FirstOrDefault()?.Page;AfterPage=Result.Differences[index].After.FirstOrDefault()?.Page;
        return true;
    }
    /// <summary>
    /// Only steps of -1, 0 or 1 are accepted; at either end Select fails and the selection stays
    /// unchanged.
    /// </summary>
    public bool Move(int offset) => SelectedIndex is int i && offset is >= -1 and <= 1 && Select(i+offset);

    /// <summary>Difference pages on the selected side, sorted in ascending order.</summary>
    public int[] Pages(bool before)
    {
        var d=Selected;if(d is null)return [];
        return (before?d.Before:d.After).Select(u=>u.Page).Distinct().Order().ToArray();
    }
    /// <summary>Units of the selected difference on the current page of the given side.</summary>
    public ComparisonUnit[] Units(bool before)
    {
        // Units are filtered by the current preview page, which Go can set to a page with none,
        // giving an empty array.
        var d=Selected;int? page=before?BeforePage:AfterPage;if(d is null||page is null)return [];
        return (before?d.Before:d.After).Where(u=>u.Page==page).ToArray();
    }

    /// <summary>Sets the current preview page on the given side.</summary>
    public bool Go(int page,bool before)
    {
        // Pages are zero-based and must be below the side's page count.
        if(page<0||page>=(before?Result.BeforePages:Result.AfterPages))return false;
        if(before)BeforePage=page;else AfterPage=page;return true;
    }
}
