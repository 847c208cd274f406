namespace JalriZa.Core;

public static class ReviewTools
{
    /// <summary>
    /// Adds a manual mask of <paramref name="kind"/> on the page for every occurrence of the literal
    /// text that has reliable character positions and is not masked the same way already; returns
    /// how many were added.
    /// </summary>
    public static int ApplyLiteral(PageState page, string text, string kind)
    {
        var plan = KeywordRedaction.Search([page], text, kind);
        var added = 0;
        foreach (var mask in plan.Hits.Where(hit => hit.Problem is null).SelectMany(hit => hit.Masks))
        {
            if (page.Masks.Any(old => old.Kind == mask.Kind && old.Start == mask.Start && old.Bounds == mask.Bounds)) continue;
            page.Masks.Add(mask);
            added++;
        }
        return added;
    }
}
