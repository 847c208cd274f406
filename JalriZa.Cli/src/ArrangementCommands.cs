/*
 * Parses the arguments of the page-arrangement command for one PDF and dispatches to an
 * action-specific workflow, writing a single JSON result to standard output. Options are gathered
 * first, then cross-checked against the chosen action. Each action branch then validates its own
 * allowed keys and returns early. Actions that change the stored arrangement carry an expected
 * revision, which is either checked here or passed to the workflow. Progress and notices go to
 * standard error, so standard output carries only the JSON.
 */
using JalriZa.Core;
using JalriZa.Engine;

static class ArrangementCommands
{
    /// <summary>
    /// Writes a result as JSON. Arrangement states that contain pasted pages are reduced unless
    /// text was requested: mask and issue arrays become counts, and the undo/redo history is left
    /// out of the output.
    /// </summary>
    static void Emit(object value, bool includeText)
    {
        if (value is PageArrangementState state && !includeText)
        {
            // Pasted pages are searched for in the current plan and in every undo/redo entry's
            // before and after pages. A copy that survives only in history therefore still
            // triggers the reduced form.
            var referenced = state.Plan.Pages.Concat(state.Undo.Concat(state.Redo)
                .SelectMany(e => e.Before.Concat(e.After))).Any(p => p.Copied != null);
            if (referenced)
            {
                Console.WriteLine(Json.Encode(new {
                    state.Revision, PlanVersion = state.Plan.Version,
                    OutputPages = state.Plan.Pages.Length, state.Plan.PageCount,
                    Pages = state.Plan.Pages.Select(p => new {
                        p.SourcePage, p.ClockwiseDegrees, p.Blank,
                        Copied = p.Copied is null ? null : new {
                            p.Copied.Snapshot, p.Copied.Occurrence, p.Copied.Reviewed,
                            p.Copied.Removed, Masks = p.Copied.Masks.Length,
                            Issues = p.Copied.Issues.Length }
                    }), TextOmitted = true, ExactTextExported = false
                }));
                return;
            }
        }
        // Any other value, or any state when includeText is true, is encoded in full.
        Console.WriteLine(Json.Encode(value));
    }

    /// <summary>
    /// Shape of the JSON file read by the save action: the new plan and the revision it expects to
    /// replace (null means no revision check is requested by the draft).
    /// </summary>
    sealed record Draft(PdfPageArrangement Plan, int? Revision);

