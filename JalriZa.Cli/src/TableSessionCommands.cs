/*
 * Implements the CLI commands for saved table sessions. Run reads one action word plus options,
 * checks them against a per-action whitelist, and sends one or two requests to the worker. It then
 * prints the JSON result on stdout. Summary turns a session into a public view with one-based
 * numbers and no source content. Print adds the raw session and batch sources only when
 * --include-private was given. Updates first resume the session, check that the caller's revision
 * is still current, apply the edits, validate, and save with that same revision.
 */
using System.Text.Json;
using JalriZa.Core;
internal static class TableSessionCommands {
    /// <summary>
    /// Stored indices are zero-based and shown one-based. For example, Order [2,0] prints as [3,1].
    /// A null SelectedTable or SelectedCell stays null after +1. The verified flag only picks the
    /// label; this method checks nothing.
    /// </summary>
    public static object Summary(TableSession value, bool verified) =>
        new { id = value.Id, revision = value.Revision, createdAt = value.CreatedAt, updatedAt = value.UpdatedAt, sourceCount = value.Sources.Length,
            tableCount = value.CellCounts.Length, order = value.Order.Select(i => i + 1).ToArray(),
            selection = value.Included.Select(i => i + 1).ToArray(), selectedTable = value.SelectedTable + 1, selectedCell = value.SelectedCell + 1,
            zoom = value.Zoom, outputMode = value.EffectiveOutputMode, extractionVersions = value.ExtractionHistory?.Length ?? 0,
            changedTables = (value.ChangedTables ?? []).Select(i => i + 1).ToArray(), unmatchedIncluded = value.UnmatchedIncluded ?? 0, verification = verified ? "verified" : "notChecked", privateIncluded = false, privateSources = false };
    /// <summary>
    /// args[0] is skipped, so parsing starts at index 1. The only output on stdout is JSON;
    /// progress goes to stderr.
    /// </summary>
    public static async Task Run(string[] args,WorkerClient worker,CancellationToken token) {
        string? action = null; var options = new Dictionary<string, string>(); bool yes = false; bool include = false;
        // A bare word is the action, and a second bare word is an error. --yes and
        // --include-private are flags with no value; every other --option must be followed by a
        // value that does not start with "--".
        for (var index = 1; index < args.Length; index++) { var value = args[index];
            if (!value.StartsWith("--")) { if (action is not null) { throw new ArgumentException("請僅指定一個表格工作操作。"); } action = value; continue; }
            if (value == "--yes") { if (yes) { throw new ArgumentException("重複參數。"); } yes = true; continue; }
            if (value == "--include-private") { if (include) { throw new ArgumentException("重複參數。"); } include = true; continue; }
            // TryAdd reserves the key so a repeated option fails here. The real value is stored
            // afterwards, and ++index skips past it so it is not read as a token.
            if (!options.TryAdd(value, "") || index + 1 == args.Length || args[index + 1].StartsWith("--")) { throw new ArgumentException("重複或缺少表格參數。"); } options[value] = args[++index]; }
        action ??= "list";
        // Each action's allowed option names, with list taking none. The two flags are not in
        // options, so they pass this check for any action.
        string[] allowed = action switch {
            "list" => Array.Empty<string>(), "show" or "resume" or "versions" => ["--id"], "reextract" => ["--id","--revision"], "restore-version" => ["--id","--revision","--extraction"], "update" => ["--id","--revision","--order","--selection","--table","--cell","--zoom","--mode"],
            "export" => ["--id","--revision","--mode","--output"], _ => throw new ArgumentException("表格工作操作為 list、show、resume、update、export、versions、reextract 或 restore-version。") };
        if (options.Keys.Any(k => !allowed.Contains(k))) { throw new ArgumentException("不支援的表格參數。"); }
        // Compares two booleans. --yes is required exactly when the action replaces the extraction
        // result (reextract, restore-version) and rejected for all other actions.
        if ((action is "reextract" or "restore-version") != yes) { throw new ArgumentException("切換表格結果須加上 --yes；其他操作不接受此選項。舊結果與選取將保留。"); }
        if (action == "export") {
            if (options.GetValueOrDefault("--mode") is not ("original" or "reversible" or "permanent")) { throw new ArgumentException("請指定 --mode original|reversible|permanent。"); }
            // An original export writes non-anonymised content, so it needs the explicit opt-in
            // flag as well as the mode.
            if (options["--mode"] == "original" && !include) { throw new ArgumentException("原文另存須明確指定 --mode original --include-private，這不是匿名文件。"); }
        }
        if (action == "list") {
            // Worker requests are positional. Across this file, the slots that change are the
            // command name, output path, session id, revision, extraction id, preview proof and
            // session to save.
            TableSessionHistory value = await worker.Request<TableSessionHistory>(new("table-session-list", "", 0, null, null, null, 1600,
                null, null, null, null, null, null, null, null, null, false,
                null, null, null, null, null, null, null, null, null, false,
                null, null, null, null, null, null, null, null, null,
                null, null, null, null, null, null, null, null, null, null, false,
                null, null, null, null, null, null, null, null, null, true,
                null, null, null, null, null, null, null, null, null, null, null, null, false), token, null, TimeSpan.FromMinutes(10));
            Console.WriteLine(Json.Encode(new { entries = value.Entries.Select(e => {
                // Each summary is round-tripped through JSON into a dictionary so that the
                // privateSession key can be added to the same object when requested.
                var entry = JsonSerializer.Deserialize<Dictionary<string, object>>(Json.Encode<object>(Summary(e, false)))!;
                if (include) { entry["privateSession"] = e; }
                return entry; }).ToArray(), unreadable = value.Unreadable,hasMore=value.HasMore,privateIncluded=false,privateSources=false}));
            return;
        }
        // Every action past list needs a session id.
        string id = options.GetValueOrDefault("--id") ?? throw new ArgumentException("缺少 --id");
        if (action == "versions") {
            TableSession value = await worker.Request<TableSession>(new("table-session-read", "", 0, null, null, null, 1600,
                null, null, null, null, null, null, null, null, null, false,
                null, null, null, null, null, null, null, null, null, false,
                null, null, null, null, null, null, null, null, null,
                null, null, null, null, null, null, null, null, null, null, false,
                null, null, null, null, null, null, null, null, null, true,
                null, null, null, id, null, null, null, null, null, null, null, null, false), token, null, TimeSpan.FromMinutes(10));
            // The history is listed newest first, assuming it is stored oldest first. An absent
            // history gives an empty list.
            Console.WriteLine(Json.Encode(new { versions = (value.ExtractionHistory ?? []).Reverse().Select(e => new { e.Id,e.RecordedAt,producedTables=e.CellCounts.Length,selected=e.Included.Length }).ToArray(),currentRevision=value.Revision,unreadable = false, hasMore = false}));
            return;
        }
        // Up(..., true) lets revision 0 through while rejecting negatives and non-digits.
        if (action is "reextract" or "restore-version") { int revision = Up(options.GetValueOrDefault("--revision") ?? throw new ArgumentException("缺少 --revision"), true);
            string? extraction = action == "restore-version" ? options.GetValueOrDefault("--extraction") ?? throw new ArgumentException("缺少 --extraction") : null;
            // The worker command name is built from the action, giving table-session-reextract or
            // table-session-restore-version. The progress callback writes to stderr so stdout
            // stays one JSON document.
            ResumedTableSession value = await worker.Request<ResumedTableSession>(new("table-session-" + action, "", 0, null, null, null, 1600,
                null, null, null, null, null, null, null, null, null, false,
                null, null, null, null, null, null, null, null, null, false,
                null, null, null, null, null, null, null, null, null,
                null, null, null, null, null, null, null, null, null, null, false,
                null, null, null, null, null, null, null, null, null, true,
                null, null, null, id, revision, null, null, extraction, null, null, null, null, false), token,
                p => Console.Error.WriteLine($"重新讀取表格 {p.Completed}/{p.Total}"), TimeSpan.FromMinutes(10)); Print(value.Session, true, value.Batch); return; }
        if (action == "show") {
            TableSession value = await worker.Request<TableSession>(new("table-session-read", "", 0, null, null, null, 1600,
                null, null, null, null, null, null, null, null, null, false,
                null, null, null, null, null, null, null, null, null, false,
                null, null, null, null, null, null, null, null, null,
                null, null, null, null, null, null, null, null, null, null, false,
                null, null, null, null, null, null, null, null, null, true,
                null, null, null, id, null, null, null, null, null, null, null, null, false), token, null, TimeSpan.FromMinutes(10));
            Print(value, false); return; }
        // Export needs an explicit revision and an output path. The path is made absolute before
        // it goes to the worker.
        if (action == "export") { int revision = Up(options.GetValueOrDefault("--revision") ?? throw new ArgumentException("缺少 --revision"), true);
            string mode = options["--mode"];
            string output = Path.GetFullPath(options.GetValueOrDefault("--output") ?? throw new ArgumentException("缺少 --output"));
            switch (mode) { case "original":
                TableExtractionCompletion original = await worker.Request<TableExtractionCompletion>(new("table-session-export", "", 0, null, output, null, 1600,
                    null, null, null, null, null, null, null, null, null, false,
                    null, null, null, null, null, null, null, null, null, false,
                    null, null, null, null, null, null, null, null, null,
                    null, null, null, null, null, null, null, null, null, null, false,
                    null, null, null, null, null, null, null, null, null, true,
                    null, null, null, id, revision, null, null, null, null, null, null, null, false), token, null, TimeSpan.FromMinutes(10)); Console.WriteLine(Json.Encode(original)); break;
            // Reviewed modes take two steps. The preview request runs first and returns a Proof,
            // which the export request in the next step must carry. Without the preview there
            // would be no proof to send.
            default: ReviewedTablePreview preview = await worker.Request<ReviewedTablePreview>(new("table-session-preview-" + mode, "", 0, null, null, null, 1600,
                    null, null, null, null, null, null, null, null, null, false,
                    null, null, null, null, null, null, null, null, null, false,
                    null, null, null, null, null, null, null, null, null,
                    null, null, null, null, null, null, null, null, null, null, false,
                    null, null, null, null, null, null, null, null, null, true,
                    null, null, null, id, revision, null, null, null, null, null, null, null, false), token, null, TimeSpan.FromMinutes(10));
                ReviewedTableExportCompletion value = await worker.Request<ReviewedTableExportCompletion>(new("table-session-export-" + mode, "", 0, null, output, null, 1600,
                    null, null, null, null, null, null, null, null, null, false,
                    null, null, null, null, null, null, null, null, null, false,
                    null, null, null, null, null, null, null, null, preview.Proof,
                    null, null, null, null, null, null, null, null, null, null, false,
                    null, null, null, null, null, null, null, null, null, true,
                    null, null, null, id, revision, null, null, null, null, null, null, null, false), token, null, TimeSpan.FromMinutes(10)); Console.WriteLine(Json.Encode(value)); break; }
            return; }
        // Both resume and update start from the worker's resumed session. Update then uses it as
        // the base for its edits.
        ResumedTableSession resumed = await worker.Request<ResumedTableSession>(new("table-session-resume", "", 0, null, null, null, 1600,
            null, null, null, null, null, null, null, null, null, false,
            null, null, null, null, null, null, null, null, null, false,
            null, null, null, null, null, null, null, null, null,
            null, null, null, null, null, null, null, null, null, null, false,
            null, null, null, null, null, null, null, null, null, true,
            null, null, null, id, null, null, null, null, null, null, null, null, false), token, null, TimeSpan.FromMinutes(10));
        TableSession session = resumed.Session;
        if (action == "resume") { Print(session, true, resumed.Batch); return; }
        int expected = Up(options.GetValueOrDefault("--revision") ?? throw new ArgumentException("缺少 --revision"), true);
        // The revision check stops an update from overwriting changes made since the caller last
        // read the session. The same expected value goes to the save request.
        if (expected != session.Revision) { throw new InvalidOperationException("表格工作已更新，請先 show 並使用目前 revision。"); }
        // An update with no field to change is rejected rather than saved unchanged.
        if (!new[] { "--order","--selection","--table","--cell","--zoom","--mode" }.Any(options.ContainsKey)) { throw new ArgumentException("請指定選取、排序或閱讀位置。"); }
        if (options.TryGetValue("--order", out string? raw)) { session = session with { Order = UniqueList(raw) }; }
        // Selection is stored sorted while order keeps the user's sequence. For example, "3,1,2"
        // becomes Included [0,1,2] but Order [2,0,1].
        if (options.TryGetValue("--selection", out raw)) { session = session with { Included = UniqueList(raw).Order().ToArray() }; }
        // "none" clears the table. Switching to a different table clears the cell. Picking the
        // same table keeps it.
        if (options.TryGetValue("--table", out raw)) { int? selectedTable = raw == "none" ? null : Up(raw) - 1; session = session with { SelectedTable = selectedTable, SelectedCell = selectedTable == session.SelectedTable ? session.SelectedCell : null }; }
        // --cell is applied after --table, so an explicit cell overrides the clearing done above.
        if (options.TryGetValue("--cell", out raw)) { session = session with { SelectedCell = raw == "none" ? null : Up(raw) - 1 }; }
        // Only parsing and finiteness are checked here, using the invariant culture so "1.5"
        // parses everywhere. No range check on zoom appears in this method.
        if (options.TryGetValue("--zoom", out raw)) { if (!double.TryParse(raw, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture,out double zoom)||!double.IsFinite(zoom)) { throw new ArgumentException("縮放必須為0.6至2。"); } session = session with { Zoom = zoom }; }
        // Changing the output mode also sets Version to the session's StorageVersion.
        if (options.TryGetValue("--mode", out raw)) { session = session with { Version = session.StorageVersion, OutputMode = raw }; }
        // Validate runs locally on the edited copy before anything is sent to the worker.
        session.Validate(token);
        TableSession saved = await worker.Request<TableSession>(new("table-session-save", "", 0, null, null, null, 1600,
            null, null, null, null, null, null, null, null, null, false,
            null, null, null, null, null, null, null, null, null, false,
            null, null, null, null, null, null, null, null, null,
            null, null, null, null, null, null, null, null, null, null, false,
            null, null, null, null, null, null, null, null, null, true,
            null, null, session, null, expected, null, null, null, null, null, null, null, false), token, null, TimeSpan.FromMinutes(10)); Print(saved, true);
        // A local function, so it shares the include flag from the option parsing above. The batch
        // is passed only after resume and re-extraction.
        void Print(TableSession value, bool verified, TableExtractionBatch? batch = null) {
            var result = new Dictionary<string, object> { ["session"] = Summary(value, verified) };
            // The full session and the batch sources are added only when --include-private was
            // given; the summary alone never contains them.
            if (include) { result["privateSession"] = value; if (batch is not null) { result["privateSources"] = batch.Sources; } }
            Console.WriteLine(Json.Encode(result));
        }
    }
    /// <summary>
    /// Accepts only ASCII digits, so signs, spaces and empty strings fail. Values too large for int
    /// fail TryParse. Results start at 1, or at 0 when zero is true. int.MaxValue is also refused.
    /// For example, "007" gives 7 and "0" fails unless zero is true.
    /// </summary>
    internal static int Up(string raw,bool zero=false) { if (raw.Length == 0 || !raw.All(char.IsAsciiDigit) || !int.TryParse(raw, out int value) || value < (zero?0:1) || value == int.MaxValue){ throw new ArgumentException("表格／儲存格編號由1起算；revision為非負整數。"); } return value; }
    /// <summary>
    /// "none" gives an empty list. Each comma part goes through Up and is made zero-based, so "2,5"
    /// becomes [1,4]. An empty part such as the middle of "1,,2" fails, and so does a repeated
    /// number. More than 1000 parts is rejected.
    /// </summary>
    internal static int[] UniqueList(string raw) { if (raw == "none") { return []; } string[] parts = raw.Split(','); if (parts.Length > 1000) { throw new ArgumentException("表格清單過長。"); } int[] value = [.. parts.Select(p => Up(p) - 1)]; if (value.Distinct().Count() != value.Length) { throw new ArgumentException("表格編號不可重複。"); } return value; }
}
