/*
 * Stores, creates and checks a saved comparison between two documents, in either text or visual
 * mode, along with the reader's selected difference and page positions. The two Create overloads
 * stamp a new session with version 1, a fresh GUID and revision 0, and copy the result from a text
 * or visual navigation state. Validate is called on a loaded session before its positions are
 * used. It checks the header and both sources first, then runs the mode-specific result checks,
 * and finally bounds SelectedIndex by the count that branch produced. Any failure throws the
 * single exception built by Bad.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;

namespace JalriZa.Core;

public record ComparisonSession(
    int Version, string Id, int Revision, string CreatedAt, string UpdatedAt, string Mode,
    ComparisonSessionSource Before, ComparisonSessionSource After,
    DocumentComparisonResult? Text, VisualComparisonResult? Visual,
    VisualPageDifference[]? PairedPages,
    int? SelectedIndex, int? BeforePage, int? AfterPage)
{
    /// <summary>
    /// Gives UTC time to whole seconds with a literal Z suffix, which is the exact format Validate
    /// parses back for CreatedAt and UpdatedAt.
    /// </summary>
    private static string Now() =>
        DateTimeOffset.UtcNow.ToString(
            "yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

    public static ComparisonSession Create(
        ComparisonSource before, ComparisonSource after,
        ComparisonNavigation state)
    {
        // A single stamp is reused, so CreatedAt and UpdatedAt start out equal.
        var stamp = Now();
        return new ComparisonSession(1, Guid.NewGuid().ToString("D"), 0, stamp, stamp,
            "text", ComparisonSessionSource.From(before),
            ComparisonSessionSource.From(after), state.Result, null, null,
            state.SelectedIndex, state.BeforePage, state.AfterPage);
    }

    public static ComparisonSession Create(
        ComparisonSource before, ComparisonSource after,
        VisualComparisonNavigation state)
    {
        var stamp = Now();
        return new ComparisonSession(1, Guid.NewGuid().ToString("D"), 0, stamp, stamp,
            "visual", ComparisonSessionSource.From(before),
            ComparisonSessionSource.From(after), null, state.Result, state.Pages,
            state.SelectedIndex, state.BeforePage, state.AfterPage);
    }

    public void Validate(CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        // The GUID must round-trip to the same text, so only the canonical lowercase hyphenated
        // form passes. Revision may be any value from 0 to int.MaxValue minus one.
        if (Version != 1 || !Guid.TryParseExact(Id, "D", out var guid) ||
            guid.ToString("D") != Id || Revision is < 0 or int.MaxValue ||
            !DateTimeOffset.TryParseExact(CreatedAt, "yyyy-MM-dd'T'HH:mm:ss'Z'",
                CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out _) ||
            !DateTimeOffset.TryParseExact(UpdatedAt, "yyyy-MM-dd'T'HH:mm:ss'Z'",
                CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out _))
            throw Bad();
        // For each side, the path must be non-empty, at most 32768 UTF-8 bytes, and contain no C0
        // or C1 control characters. A null fingerprint is checked as an empty string. The page
        // count must be between 1 and 5000.
        foreach (var side in new[] { Before, After })
            if (side is null || string.IsNullOrEmpty(side.OriginalPath) ||
                Encoding.UTF8.GetByteCount(side.OriginalPath) > 32768 ||
                side.OriginalPath.Any(c => c < 32 || c is >= (char)127 and <= (char)159) ||
                !PageTransferSnapshot.HashValid(side.OriginalFingerprint ?? "") ||
                !PageTransferSnapshot.HashValid(side.PreviewFingerprint ?? "") ||
                !ComparisonSource.Extensions.Contains(side.Format) ||
                side.Pages is < 1 or > 5000)
                throw Bad();
        // Page positions are zero-based, and a null position is accepted.
        if (!ValidPage(BeforePage, Before.Pages) || !ValidPage(AfterPage, After.Pages))
            throw Bad();
        int count;
        if (Mode == "text")
        {
            // The text result must describe these exact previews: its fingerprints and page counts
            // must equal the ones on each side.
            if (Text is null || Visual is not null || PairedPages is not null ||
                Text.Version != 1 ||
                Text.BeforeFingerprint != Before.PreviewFingerprint ||
                Text.AfterFingerprint != After.PreviewFingerprint ||
                Text.BeforePages != Before.Pages ||
                Text.AfterPages != After.Pages ||
                Text.Differences is null ||
                Text.BeforePagesWithoutText is null ||
                Text.AfterPagesWithoutText is null ||
                Text.Differences.Length > 100_000)
                throw Bad();
            // Lists of pages without text must have no repeated entries, and each entry must be a
            // valid page of its own side.
            foreach (var (skipped, pages) in
                new[] { (Text.BeforePagesWithoutText, Before.Pages),
                        (Text.AfterPagesWithoutText, After.Pages) })
                if (skipped.Distinct().Count() != skipped.Length ||
                    skipped.Any(p => !ValidPage(p, pages)))
                    throw Bad();
            var ids = new HashSet<string>();
            long material = 0, units = 0;
            foreach (var diff in Text.Differences)
            {
                token.ThrowIfCancellationRequested();
                // Ids must be unique and at most 128 bytes. The kind fixes which side is empty:
                // inserted means Before is empty and After is not, deleted is the reverse, and
                // changed needs both non-empty.
                if (diff is null || diff.Before is null || diff.After is null ||
                    string.IsNullOrEmpty(diff.Id) ||
                    Encoding.UTF8.GetByteCount(diff.Id) > 128 ||
                    !ids.Add(diff.Id) ||
                    diff.BeforeStart is < 0 or > 100_000 ||
                    diff.AfterStart is < 0 or > 100_000 ||
                    diff.Kind is not ("inserted" or "deleted" or "changed") ||
                    (diff.Kind == "inserted" &&
                     (diff.Before.Length != 0 || diff.After.Length == 0)) ||
                    (diff.Kind == "deleted" &&
                     (diff.Before.Length == 0 || diff.After.Length != 0)) ||
                    (diff.Kind == "changed" &&
                     (diff.Before.Length == 0 || diff.After.Length == 0)))
                    throw Bad();
                // Each side's units are validated as a document tied to that side's preview
                // fingerprint and page count.
                foreach (var (units_, source) in
                    new[] { (diff.Before, Before), (diff.After, After) })
                {
                    new ComparisonDocument(source.PreviewFingerprint,
                        source.Pages, units_).Validate(token);
                    // These totals accumulate across every difference and both sides, so the whole
                    // session is capped at 40,000,000 characters and 200,000 units, not each
                    // difference separately.
                    material += units_.Sum(u => (long)u.Text.Length);
                    units += units_.Length;
                    if (material > 40_000_000 || units > 200_000)
                        throw Bad();
                }
            }
            // In text mode SelectedIndex indexes Differences, so with zero differences any
            // selection is rejected.
            count = Text.Differences.Length;
        }
        else if (Mode == "visual")
        {
            if (Visual is null || PairedPages is null || Text is not null ||
                Visual.Version != 1 ||
                Visual.BeforeFingerprint != Before.PreviewFingerprint ||
                Visual.AfterFingerprint != After.PreviewFingerprint ||
                Visual.BeforePages != Before.Pages ||
                Visual.AfterPages != After.Pages ||
                Visual.MaxEdge is < 256 or > 2048 ||
                Visual.Threshold is < 0 or > 64)
                throw Bad();
            // The computed pages allow only exact or ordered pairings. The paired list may also
            // contain manual ones.
            ValidateVisual(Visual.Pages, false, token);
            ValidateVisual(PairedPages, true, token);
            // The selection counts only paired pages that are not same-preview. For example, 5
            // entries with 2 same-preview ones allow indexes 0 to 2.
            count = PairedPages.Count(p => p.Kind != "same-preview");
        }
        else
        {
            throw Bad();
        }
        if (SelectedIndex is { } index && (index < 0 || index >= count))
            throw Bad();
    }

    internal static InvalidDataException Bad() =>
        new("比較工作紀錄無效，未套用舊位置。");

    /// <summary>
    /// A value of null means no position. Otherwise the page must satisfy 0 &lt;= page &lt; count.
    /// </summary>
    internal static bool ValidPage(int? page, int count) =>
        page is null || (page >= 0 && page < count);

    private void ValidateVisual(VisualPageDifference[]? pages, bool manual,
        CancellationToken token)
    {
        // Each page appears at most once per side, so there can be no more entries than both page
        // counts combined.
        if (pages is null || pages.Length > Before.Pages + After.Pages) throw Bad();
        var beforeUsed = new HashSet<int>();
        var afterUsed = new HashSet<int>();
        foreach (var page in pages)
        {
            token.ThrowIfCancellationRequested();
            if (page is null || page.Pair is null || page.Regions is null ||
                (page.Pair.Before is null && page.Pair.After is null) ||
                !ValidPage(page.Pair.Before, Before.Pages) ||
                !ValidPage(page.Pair.After, After.Pages) ||
                page.Regions.Length > 16384)
                throw Bad();
            var pair = page.Pair;
            // A full pair needs a known alignment, and same-preview is only allowed for exact
            // pairs. A one-sided entry must be either unpaired/unpaired, or one-sided with
            // inserted when Before is missing and deleted when After is missing.
            if (pair.Before is { } b && !beforeUsed.Add(b) ||
                pair.After is { } a && !afterUsed.Add(a) ||
                (pair.Before is not null && pair.After is not null &&
                 ((pair.Alignment is not ("exact" or "ordered") &&
                   (!manual || pair.Alignment != "manual")) ||
                  page.Kind is not ("changed" or "within-tolerance" or "same-preview") ||
                  (page.Kind == "same-preview" && pair.Alignment != "exact"))) ||
                ((pair.Before is null || pair.After is null) &&
                 !(pair.Alignment == "unpaired" && page.Kind == "unpaired") &&
                 !(pair.Alignment == "one-sided" &&
                   page.Kind == (pair.Before is null ? "inserted" : "deleted"))) ||
                (page.ChangedPixels is { } changed &&
                 (changed < 0 || page.TotalPixels is null ||
                  page.TotalPixels < changed ||
                  page.TotalPixels > 4194304)) ||
                (page.TotalPixels is { } total &&
                 (total < 0 || total > 4194304)) ||
                page.Regions.Any(region => region is null || region.Length != 4 ||
                    region.Any(v => !double.IsFinite(v)) || region[0] < 0 || region[1] < 0 ||
                    region[2] <= 0 || region[3] <= 0 || region[0] + region[2] > 1.000000001 ||
                    region[1] + region[3] > 1.000000001))
                throw Bad();
        }
        // Combined with the per-side uniqueness and range checks, this requires every page of both
        // sides to appear exactly once. For example, with 2 before pages and 3 after pages, the
        // sets must end as {0,1} and {0,1,2}.
        if (beforeUsed.Count != Before.Pages || afterUsed.Count != After.Pages)
            throw Bad();
    }
}
