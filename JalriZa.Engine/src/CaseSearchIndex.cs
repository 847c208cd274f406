/*
 * Builds and queries a per-case text index. Each case document is checked against its fingerprint,
 * and a JSON cache of its text units is reused or rebuilt according to a signature of its
 * extraction state. Run is the shared scan loop: Search passes a query, Refresh can force
 * rebuilds, and SemanticSnapshot and ReferenceUnit pass a collect callback that reads each
 * document's cache. Locate and ValidateLocation re-check a stored hit against current file content
 * before returning bounds. A membership digest taken before and after each scan detects case-list
 * changes made during it.
 */
using JalriZa.Core;
using System.Text.Json;
namespace JalriZa.Engine;

/// <summary>Persistent case-wide text index.</summary>
public sealed class CaseSearchIndex
{
    /// <summary>
    /// Supplies the cache root, job history, saved jobs and the per-fingerprint work leases used
    /// throughout.
    /// </summary>
    LocalStore store;

    /// <summary>Creates an index backed by the local workspace store.</summary>
    public CaseSearchIndex(LocalStore store)
    {
        this.store = store;
    }

    /// <summary>
    /// Hashes the JSON encoding, so two values digest equally only when their encodings match
    /// exactly, including property and array order.
    /// </summary>
    static string Digest<T>(T value) => Convert.ToHexStringLower(
        System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(Json.Encode(value))));

    /// <summary>
    /// Throws when no project has this id; SingleOrDefault also throws if several do.
    /// </summary>
    CaseProject Project(string id) =>
        new Projects(store).Snapshot().SingleOrDefault(p => p.Id == id) ?? throw new InvalidDataException("找不到案件。");

    Dictionary<string, string> Sources(CaseProject project)
    {
        // ToDictionary throws if the history holds a fingerprint twice.
        var history = store.History().ToDictionary(j => j.Fingerprint);
        // Maps each document fingerprint to a path: the project's own SourcePaths entry first,
        // then the history entry, then an empty string, which Run later reports as missing.
        return project.Documents.ToDictionary(
            h => h,
            h => project.SourcePaths.GetValueOrDefault(h) ?? history.GetValueOrDefault(h)?.Source ?? "");
    }

    /// <summary>
    /// Sorting by key removes dictionary-order effects, and paths are hashed with keys, so
    /// re-pointing a document also counts as a membership change.
    /// </summary>
    static string Membership(Dictionary<string, string> sources) => Digest(
        sources.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => new[] { p.Key, p.Value }).ToArray());

    /// <summary>
    /// Creates CaseIndex/&lt;project&gt; level by level, rejecting a reparse point at each level
    /// and, off Windows, limiting each directory to owner read, write and execute.
    /// </summary>
    string CachePath(string project, string fingerprint)
    {
        var path = store.Root;
        foreach (var part in new[] { "CaseIndex", project })
        {
            path = Path.Combine(path, part);
            Directory.CreateDirectory(path);
            if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("搜尋索引不可使用連結。");
            if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(path,
                UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }
        var file = Path.Combine(path, fingerprint + ".json");
        // LinkTarget is non-null for a symbolic link, so an existing linked cache file is refused
        // rather than read or overwritten.
        if (new FileInfo(file).LinkTarget != null) throw new IOException("搜尋索引不可使用連結。");
        return file;
    }

    /// <summary>Validates a search hit's table anchor and source fingerprint before callers use its location.</summary>
    public static async Task ValidateLocation(CaseSearchHit hit, CancellationToken token = default)
    {
        // The returned bounds are discarded; the call is made only for the checks it performs.
        if (hit.TableBounds != null) PdfTableNavigation.Bounds(hit);
        // Recomputes the fingerprint from current file bytes, so any edit since the search
        // invalidates the stored position.
        if (hit.Position < 0 || await LocalStore.Fingerprint(hit.Source, token) != hit.Fingerprint)
            throw new InvalidDataException("原始文件已變更，請重新搜尋，未套用舊位置。");
    }

    static string PageTextDigest(string text) =>
        Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(text)));

    public async Task<DocumentSearchReply> Locate(CaseSearchHit hit, CancellationToken token)
    {
        // Hits without table bounds are only locatable on pdf or image pages with a recorded
        // digest and a non-empty span; for example, a text-document hit returns an empty reply
        // here rather than throwing.
        if (hit.TableBounds == null && (hit.Kind is not ("pdf" or "image") || hit.PageTextDigest == null ||
            hit.Offset < 0 || hit.Length <= 0))
            return new([], [], false);
        await ValidateLocation(hit, token);
        // The lease keeps the saved job stable while its pages are read and is released when the
        // method returns.
        using var work = store.BeginWork(hit.Fingerprint);
        var job = work.Store.Load(hit.Fingerprint);
        if (job != null && hit.Position >= job.Pages.Count) return new([], [], false);
        var page = job?.Pages.FirstOrDefault(p => p.Number == hit.Position);
        if (page?.Removed == true) return new([], [], false);
        if (hit.TableBounds != null)
        {
            // Without a saved job there is no page list, so the PDF's own page count bounds the
            // position.
            if (job == null && hit.Position >= Pdfium.Info(hit.Source).Pages) return new([], [], false);
            return new([new DocumentSearchHit(
                hit.Position, 0, hit.Context, 0, [PdfTableNavigation.Bounds(hit)], false, null)], [], false);
        }
        // Saved OCR or review lines win; otherwise a PDF falls back to its text layer, and an
        // image without saved lines yields null and an empty reply.
        var lines = page?.Lines ?? (hit.Kind == "pdf" && hit.Position < Pdfium.Info(hit.Source).Pages
            ? Pdfium.Text(hit.Source, hit.Position) : null);
        if (lines == null) return new([], [], false);
        var pageText = string.Join('\n', lines.Select(l => l.Text));
        // Written as Offset > Length - hit.Length to avoid overflowing Offset + Length; with 50
        // characters and Length 10, Offset 41 fails because 41 > 40. The digest must equal the one
        // Run took from the same newline-joined line text.
        if (hit.Offset > pageText.Length - hit.Length ||
            PageTextDigest(pageText) != hit.PageTextDigest)
            return new([], [], false);
        var reply = DocumentTextSearch.Locate(lines, new(
            hit.Position, hit.Offset, hit.Context, hit.Length, null, false));
        // A location that resolves to no rectangles is reported as empty, like the other
        // unlocatable cases.
        return reply.Bounds is { Length: > 0 } ? new([reply], [], false) : new([], [], false);
    }

    /// <summary>Searches all readable case documents in stable order while returning at most the requested display limit; semantic search separately validates completeness and byte ceilings.</summary>
    public async Task<CaseSearchReply> Search(
        string projectId,
        string query,
        CancellationToken token = default,
        int limit = 1000,
        Action<int, int>? progress = null)
    {
        if (!Guid.TryParse(projectId, out var routeProject)) throw new InvalidDataException("案件識別碼無效。");
        // Normalizing to Guid's default text form gives one spelling for both the project lookup
        // and the cache directory name.
        projectId = routeProject.ToString();
        query = query.Trim();
        // Limits apply to the trimmed query, so a query of only spaces is rejected as empty.
        if (query.Length is 0 or > 200 ||
            limit is < 1 or > 1000)
            throw new ArgumentException("請輸入 1–200 字，最多列出 1000 筆。");
        return await Run(projectId, query, token, limit, false, progress);
    }

    public Task<CaseSearchReply> Refresh(
        string projectId,
        bool rebuild = false,
        CancellationToken token = default,
        Action<int, int>? progress = null)
    {
        if (!Guid.TryParse(projectId, out var routeProject)) throw new InvalidDataException("案件識別碼無效。");
        // A null query skips matching, so the limit has no effect; rebuild true ignores every
        // existing cache file.
        return Run(routeProject.ToString(), null, token, 1000, rebuild, progress);
    }

    public async Task<CaseSemanticSearch.Snapshot> SemanticSnapshot(
        string projectId,
        CancellationToken token = default,
        Action<int, int>? progress = null)
    {
        if (!Guid.TryParse(projectId, out var routeProject)) throw new InvalidDataException("案件識別碼無效。");
        projectId = routeProject.ToString();
        var revisions = new List<string[]>();
        var units = new List<CaseSemanticSearch.Unit>();
        long bytes = 0;
        bool exceeded = false;
        // Runs once per document that reaches a usable cache and accumulates units until a ceiling
        // is crossed.
        void collect(string hash, string source, Cache cache, TextExtractionVersion version)
        {
            if (exceeded) return;
            // Bytes are counted as UTF-8, so non-ASCII text reaches the 32 MB ceiling faster than
            // its character count suggests.
            bytes += cache.Units.Sum(u => (long)System.Text.Encoding.UTF8.GetByteCount(u.Text));
            // The document that crosses either ceiling is counted but not added; units are cleared
            // and later calls do nothing, yet the scan continues and the method throws afterwards.
            if (bytes > 33554432L || units.Count + cache.Units.Length > 100000)
            {
                exceeded = true;
                units.Clear();
                return;
            }
            // Recording each cache signature makes OCR, review or removal changes alter the
            // snapshot revision.
            revisions.Add([hash, source, cache.Signature]);
            units.AddRange(cache.Units.Select(u => new CaseSemanticSearch.Unit(
                hash, source, cache.Kind, u.Location, u.Text, u.Position, version)));
        }
        var reply = await Run(projectId, null, token, 1, false, progress, collect);
        if (exceeded) throw new InvalidDataException(
            "案件語意搜尋文字超過 32 MB 或十萬個單元，請縮小案件範圍；未截斷搜尋。");
        // The revision combines project, signatures and per-document coverage, so a document
        // turning busy, missing or changed also changes it.
        var fingerprint = Digest(new
        {
            projectId, revisions,
            Documents = reply.Documents.Select(d => new
                { d.Fingerprint, d.Source, d.Status, d.MissingPositions, d.IncompletePositions })
        });
        return new(projectId, fingerprint, units.ToArray(), reply.Documents);
    }

    public async Task ValidateSemanticSnapshot(
        CaseSemanticSearch.Snapshot snapshot,
        CancellationToken token = default)
    {
        // Recomputes the whole snapshot with a fresh scan, which is cheap when the caches are
        // reused.
        if ((await SemanticSnapshot(snapshot.Project, token)).Revision != snapshot.Revision)
            throw new IOException("語意搜尋期間原檔、案件清單或辨識／移除頁面已變更，請重新搜尋。");
    }

    public async Task<CaseReferenceUnit> ReferenceUnit(
        string project,
        string fingerprint,
        int position,
        CancellationToken token = default,
        string? sourceKey = null)
    {
        if (!Guid.TryParse(project, out var routeProject) ||
            !CaseReferenceAnchor.Hash(fingerprint) || position < 0 || position == int.MaxValue)
            throw new InvalidDataException("引用位置無效。");
        CaseReferenceUnit? found = null;
        // Restricting the scan to one fingerprint keeps other documents from being read; a unit is
        // chosen by source key when given, else by position, and only a single match sets found.
        var reply = await Run(routeProject.ToString(), null, token, 1, false, null, (hash, source, cache, version) =>
        {
            var matches = cache.Units.Where(u => sourceKey != null ? u.SourceKey == sourceKey : u.Position == position)
                .ToArray();
            if (matches is [{ } u]) found = new(hash, source, cache.Kind is "pdf" or "image" ? cache.Kind : "text",
                u.Location, u.Text, u.Position, u.SourceKey, null, false, version);
        }, fingerprint);
        // An unknown fingerprint produces no coverage entry, which is how a document outside the
        // case is detected.
        var coverage = reply.Documents.FirstOrDefault() ?? throw new InvalidDataException("引用文件不屬於此案件。");
        // Zero or several matching units leave found null and fail here, even on a ready document.
        if (coverage.Status is not ("ready" or "partial") || found == null)
            throw new IOException("引用位置不可用：" + coverage.Message);
        return found;
    }

    async Task<CaseSearchReply> Run(
        string projectId,
        string? query,
        CancellationToken token,
        int limit,
        bool rebuild,
        Action<int, int>? progress,
        Action<string, string, Cache, TextExtractionVersion>? collect = null,
        string? onlyFingerprint = null)
    {
        token.ThrowIfCancellationRequested();
        var sources = Sources(Project(projectId));
        // The cap applies before any file is read.
        if (sources.Count > 10000)
            throw new InvalidDataException("單一案件最多搜尋 10000 份文件。");
        // Captured before scanning and compared after it, so edits to the case list during a long
        // scan are detected.
        var membership = Membership(sources);
        var hits = new List<CaseSearchHit>();
        var coverage = new List<CaseSearchCoverage>();
        int done = 0;
        // Ordinal key order keeps hits and coverage in the same order on every run.
        foreach (var (hash, source) in sources.OrderBy(p => p.Key, StringComparer.Ordinal))
        {
            token.ThrowIfCancellationRequested();
            if (onlyFingerprint != null && hash != onlyFingerprint) continue;
            // Keep the work lease across the scan and any index write
            try
            {
                // A lease held elsewhere raises DocumentWorkBusyException, which becomes a busy
                // entry instead of failing the scan.
                using var work = store.BeginWork(hash);
                if (!File.Exists(source)) coverage.Add(Status("missing", "找不到原件，請重新指定路徑。", hash, source));
                else if (await LocalStore.Fingerprint(source, token) != hash)
                    coverage.Add(Status("changed", "原件內容已變更，未使用舊索引。", hash, source));
                else
                {
                    var job = work.Store.Load(hash);
                    var states = job?.Pages ?? [];
                    var extension = Path.GetExtension(source).ToLowerInvariant();
                    // Only text documents resolve coordinate ownership; PDFs and images use the
                    // legacy version.
                    var version = TextDocument.Supports(source)
                        ? TextCoordinateOwnership.Resolve(work.Store, source, hash, job) : TextExtractionVersion.Legacy;
                    // The constant 4 and every per-page flag, retry state and line text feed the
                    // signature, so a change to any of them forces a rebuild instead of reusing
                    // old text.
                    var signature = Digest(new
                    {
                        version = 4, hash, extension, versionDigest = version, configuration = job?.Configuration,
                        pages = states.Select(p => new { p.Number, p.Removed, p.Analyzed, p.Reviewed,
                            retry = AnalysisSelection.NeedsRetry(p), lines = p.Lines?.Select(l => l.Text).ToArray() }).ToArray()
                    });
                    // A malformed cache is reported as an error for this document
                    var path = CachePath(projectId, hash);
                    Cache? cache = null;
                    if (!rebuild && File.Exists(path))
                    {
                        // The size check comes before reading, so an oversized file is never
                        // loaded into memory.
                        if (new FileInfo(path).Length > 67108864L)
                            throw new InvalidDataException("搜尋索引過大。");
                        try { cache = Json.Decode<Cache>(await File.ReadAllTextAsync(path, token)); }
                        catch (JsonException) { throw new InvalidDataException("搜尋索引無法讀取，請按「重建搜尋索引」後重試。"); }
                        // Structural damage throws and is reported as this document's error,
                        // whereas a signature mismatch below only rebuilds; positions must be
                        // non-negative and unique.
                        if (cache.Version != 1 || cache.Fingerprint != hash ||
                            cache.Units.Length > 100000 ||
                            cache.Units.Any(u => u.Position < 0) ||
                            cache.Units.Select(u => u.Position).Distinct().Count() != cache.Units.Length)
                            throw new InvalidDataException("搜尋索引格式無效，請按「重建搜尋索引」後重試。");
                        if (cache.Signature != signature) cache = null;
                    }
                    bool reused = cache != null;
                    cache ??= Build(source, hash, signature, states, token, job, version);
                    // Fingerprinting again after the build catches edits made while the file was
                    // read; such a cache is neither written nor searched.
                    if (await LocalStore.Fingerprint(source, token) != hash)
                        coverage.Add(Status("changed", "原件讀取期間已變更，請重試。", hash, source));
                    else
                    {
                        token.ThrowIfCancellationRequested();
                        if (!reused)
                        {
                            // New caches must stay within the same 64 MB ceiling applied when
                            // reading them back.
                            if (System.Text.Encoding.UTF8.GetByteCount(Json.Encode(cache)) > 67108864)
                                throw new InvalidDataException("搜尋索引過大。");
                            LocalStore.Write(path, cache);
                        }
                        if (query != null) foreach (var unit in cache.Units)
                        {
                            token.ThrowIfCancellationRequested();
                            // The budget is one more than the remaining limit so that overflow can
                            // be detected; with limit 1000 and 995 hits, at most 6 more are
                            // requested.
                            var found = DocumentTextSearch.Matches(unit.Text, query, unit.Position, limit + 1 - hits.Count);
                            if (found.Length == 0) continue;
                            // Taken over the unit text, which for PDF and image pages is the
                            // newline-joined page text that Locate recomputes.
                            var pageDigest = PageTextDigest(unit.Text);
                            for (int i = 0; i < found.Length; i++)
                            {
                                var m = found[i];
                                // A match index is set only when one unit has several matches.
                                hits.Add(new(hash, source, cache.Kind, unit.Location, m.Context, m.Page, m.Offset, m.Length,
                                    pageDigest, m.ContextOffset, found.Length > 1 ? i + 1 : null, null, version));
                            }
                        }
                        collect?.Invoke(hash, source, cache, version);
                        // Incomplete with no units means needs OCR, incomplete with some text is
                        // partial, and otherwise ready.
                        bool incomplete = cache.Missing.Length > 0 || cache.Incomplete.Length > 0;
                        coverage.Add(new(hash, source,
                            incomplete ? (cache.Units.Length == 0 ? "needsOCR" : "partial") : "ready",
                            incomplete ? "部分位置沒有文字或辨識未完成，搜尋範圍不完整。" : "已搜尋可用文字。",
                            reused, cache.Units.Length, cache.Missing, cache.Incomplete));
                    }
                    cache = null;
                }
            }
            catch (OperationCanceledException) { throw; }
            catch (DocumentWorkBusyException) { coverage.Add(Status("busy", "文件正在處理，請稍後重試。", hash, source)); }
            catch (Exception ex) { coverage.Add(Status("error", ProcessingErrors.Describe(ex), hash, source)); }
            progress?.Invoke(++done, sources.Count);
        }
        token.ThrowIfCancellationRequested();
        // Caches written during the scan stay on disk even when this check fails.
        if (Membership(Sources(Project(projectId))) != membership)
            throw new IOException("案件文件清單已變更，請重新搜尋；已完成索引仍保留。");
        // The extra fetched hit is dropped, and its presence sets the truncation flag.
        return new(projectId, hits.Take(limit).ToArray(), coverage.ToArray(), hits.Count > limit);
    }

    static CaseSearchCoverage Status(string status, string message, string hash, string source) =>
        new(hash, source, status, message, false, 0, [], []);

    internal static Cache Build(
        string source,
        string hash,
        string signature,
        List<PageState> states,
        CancellationToken token,
        Job? job = null,
        TextExtractionVersion? version = null)
    {
        // Throws if saved pages repeat a number.
        var saved = states.ToDictionary(p => p.Number);
        var units = new List<Unit>();
        var missing = new List<int>();
        var incomplete = new List<int>();

        // A position can be recorded as incomplete and also as missing or as a unit; removed
        // positions are skipped entirely.
        void Add(int position, string location, string? text, string? sourceKey = null)
        {
            token.ThrowIfCancellationRequested();
            if (saved.GetValueOrDefault(position)?.Removed is true) return;
            if (saved.TryGetValue(position, out var reviewed) && AnalysisSelection.NeedsRetry(reviewed))
                incomplete.Add(position);
            if (string.IsNullOrWhiteSpace(text)) missing.Add(position);
            else units.Add(new(position, location, text, sourceKey));
            if (units.Count > 100000)
                throw new InvalidDataException("搜尋文字單元過多。");
        }
        string kind;
        if (TextDocument.Supports(source))
        {
            // For example, report.TXT gives the kind "txt".
            kind = Path.GetExtension(source).TrimStart('.').ToLowerInvariant();
            // Unit ids become positions, and any visibility hint is appended to the location after
            // " · ".
            foreach (var unit in Documents.LoadText(source, job != null ? TextCoordinateContext.For(job) : new(hash, version ?? 0, null)).Units)
                Add(unit.Id, unit.Location + (unit.VisibilityHint == null ? "" : " · " + unit.VisibilityHint),
                    unit.Text, unit.SourceKey);
        }
        else
        {
            bool pdf = Path.GetExtension(source).Equals(".pdf", StringComparison.OrdinalIgnoreCase);
            if (!pdf && !Imaging.Supports(source)) throw new InvalidDataException("不支援此文件格式。");
            kind = pdf ? "pdf" : "image";
            // An image is treated as a single page at position 0.
            int pages = pdf ? Pdfium.Info(source).Pages : 1;
            for (int p = 0; p < pages; p++)
            {
                token.ThrowIfCancellationRequested();
                if (saved.GetValueOrDefault(p)?.Removed == true) continue;
                var persistedLines = saved.GetValueOrDefault(p)?.Lines;
                var persisted = string.Join('\n', persistedLines?.Select(l => l.Text) ?? []);
                // Only PDFs fall back to the text layer; an image without saved lines gives empty
                // text and is recorded as missing.
                if (persistedLines == null && pdf) persisted = string.Join('\n', Pdfium.Text(source, p).Select(l => l.Text));
                Add(p, pdf ? $"第 {p + 1} 頁" : "圖片", persisted);
                // A saved page counts as incomplete when neither analyzed nor reviewed, or when
                // analyzed but holding no lines.
                if (saved.TryGetValue(p, out var page) &&
                    ((!page.Analyzed && !page.Reviewed) || (page.Analyzed && page.Lines == null))) incomplete.Add(p);
            }
        }
        // Distinct is needed because both Add and the page loop can add the same position; version
        // 1 is the format that Run checks on load.
        return new(1, hash, signature, kind, units.ToArray(), missing.ToArray(), incomplete.Distinct().Order().ToArray());
    }

    internal sealed record Unit(
        int Position,
        string Location,
        string Text,
        string? SourceKey = null);

    /// <summary>
    /// Version is the file format, separate from the constant inside the signature.
    /// </summary>
    internal sealed record Cache(
        int Version,
        string Fingerprint,
        string Signature,
        string Kind,
        Unit[] Units,
        int[] Missing,
        int[] Incomplete);
}
