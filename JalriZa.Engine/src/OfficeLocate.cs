/*
 * Resolves a character range inside one extracted text unit of an Office document to focus
 * rectangles on a rendered layout preview. Before extracting text it confirms that the job is
 * current and that the bytes it read hash to the job fingerprint. It then checks the requested
 * range and any quoted hit against the fresh extraction. Supplemental or hidden text returns early
 * with no layout. Otherwise the code renders a cached layout and takes spans from its source map
 * when the unit's key is mapped, or else searches the preview's page text.
 */
using JalriZa.Core;

namespace JalriZa.Engine;

/// <summary>Maps one original Office text coordinate to a cached layout and locally measured focus rectangles.</summary>
public static class OfficeLocate
{
    public static async Task<OfficeFocusReply> Run(WorkerRequest request, CancellationToken token = default)
    {
        Job job = request.Job ?? throw new InvalidDataException("缺少文件處理紀錄。");
        if (!OfficeRenderer.Supports(request.Source) ||
            Path.GetFullPath(request.Source) != Path.GetFullPath(job.Source)) throw new InvalidDataException("文件定位來源不符。");
        // The store root also supplies the office-layouts directory that is retained here and
        // passed to the renderer below.
        var store = new LocalStore();
        using IDisposable? previewReader = OfficePreviewCache.Retain(Path.Combine(store.Root, "office-layouts"));
        using DocumentWorkScope work = store.BeginWork(job.Fingerprint);
        work.Store.RequireCurrent(job);
        await LocalStore.ValidateSource(job, token);
        byte[] bytes = await File.ReadAllBytesAsync(request.Source, token);
        // The hash covers the exact bytes that are parsed next, so extraction works on a snapshot
        // matching the fingerprint.
        if (Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(bytes)) != job.Fingerprint) throw new InvalidDataException("原件讀取期間已變更，請重新搜尋。");
        TextDocument doc = Documents.ReadText(bytes, job.Source, TextCoordinateContext.For(job));
        // request.Page is matched as a unit Id here and then reused as an index into job.Pages.
        TextUnit unit = doc.Units.SingleOrDefault(u => u.Id == request.Page) ?? throw new InvalidDataException("搜尋位置已改變，請重新搜尋。");
        if (request.Page >= job.Pages.Count || job.Pages[request.Page].Removed) throw new InvalidDataException("這筆內容已移除，請重新搜尋。");
        // A missing offset defaults to 0 and a missing length to the whole unit. With 10-character
        // text, offset 7 and length 3 passes because 7 ≤ 10 − 3, while offset 8 fails.
        int offset = request.TextOffset ?? 0, length = request.TextLength ?? unit.Text.Length;
        if (offset < 0 || length < 1 || offset > unit.Text.Length - length) throw new InvalidDataException("搜尋原文範圍無效。");
        // A quoted hit must agree on extraction version, path, range and text. Paths are compared
        // case-insensitively on Windows and exactly elsewhere.
        if (request.CaseHit is { } quoted && (quoted.ExtractionVersion != doc.ExtractionVersion || !string.Equals(Path.GetFullPath(quoted.Source), Path.GetFullPath(request.Source), OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal) || quoted.Offset != offset || quoted.Length != length || !quoted.MatchesText(job.Fingerprint, unit.Id, unit.Text))) throw new InvalidDataException("引用原文或定位範圍已變更，請重新選取；未套用舊位置。");
        await LocalStore.ValidateSource(job, token);
        // Supplemental text gets no preview path and no candidates, so it is never pointed at some
        // other identical text.
        if (OfficeSupplementalText.Includes(unit.Location, Path.GetExtension(request.Source), unit.VisibilityHint))
            return new OfficeFocusReply(null, "supplemental", "此命中屬於附屬或隱藏文字，請按「查看命中原文」核對；不會指向其他相同文字。",
                Array.Empty<OfficeFocusCandidate>(), false);
        OfficeRenderedLayout rendered = await OfficeDocumentRenderer.Render(bytes, Path.GetExtension(request.Source),
            Path.Combine(store.Root, "office-layouts"), token, null, null, false, doc.ExtractionVersion, false);
        string path = rendered.Path;
        DocumentInfo layout = Pdfium.Info(path);
        if (layout.Pages > 2000) throw new InvalidDataException("Office 預覽超過 2000 頁。");