    /// <summary>
    /// args[1] is the PDF path and options start at index 2. Every option except the two flags
    /// takes exactly one following value.
    /// </summary>
    public static async Task Run(string[] args, LocalStore store, WorkerClient worker, CancellationToken token)
    {
        if (args.Length < 2) throw new ArgumentException("請指定 PDF。");
        var values = new Dictionary<string, string>();
        bool includeText = false, searchable = false;
        // The index advances by one for a flag and by two for a key/value pair. A repeated flag or
        // key is rejected rather than overwriting the earlier one.
        for (var i = 2; i < args.Length;)
        {
            if (args[i] is "--searchable")
            {
                if (searchable) throw new ArgumentException("頁面整理參數重複。");
                searchable = true; i++; continue;
            }
            if (args[i] is "--include-text")
            {
                if (includeText) throw new ArgumentException("頁面整理參數重複。");
                includeText = true; i++; continue;
            }
            // Rejects a key in the last position with no value, a key outside the allowed list,
            // and a duplicate key (TryAdd returns false). The value itself is not checked here, so
            // it may even look like another option.
            if (i + 1 >= args.Length || args[i] is not ("--action" or "--inputs" or "--input"
                or "--pages" or "--revision" or "--position" or "--snapshots" or "--output-folder" or "--page-timeout")
                || !values.TryAdd(args[i], args[i + 1])) throw new ArgumentException("頁面整理參數無效。");
            i += 2;
        }
        // With no --action the command only shows the stored arrangement.
        var action = values.GetValueOrDefault("--action", "show");
        var path = Path.GetFullPath(args[1]);
        // The searchable flag and the page timeout apply only to plain extract/split; the -work
        // variants and every other action reject them.
        if ((searchable || values.ContainsKey("--page-timeout")) && action is not ("extract" or "split"))
            throw new ArgumentException("--searchable 與 --page-timeout 僅適用於 extract／split 遮蔽輸出。");
        if (values.ContainsKey("--page-timeout") && !searchable)
            throw new ArgumentException("--page-timeout 需搭配 --searchable。");
        if (includeText && action is not ("show" or "save" or "undo" or "redo" or "paste"))
            throw new ArgumentException("此操作不接受 --include-text。");
        if (action == "append")
        {
            // Exactly one of --input and --inputs is required: the equality test fails when both
            // are present or both are absent.
            if (values.ContainsKey("--input") == values.ContainsKey("--inputs") || !values.TryGetValue("--revision", out var appendRevision) || !int.TryParse(appendRevision, out var appendExpected) || appendExpected < 0 || values.Keys.Any(k => k is not ("--action" or "--input" or "--inputs" or "--revision" or "--position")))
                throw new ArgumentException("請使用 arrange TARGET.pdf --action append --input SOURCE.pdf --revision N [--position N]。");
            var document = await LocalStore.Fingerprint(path, token); var appendStore = new PageArrangementStore(store);
            var current = appendStore.Load(document, Documents.Info(path).Pages);
            // By default the new pages go after the last output page. For example, with 4 pages
            // the default position is 5.
            var position = current.Plan.Pages.Length + 1;
            if (values.TryGetValue("--position", out var positionText) && (!int.TryParse(positionText, out position) || position < 1 || position > current.Plan.Pages.Length + 1)) throw new ArgumentException("加入位置無效。");
            string[] inputs;
            if (values.TryGetValue("--inputs", out var inputsPath)) {
                if (new FileInfo(inputsPath).Length > 1048576) throw new ArgumentException("來源清單過大。");
                inputs = Json.Decode<string[]>(await File.ReadAllTextAsync(inputsPath, token));
            } else inputs = new[] { values["--input"] };
            // A position inside the plan is converted to the source page currently shown there
            // (position 2 gives Pages[1].SourcePage). Position len+1 becomes null, which means the
            // end.
            var state = await PDFWorkspaceAppend.Run(path,
                inputs.Select(Path.GetFullPath).ToArray(), document, appendExpected,
                position > current.Plan.Pages.Length ? null : current.Plan.Pages[position - 1].SourcePage,
                new PageTransferStore(store.Root), token);
            Emit(state, false); return;
        }
        if (action == "origins")
        {
            // Lists stored export records that match this output file; no other option is
            // accepted.
            if (values.Keys.Any(k => k != "--action")) throw new ArgumentException("請使用 arrange OUTPUT.pdf --action origins。");
            var records = await new WorkspaceExportStore(store).Candidates(path, token);
            Console.WriteLine(Json.Encode(new { Records = records.Select(r => new { r.Id, r.Source, r.SourceHash, r.Revision }), LocalOnly = true, ExactTextExported = false }));
            return;
        }
        if (action is "extract" or "split" or "extract-work" or "split-work")
        {
            var ordered = new HashSet<int>();
            if (!values.TryGetValue("--pages", out var pages) || !values.TryGetValue("--revision", out var revision) || !int.TryParse(revision, out var expected) || expected < 0 || values.Keys.Any(k => k is not ("--action" or "--pages" or "--revision" or "--output-folder" or "--page-timeout"))) throw new ArgumentException("請使用 arrange FILE.pdf --action extract|split --pages 1-3,5 --revision N [--output-folder NEW_DIRECTORY]。");
            var document = await LocalStore.Fingerprint(path, token);
            // Searchable output counts pages from the stored processing record and fails if the
            // PDF has never been processed. Otherwise the count is read from the PDF itself.
            var pageCount = searchable
                ? store.Load(document)?.Pages.Count
                    ?? throw new InvalidOperationException("尚無 PDF 處理紀錄，請先辨識或補框。")
                : Documents.Info(path).Pages;
            var state = new PageArrangementStore(store).Load(document, pageCount);
            if (pages.Length > 20000) throw new ArgumentException("頁碼範圍過大。");
            // Full-width commas and tildes are normalised, so "1～3，5" parses like "1-3,5".
            foreach (var raw in pages.Replace('，', ',').Replace('～', '-').Replace('~', '-').Split(','))
            {
                var bounds = raw.Split('-');
                // A single number gives bounds of length one, so first and last are equal. A part
                // such as "1-2-3" has three bounds and is rejected, and a leading '-' leaves an
                // empty bound that fails to parse.
                if (bounds.Length is < 1 or > 2 || !int.TryParse(bounds[0], out var first)
                    || !int.TryParse(bounds[^1], out var last) || first < 1 || last < first
                    || last > state.Plan.Pages.Length) throw new ArgumentException("頁碼範圍無效。");
                // Pages are stored zero-based in a set, so overlaps collapse. Ordering the set
                // later puts output in plan order whatever order was typed: "5,1-3,2" becomes
                // 0,1,2,4.
                ordered.UnionWith(Enumerable.Range(first - 1, last - first + 1));
            }
            // Without --output-folder the output goes to a sibling folder named after the PDF plus
            // the first 8 hex digits of a new GUID, so repeated runs do not collide.
            var destination = values.GetValueOrDefault("--output-folder") is { } supplied
                ? supplied
                : Path.Combine(Path.GetDirectoryName(path)!, Path.GetFileNameWithoutExtension(path)
                + "_拆分_" + Guid.NewGuid().ToString("N")[..8]);
            if (action.EndsWith("-work", StringComparison.Ordinal)) {
                // The sorted indices are mapped through the plan's PageNumber before being passed
                // on. The expected revision travels inside the selection rather than being
                // compared here.
                var assembled = await AssembledDocumentWorkflow.Split(path, new PDFWorkspaceSelection(
                    document, expected, ordered.Order().Select(state.Plan.PageNumber).ToArray()),
                    action == "split-work", destination, store, token, null, null, (stage, done, total) =>
                        Console.Error.WriteLine($"{stage} ({done}/{total})"));
                Console.WriteLine(Json.Encode(assembled)); return;
            }
            if (searchable) {
                int? timeout = null;
                if (values.TryGetValue("--page-timeout", out var raw)) {
                    // The per-page OCR limit is accepted only from 10 to 600 seconds inclusive.
                    // Without the option the timeout stays null.
                    if (!int.TryParse(raw, out var seconds) || seconds is < 10 or > 600)
                        throw new ArgumentException("每頁 OCR 時間請設為 10～600 秒。");
                    timeout = seconds;
                }
                var completion = await new SearchableWorkspaceWorkflow(store, worker).Run(
                    path, new PDFWorkspaceSelection(document, expected,
                        ordered.Order().Select(state.Plan.PageNumber).ToArray()),
                    action == "split", destination, timeout, p => Console.Error.WriteLine(
                        $"{p.Stage} ({p.Completed}/{p.Total})"), token);
                Console.WriteLine(Json.Encode(completion)); return;
            }
            var export = await PDFWorkspaceExport.Run(path, new PDFWorkspaceSelection(document, expected,
                ordered.Order().Select(state.Plan.PageNumber).ToArray()), action == "split",
                destination, token);
            Console.WriteLine(Json.Encode(export)); return;
        }
        if (action == "copy")
        {
            if (!values.ContainsKey("--pages") || values.Keys.Any(k => k is not ("--action" or "--pages")))
                throw new ArgumentException("請使用 arrange FILE.pdf --action copy --pages 1-3,5。");
            // Copy validates ranges against the PDF's own page count, not the arrangement. The
            // zero-based indices go straight to the capture.
            var total = Documents.Info(path).Pages; var ordered = new HashSet<int>();
            var rangeText = values["--pages"]; if (rangeText.Length > 20000) throw new ArgumentException("頁碼範圍過大。");
            foreach (var raw in rangeText.Replace('，', ',').Replace('～', '-').Replace('~', '-').Split(',')) {
                // Uses the same range grammar and bounds rules as extract/split above.
                var b = raw.Split('-'); if (b.Length is < 1 or > 2 || !int.TryParse(b[0], out var x) || !int.TryParse(b[^1], out var y) || x < 1 || y < x || y > total) throw new ArgumentException("頁碼範圍無效。");
                ordered.UnionWith(Enumerable.Range(x - 1, y - x + 1));
            }
            var hashes = await PDFPageTransfer.Capture(path, ordered, new PageTransferStore(store.Root), token);
            Console.WriteLine(Json.Encode(new { Snapshot = hashes, RevisionChanged = true, ExactTextExported = false })); return;
        }
        if (action == "analyze")
        {
            if (!Path.GetExtension(path).Equals(".pdf", StringComparison.OrdinalIgnoreCase)
                || !values.TryGetValue("--revision", out var rv) || !int.TryParse(rv, out var expected) || expected < 0
                || !values.TryGetValue("--position", out var pv) || !int.TryParse(pv, out var position)
                || values.Keys.Any(k => k is not ("--action" or "--revision" or "--position")))
                throw new ArgumentException("請使用 arrange TARGET.pdf --action analyze --position N --revision N。");
            var document = await LocalStore.Fingerprint(path, token);
            // The license check runs against the document info before any state is loaded or the
            // model is prepared.
            var info = Documents.Info(path); new Licensing(store).Require(info);
            var stateStore = new PageArrangementStore(store);
            var current = stateStore.Load(document, info.Pages);
            // A stale revision is reported as an IOException so the caller can reload before
            // retrying.
            if (current.Revision != expected) throw new IOException("頁面安排已變更，請重新載入。");
            // Analysis is allowed only on a position whose page was pasted, meaning it has Copied
            // data.
            if (position < 1 || position > current.Plan.Pages.Length || current.Plan.Pages[position - 1].Copied is null)
                throw new ArgumentException("此位置不是貼入頁面。");
            await Console.Error.WriteLineAsync("準備本機辨識模型；文件不會上傳。");
            var settings = await new Models(store).Prepare(null, token,
                CopiedAnalysisSettings.Read(store, document));
            // The worker timeout is the configured per-page timeout plus 75 seconds of margin; for
            // example, 120 seconds gives a 195-second limit.
            var completion = await worker.Request<CopiedAnalysisCompletion>(
                new("arrangement-analyze", path, current.Plan.Pages[position - 1].SourcePage,
                    settings, Arrangement: current.Plan, ArrangementRevision: expected, MaxEdge: 1600),
                token, update => Console.Error.WriteLine($"{update.Stage} ({update.Completed}/{update.Total})"),
                TimeSpan.FromSeconds(settings.PageTimeoutSeconds + 75));
            await Console.Error.WriteLineAsync($"貼入頁辨識完成 · 耗時 {completion.ElapsedSeconds:0.0} 秒。");
            Emit(completion.State, false); return;
        }
        if (action == "paste")
        {
            if (!values.ContainsKey("--snapshots") || !values.TryGetValue("--revision", out var rv)
                || !int.TryParse(rv, out var expected) || expected < 0 || values.Keys.Any(k => k is not ("--action"
                    or "--snapshots" or "--revision" or "--position")))
                throw new ArgumentException("請使用 arrange FILE.pdf --action paste --snapshots HASH1,HASH2 --revision N [--position N]。");
            var document = await LocalStore.Fingerprint(path, token);
            var state = new PageArrangementStore(store).Load(document, Documents.Info(path).Pages);
            if (state.Revision != expected) throw new IOException("頁面安排已變更，請重新載入。");
            int? insert = null; if (values.TryGetValue("--position", out var pv)) {
                // Positions run from 1 to len+1. Only a position inside the plan becomes an
                // insert-before source page; len+1 or no position leaves insert null, appending.
                if (!int.TryParse(pv, out var position) || position < 1 || position > state.Plan.Pages.Length + 1) throw new ArgumentException("插入位置無效。");
                if (position <= state.Plan.Pages.Length) insert = state.Plan.Pages[position - 1].SourcePage;
            }
            // The snapshot list is a comma-separated string capped at 6,500,000 characters before
            // it is split.
            var snapshotText = values["--snapshots"]; if (snapshotText.Length > 6_500_000) throw new ArgumentException("複製頁面清單過大。");
            var updated = await PDFPageTransfer.Paste(path, snapshotText.Split(','), insert,
                expected, new PageTransferStore(store.Root), token);
            Emit(updated, includeText); return;
        }
        // From here only show, save, undo, redo, export and create-work remain, and they accept no
        // copy/paste options.
        if (values.Keys.Any(k => k is not ("--action" or "--input" or "--revision")))
            throw new ArgumentException("此操作不接受複製貼上參數。");
        // Save is not counted as mutating, so it must not carry --revision; its expected revision
        // comes from the draft file instead.
        var mutating = action is "undo" or "redo" or "export" or "create-work"; var planInput = action == "save";
        // Uses inequality so that --input is required for save and forbidden otherwise, and
        // --revision is required for mutating actions and forbidden otherwise.
        if (action is not ("show" or "save" or "undo" or "redo" or "export" or "create-work") || !Path.GetExtension(path).Equals(
            ".pdf", StringComparison.OrdinalIgnoreCase) || planInput != values.ContainsKey("--input")
            || mutating != values.ContainsKey("--revision")) throw new ArgumentException(
            "請使用 arrange FILE.pdf --action show，或 save --input plan.json，或 undo|redo|export|create-work --revision N。");
        var requestedRevision = 0;
        if (mutating && (!int.TryParse(values["--revision"], out requestedRevision) || requestedRevision < 0))
            throw new ArgumentException("修訂編號無效。");
        // Show and save start with no revision check; mutating actions check against the requested
        // revision.
        PdfPageArrangement? plan = null; int? ifRevision = mutating ? requestedRevision : null;
        if (action == "save") {
            using var file = new FileStream(
                values["--input"], FileMode.Open, FileAccess.Read, FileShare.Read);
            // Plans over 32 MiB are refused, which keeps the int cast of the length below in
            // range.
            if (file.Length > 32 * 1024 * 1024)
                throw new InvalidDataException("頁面整理方案過大。");
            var bytes = new byte[(int)file.Length];
            await file.ReadExactlyAsync(bytes, token);
            // Reading one more byte after the exact-length read detects a file that grew after its
            // length was taken.
            if (file.ReadByte() != -1) throw new IOException("方案已變更。");
            // The decoder is created with throwOnInvalidBytes set, so malformed UTF-8 throws
            // instead of being replaced silently.
            var draft = Json.Decode<Draft>(new System.Text.UTF8Encoding(false, true).GetString(bytes));
            plan = draft.Plan; ifRevision = draft.Revision;
        }
        // The session performs the action itself, with progress written to standard error; Emit
        // then decides how much of the result to print.
        var result = await PageArrangementSession.Run(path, action, plan, ifRevision, token,
            p => Console.Error.WriteLine($"{p.Stage} ({p.Completed}/{p.Total})"));
        Emit(result, includeText);
    }
}
