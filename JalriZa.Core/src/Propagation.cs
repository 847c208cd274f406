/*
 * Copies exact text of confirmed masks onto every occurrence of that text in a page's lines, and
 * re-checks copied masks against the page. Expand takes enabled seed masks that did not come from
 * propagation and whose text passes Eligible for their kind. It searches each line ordinally and
 * keeps only hits that Permits allows. Detection.Locate then turns each hit into a mask marked
 * "propagated". Reject later tests such masks with the same Eligible and Permits rules. A Locate
 * failure stops Expand and flags the page for manual review, while Reject skips that occurrence.
 */
namespace JalriZa.Core;

using System.Text;
using System.Text.RegularExpressions;
using System.Linq;

// Deterministic cross-line/page entity propagation. Inference never creates
// masks; it can only reuse exact text the operator already confirmed. Every
// text is re-checked against the page to which it is applied.
public static class Propagation
{
    public static bool Eligible(string text, string kind)
    {
        // NFKC folds full-width characters before counting and matching, and whitespace is
        // dropped, so "０９１２ ３４５ ６７８" becomes "0912345678": ten digits, which the phone rule
        // accepts.
        var s = string.Concat(text.Normalize(NormalizationForm.FormKC).Where(c => !char.IsWhiteSpace(c)));
        var letters = s.Count(char.IsLetter);
        var digits = s.Count(char.IsDigit);
        // An unknown kind yields false, so masks of that kind are never propagated; a name with
        // any digit, or one starting with a listed label word, is refused.
        return kind switch
        {
            "name" => letters >= 2 && digits == 0 && !new[] { "被害人", "嫌疑人", "申請人", "當事人", "被告", "原告", "姓名" }.Any(s.StartsWith),
            "address" => letters >= 2 && s.Length >= 4,
            "account" => digits >= 8 && Regex.IsMatch(s, "^[0-9-]+$"),
            "phone" => digits >= 8 && Regex.IsMatch(s, @"^\+?[0-9()-]+$"),
            "nationalID" => Regex.IsMatch(s, "^[A-Z][12ABCD89][0-9]{8}$", RegexOptions.IgnoreCase),
            "email" => Regex.IsMatch(s, @"^[^@\s]+@[^@\s]+\.[^@\s]+$"),
            _ => false,
        };
    }

    /// <summary>
    /// Names and addresses may sit inside longer text; for other kinds, a hit glued to an ASCII
    /// letter or digit, '@' or '_' is refused, so "12345678" inside "X12345678" does not count.
    /// </summary>
    public static bool Permits(string text, int start, int length, string kind)
    {
        if (kind is "name" or "address") return true;
        static bool Attached(IEnumerable<char> chars)
        {
            // Whitespace and hyphen variants are skipped to reach the nearest real neighbour; with
            // none, FirstOrDefault gives '\0', which counts as not attached.
            var c = chars.FirstOrDefault(c => !char.IsWhiteSpace(c) && !"-‐‑–".Contains(c));
            return char.IsAsciiLetterOrDigit(c) || c is '@' or '_';
        }
        // The prefix is reversed so the scan starts at the character just before the hit.
        return !Attached(text[..start].Reverse()) && !Attached(text[(start + length)..]);
    }

    public static bool Reject(Mask mask, PageState page)
    {
        // Only propagated masks can be rejected; operator masks always pass.
        if (mask.Origin != "propagated") return false;
        if (!Eligible(mask.Text, mask.Kind)) return true;
        foreach (var line in page.Lines ?? [])
        {
            var from = 0;
            while ((from = line.Text.IndexOf(mask.Text, from, StringComparison.Ordinal)) >= 0)
            {
                try
                {
                    // Only an occurrence that resolves to this mask's own bounds is judged; Locate
                    // failures are skipped, not treated as rejection.
                    if (Detection.Locate(line, from, mask.Text.Length, mask.Kind).Bounds == mask.Bounds &&
                        !Permits(line.Text, from, mask.Text.Length, mask.Kind)) return true;
                }
                catch (InvalidDataException) { }
                from += mask.Text.Length;
            }
        }
        return false;
    }

    public static PageState Expand(PageState page, IEnumerable<Mask> seeds)
    {
        // Removed pages and pages without lines are returned unchanged.
        if (page.Removed || page.Lines == null) return page;
        var masks = page.Masks.ToList();
        var all = seeds.ToArray();
        // Seeds with the same kind and text are processed once, so duplicates add nothing.
        foreach (var seed in all.Where(m => m.Enabled && m.Origin != "propagated" && Eligible(m.Text, m.Kind)).DistinctBy(m => (m.Kind, m.Text)))
            foreach (var line in page.Lines)
            {
                var from = 0;
                while ((from = line.Text.IndexOf(seed.Text, from, StringComparison.Ordinal)) >= 0)
                {
                    if (Permits(line.Text, from, seed.Text.Length, seed.Kind))
                    {
                        try
                        {
                            var found = Detection.Locate(line, from, seed.Text.Length, seed.Kind) with { Origin = "propagated" };
                            // An occurrence already covered by any mask on the page is not added
                            // again.
                            if (!masks.Any(m => AnalysisSelection.SameOccurrence(m, found)))
                                masks.Add(Review.ProtectNewIdentity(found, all));
                        }
                        catch (InvalidDataException)
                        {
                            // One failed location abandons the whole expansion, dropping masks
                            // found so far, and marks the page unreviewed with an issue.
                            return page with { Issue = "部分跨頁補標無法定位，請人工檢查。", Reviewed = false };
                        }
                    }
                    from += seed.Text.Length;
                }
            }
        // If nothing was added, the same page instance returns and its review state is kept.
        return masks.Count == page.Masks.Count ? page : page with { Masks = masks, Reviewed = false };
    }
}
