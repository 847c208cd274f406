/*
 * Maps a rectangle the user drew on a rendered Office page preview back to exact character ranges
 * inside the document's extracted text units. It refuses whenever the source bytes or the rendered
 * preview no longer hash to the fingerprints the caller supplied. Run validates the request,
 * reloads the draft session and re-renders the layout. When the render's source map covers the
 * picked page, the selection resolves straight to one unit. Otherwise every page's text is
 * extracted, header and footer lines are stripped, and the compacted selected body text is
 * searched for in candidate units, with at most 32 hits returned. Both digests are rechecked just
 * before any reply is built.
 */
namespace JalriZa.Engine;

using JalriZa.Core;
using System.Text.Json;

public static class OfficeRevisionWorker
{
    public static async Task<OfficeRevisionReply> Run(WorkerRequest request, CancellationToken token = default)
    {
        // A missing selection fails at once; the checks below reject a negative page, invalid
        // bounds or unaccepted fingerprints before any file is read.
        var pick = request.OfficeSelection
            ?? throw new InvalidDataException("缺少頁面選取範圍。");
        if (!OfficeRenderer.Supports(request.Source)
            || !RevisionDraft.ValidHash(pick.Fingerprint)
            || !RevisionDraft.ValidHash(pick.PreviewFingerprint)
            || pick.Page < 0 || !pick.Bounds.Valid)
            throw new InvalidDataException("原檔或預覽選取資料無效。");
        var local = new LocalStore();
        using var previewReader = OfficePreviewCache.Retain(Path.Combine(local.Root, "office-layouts"));
        if (local.IsIsolated)
            throw new InvalidOperationException("保管庫改稿尚未開放。");
        // The work scope is keyed by the source fingerprint and disposed when Run returns.
        using var work = local.BeginWork(pick.Fingerprint);
        token.ThrowIfCancellationRequested();
        var bytes = Documents.ReadTextBytes(request.Source);
        // The fingerprint is the lowercase hex SHA-256 of the exact bytes read, compared
        // ordinally, so the caller must send lowercase hex.
        if (Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(bytes)) != pick.Fingerprint)
            throw new InvalidDataException("原檔已變更，請重新開啟文件。");
        var loaded = RevisionDraftSession.Read(work.Store, request.Source, bytes, pick.Fingerprint);
        var document = loaded.Document;
        // The renderer gets the loaded document's ExtractionVersion and writes into the same
        // office-layouts directory as the retained preview cache.
        var rendered = await OfficeDocumentRenderer.Render(
            bytes, Path.GetExtension(request.Source),
            Path.Combine(local.Root, "office-layouts"), token,
            null, null, false, document.ExtractionVersion, false);
        var path = rendered.Path;
        // Paths compare case-insensitively only on Windows. The rendered file is hashed only when
        // the paths match, and either a different path or a different hash means the preview
        // changed.
        bool changedPath =
            !string.Equals(Path.GetFullPath(path), Path.GetFullPath(pick.LayoutPath),
                OperatingSystem.IsWindows()
                    ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
        if (!changedPath) changedPath = await Hash(path, token) != pick.PreviewFingerprint;
        if (changedPath)
            throw new InvalidDataException("預覽已變更，請重新載入原始版面再框選。");
        var info = Pdfium.Info(path);
        // Together with the earlier non-negative check, this keeps the page in 0..Pages-1 and caps
        // documents at 2,000 pages.
        if (info.Pages > 2_000 || pick.Page >= info.Pages)
            throw new InvalidDataException("選取頁面無效或超過定位上限。");
        var map = rendered.SourceMap;
        // This is the fast path. A null map makes the comparison false and falls through to text
        // search.
        if (map?.Pages.ContainsKey(pick.Page) == true)
        {
            var (match, spans, selectedText) = map.Pick(pick.Page, pick.Bounds, token);
            var owner = document.Units.SingleOrDefault(u => u.Id == match.Position) ??
                throw new InvalidDataException("原文位置已改變。");
            // The mapped unit must carry a source key whose map entry has the same text and id,
            // and it must not be classed as supplemental text for this extension.
            if (owner.SourceKey is null ||
                !map.Units.TryGetValue(owner.SourceKey, out var sourceOwner) ||
                owner.Text != sourceOwner.Text || owner.Id != sourceOwner.Id ||
                OfficeSupplementalText.Includes(
                    owner.Location, Path.GetExtension(request.Source), owner.VisibilityHint))
                throw new InvalidDataException("此文字不屬於可編輯的正文，請從原文清單核對。");
            var hit = new CaseSearchHit(
                pick.Fingerprint, request.Source, "text", owner.Location, selectedText,
                owner.Id, match.Offset, match.Length,
                DocumentAssistanceProtocol.Digest(owner.Text), 0, null, null,
                document.ExtractionVersion);
            OfficeRevisionSelection.ValidateHit(hit, pick.Fingerprint, owner.Id, owner.Text);
            // The digests are rechecked after mapping. The preview is hashed only if the source
            // still matches.
            bool mappedChanged = await Hash(request.Source, token) != pick.Fingerprint;
            if (!mappedChanged) mappedChanged = await Hash(path, token) != pick.PreviewFingerprint;
            if (mappedChanged)
                throw new InvalidDataException("來源或預覽在定位時已變更，請重新框選。");
            // The fast path returns exactly one hit and never reports truncation.
            return new OfficeRevisionReply(
                [hit], false, spans, selectedText);
        }
        // These per-page lists are indexed by page number: pages holds full page text, body the
        // text with chrome lines removed, and bodyLines the kept lines.
        var pages = new List<string>();
        var body = new List<string>();
        var bodyLines = new List<IReadOnlyList<TextLine>>();
        IReadOnlyList<TextLine>? selected = null;
        // Running character total across pages. The page whose text pushes it past 2,000,000
        // throws before being added.
        var indexed = 0;
        var (headerEdges, footerEdges) = OfficePageText.Decorations(
            document.Units.Select(u => (u.Location, u.Text, u.VisibilityHint)),
            Path.GetExtension(request.Source));
        var destinations = Pdfium.NamedDestinations(path,
            WordLayoutAnchors.Names(pick.Fingerprint, document.PageMargins.SectionCount));
        for (var page = 0; page < info.Pages; page++)
        {
            token.ThrowIfCancellationRequested();
            var lines = Pdfium.Text(path, page);
            var text = OfficeRevisionSelection.PageText(lines);
            indexed += text.Length;
            // Each page merges three sets of chrome strings: document-wide edges, section margins
            // resolved through named destinations, and, when NeedsObservation is set, strings
            // observed among the page's top and bottom edge candidates.
            var margins = document.PageMargins.Values(
                page, info.Pages, destinations);
            (string[] Header, string[] Footer) hidden =
                (Array.Empty<string>(), Array.Empty<string>());
            if (document.PageMargins.NeedsObservation)
            {
                var candidates = OfficePageText.EdgeCandidates(lines, token);
                hidden = document.PageMargins.Observed(
                    page, info.Pages, destinations,
                    candidates.Top, candidates.Bottom, token);
            }
            if (indexed > 2_000_000)
                throw new InvalidDataException("文件文字量超過定位上限。");
            pages.Add(text);
            var classified = OfficePageText.BodyLines(lines,
                [.. headerEdges, .. margins.Headers, .. hidden.Header],
                [.. footerEdges, .. margins.Footers, .. hidden.Footer], token);
            bodyLines.Add(classified);
            body.Add(OfficeRevisionSelection.PageText(classified));
            // The raw lines of the picked page feed the visibility-aware pick below.
            if (page == pick.Page) selected = lines;
        }
        var visibility = new OfficePageVisibilityCache(
            await File.ReadAllBytesAsync(path, token),
            pick.PreviewFingerprint, info.Pages);
        // picked.Span is a page, offset and length applied unchanged to both pages[] and body[].
        // The checks below therefore rely on body text staying positionally aligned with full page
        // text.
        var picked = OfficeRevisionSelection.Pick(
            visibility.ForPick(pick.Page, selected, pick.Bounds, token),
            pick.Page, pick.Bounds);
        // Supplemental units can never become hits.
        var units = document.Units
            .Where(u => !OfficeSupplementalText.Includes(
                u.Location, Path.GetExtension(request.Source), u.VisibilityHint))
            .ToArray();
        // A mixed body/chrome range has no single verifiable Unit while its
        // separate body part may still be unique or invalid. Reject it before
        // the generic safe-expression searcher maps those body occurrences.
        var first = picked.Span;
        if (OfficePageText.Compact(
                pages[first.Page].Substring(first.Offset, first.Length)) !=
            OfficePageText.Compact(
                body[first.Page].Substring(first.Offset, first.Length)))
            throw new InvalidDataException(
                "選取範圍包含頁首頁尾，請只選正文；附屬文字請從文字清單處理。");
        var matches = new List<OfficeRevisionMatch>();
        bool safetyLimited = false;
        OfficeRevisionSelection.Find([], body,
            new[] { picked.Span }, token, 32);
        // The needle is whitespace-insensitive via Compact; any unit whose compacted text contains
        // it is a candidate.
        var needle = OfficePageText.Compact(
            body[first.Page].Substring(first.Offset, first.Length));
        // A null result leaves every filtered unit eligible.
        var pageUnits = OfficePageContext.Units(units.Select(u =>
            (u.Id, u.Location, u.Text)).ToArray(),
            Path.GetExtension(request.Source).ToLowerInvariant(), body, first.Page, token);
        // Grouping by serialized table-header arrays lets each group share one header-stripped
        // rendering of all pages. Units without headers fall into the empty-array group.
        foreach (var group in units.Where(u =>
            (pageUnits is null || pageUnits.Contains(u.Id)) &&
            OfficePageText.Compact(u.Text).Contains(needle, StringComparison.Ordinal)).GroupBy(u =>
            JsonSerializer.Serialize(document.TableHeaders.GetValueOrDefault(u.Id,
                Array.Empty<string>()))))
        {
            var headers = document.TableHeaders.GetValueOrDefault(
                group.First().Id, Array.Empty<string>());
            var headered = bodyLines.Select(lines => OfficeRevisionSelection.PageText(
                OfficePageText.BodyLines(lines, headers, Array.Empty<string>(), token))).ToArray();
            // If removing this group's table headers alters the selected text, the selection
            // overlaps a header row, so the whole group is skipped.
            if (OfficePageText.Compact(
                    body[first.Page].Substring(first.Offset, first.Length)) !=
                OfficePageText.Compact(
                    headered[first.Page].Substring(first.Offset, first.Length)))
                continue;
            var (groupHits, limited) = OfficeRevisionSelection.Find(
                group.Select(u => new OfficeRevisionUnit(u.Id, u.Text)).ToArray(),
                headered, new[] { picked.Span }, token, 32);
            matches.AddRange(groupHits);
            safetyLimited |= limited;
        }
        // Hits are merged across groups, ordered by unit then offset, and cut to 32. For example,
        // two groups of 20 give 40 matches: 32 are kept and the flag is true.
        var finalMatches = (matches
                .OrderBy(m => m.Position)
                .ThenBy(m => m.Offset)
                .Take(32)
                .ToArray(), safetyLimited || matches.Count > 32);
        var byID = units.ToDictionary(u => u.Id);
        var hits = finalMatches.Item1.Select(match =>
        {
            // Every match position must be a filtered unit id; otherwise the indexer throws.
            var owner = byID[match.Position];
            var hit = new CaseSearchHit(
                pick.Fingerprint, request.Source, "text", owner.Location,
                owner.Text.Substring(match.Offset, match.Length), owner.Id,
                match.Offset, match.Length, DocumentAssistanceProtocol.Digest(owner.Text),
                0, null, null, document.ExtractionVersion);
            OfficeRevisionSelection.ValidateHit(hit, pick.Fingerprint, owner.Id, owner.Text);
            return hit;
        }).ToArray();
        // A cross-platform render plus extraction can be slow. Re-check both
        // disclosed digests immediately before releasing locations, so a TOCTOU
        // edit cannot be disguised as a legitimate long-running render.
        bool changedAfter = await Hash(request.Source, token) != pick.Fingerprint;
        if (!changedAfter) changedAfter = await Hash(path, token) != pick.PreviewFingerprint;
        if (changedAfter)
            throw new InvalidDataException("來源或預覽在定位時已變更，請重新框選。");
        // The reply's selected text is taken from the full page text, not the body text.
        return new OfficeRevisionReply(
            hits,
            finalMatches.Item2, picked.Selected, pages[pick.Page]
                .Substring(picked.Span.Offset, picked.Span.Length));
    }

    /// <summary>
    /// Streams the file rather than loading it, producing the same lowercase hex form as the
    /// fingerprints.
    /// </summary>
    internal static async Task<string> Hash(string path, CancellationToken token)
    {
        await using var stream = File.OpenRead(path);
        var hash = await System.Security.Cryptography.SHA256.HashDataAsync(stream, token);
        return Convert.ToHexStringLower(hash);
    }
}