        // The pages whose source map entries carry this unit's key are collected, and the pattern
        // only matches when at least one page has such an entry.
        if (rendered.SourceMap is { } sourceMap && unit.SourceKey is { } key &&
            sourceMap.Pages.Where(p => p.Value.Entries.Any(e => e.SourceKey == key))
                .Select(p => p.Key).ToArray() is { Length: not 0 } mapped)
        {
            // The map's own copy of the unit must match by Id and text, or the offsets would refer
            // to different text.
            if (!sourceMap.Units.TryGetValue(key, out TextUnit native) || native.Id != unit.Id || native.Text != unit.Text)
                throw new InvalidDataException("原文位置已改變。");
            // All mapped pages form a single candidate with index 0, one span per page.
            OfficeFocusSpan[] spans = mapped.Select(page => new OfficeFocusSpan(page, sourceMap.Focus(page, key, offset, length, token))).ToArray();
            await LocalStore.ValidateSource(job, token);
            work.Store.RequireCurrent(job);
            // The preview file is rehashed so a layout replaced while focusing is not returned.
            if (await OfficeRevisionWorker.Hash(path, token) != rendered.Fingerprint) throw new InvalidDataException("預覽已變更，請重新載入。");
            return new OfficeFocusReply(path, "located", "已定位原始版面；藍框是搜尋命中，不是遮蔽。",
                new[] { new OfficeFocusCandidate(0, spans) }, false);
        }

        byte[] renderedBytes = await File.ReadAllBytesAsync(path, token);
        var visibility = new OfficePageVisibilityCache(renderedBytes, rendered.Fingerprint, layout.Pages);
        // Filled by Pages() as Find enumerates, so the visibility callback can only read pages
        // already yielded.
        var pageLines = new Dictionary<int, IReadOnlyList<TextLine>>();
        (string[] Starts, string[] Ends) decoration = OfficePageText.Decorations(doc.Units.Select(u => (u.Location, u.Text, u.VisibilityHint)), Path.GetExtension(request.Source));
        int[] sectionStarts = Pdfium.NamedDestinations(path, WordLayoutAnchors.Names(job.Fingerprint, doc.PageMargins.SectionCount));
        var result = OfficeSourceLocation.Find(unit.Text, offset, length, Pages(), token, 32, null, null,
            (index, lines) => {
                (string[] Starts, string[] Ends) extent = doc.PageMargins.Values(index, layout.Pages, sectionStarts);
                (string[] Starts, string[] Ends) observed = ([], []);
                if (doc.PageMargins.NeedsObservation) {
                    (string[] Starts, string[] Ends) edges = OfficePageText.EdgeCandidates(lines, token);
                    observed = doc.PageMargins.Observed(index, layout.Pages, sectionStarts, edges.Starts, edges.Ends, token);
                }
                return (decoration.Starts.Concat(extent.Starts).Concat(observed.Starts).ToArray(),
                    decoration.Ends.Concat(extent.Ends).Concat(observed.Ends).ToArray());
            },
            doc.TableHeaders.GetValueOrDefault(unit.Id, Array.Empty<string>()),
            (page, nativeOffset) => visibility.Visible(page, nativeOffset, pageLines[page], token));
        await LocalStore.ValidateSource(job, token);
        work.Store.RequireCurrent(job);
        if (await OfficeRevisionWorker.Hash(path, token) != rendered.Fingerprint)
            throw new InvalidDataException("預覽在定位時已變更，請重新載入。");
        // No candidates gives "unmapped". Exactly one candidate with Item2 false gives "located".
        // Anything else gives "ambiguous".
        string state = result.Item1.Length == 0 ? "unmapped" :
            result.Item1.Length == 1 && !result.Item2 ? "located" : "ambiguous";
        return new OfficeFocusReply(path, state, state switch {
            "located" => "已定位原始版面；藍框是搜尋命中，不是遮蔽。",
            "ambiguous" => "原文有多個相同片段或部分位置無法顯示，請選擇位置核對。",
            _ => "無法將此文字精確對應版面，請按「查看命中原文」核對。"
        }, result.Item1, result.Item2);

        IEnumerable<(int Index, IReadOnlyList<TextLine> Lines)> Pages()
        {
            for (int page = 0; page < layout.Pages; page++)
            {
                token.ThrowIfCancellationRequested();
                // Dictionary.Add throws on a repeated page, so this sequence must be enumerated at
                // most once per call.
                List<TextLine> lines = Pdfium.Text(path, page);
                pageLines.Add(page, lines);
                yield return (page, lines);
            }
        }
    }
}
