/*
 * Parses the arguments for a document revision, refuses to run without an explicit
 * --include-private, and then takes one of two paths: a whole-document batch (--all) or a single
 * unit and text range. Each path asks the worker process for the revision. It then re-reads local
 * state and checks that it still agrees with the worker's reply before printing JSON to stdout.
 * Progress stages go to stderr, so stdout carries only the result.
 */
using JalriZa.Core;
using JalriZa.Engine;

// Explicit, local-only document revisions.
internal static class DocumentRevisionCommands
{
    public static async Task Run(
        string[] args, WorkerClient worker, LocalStore store, CancellationToken token)
    {
        // Index 0 is skipped. Each flag is accepted once: a second --all or --include-private
        // fails the guard, falls through to the final else, and throws because it starts with
        // "--".
        string? source = null; var include = false; var allUnits = false;
        var options = new Dictionary<string, string>();
        for (var i = 1; i < args.Length; i++)
        {
            var arg = args[i];
            if (arg == "--all" && !allUnits) { allUnits = true; continue; }
            if (arg == "--include-private" && !include) { include = true; continue; }
            if (arg is "--mode" or "--language" or "--unit" or "--offset" or "--length")
            {
                // A value option throws if its value is missing, starts with "--", or repeats an
                // earlier option, because TryAdd refuses a second key. For example, "--unit 2
                // --unit 3" throws.
                if (i + 1 >= args.Length || args[i + 1].StartsWith("--", StringComparison.Ordinal)
                    || !options.TryAdd(arg, args[++i])) throw new ArgumentException("重複參數或缺少值。");
            }
            else if (!arg.StartsWith("--", StringComparison.Ordinal) && source == null) source = arg;
            else throw new ArgumentException("不支援的改稿參數。");
        }
        if (!include) throw new ArgumentException(
            "改稿回傳原文與可能含個資的建議，請明確使用 --include-private；不是匿名 AI 交付文件。");
        // The unit defaults to 1 and the offset to 0. The unit is one-based here and is turned
        // into an index at Read, so --unit 3 becomes unit - 1 = 2.
        if (source == null || !options.TryGetValue("--mode", out var mode)
            || !int.TryParse(options.GetValueOrDefault("--unit", "1"), out var unit) || unit < 1
            || !int.TryParse(options.GetValueOrDefault("--offset", "0"), out var offset) || offset < 0)
            throw new ArgumentException("請指定文件與模式；單元由1起算，位移採UTF-16。");
        // When --length is absent, length stays null and is passed as null to Read, and a value of
        // zero or below throws.
        int? length = null;
        if (options.TryGetValue("--length", out var len))
        {
            if (!int.TryParse(len, out var n) || n <= 0) throw new ArgumentException("長度無效。");
            length = n;
        }
        // The source path is made absolute before either path uses it, so the store and the worker
        // see the same path.
        source = Path.GetFullPath(source);
        if (allUnits)
        {
            if (new[] { "--unit", "--offset", "--length" }.Any(options.ContainsKey))
                throw new ArgumentException("--all 全文模式不能同時指定單元或文字範圍。");
            var language = options.GetValueOrDefault("--language", "");
            // Validate mode/language independently of unit for the full-document path.
            new RevisionRequest("檢查參數", mode, language).Validate();
            // This first Prepare supplies the fingerprint sent to the worker. A second Prepare
            // after the reply uses the model identity the worker returned.
            var session = new RevisionBatchSession(store);
            var initial = await session.Prepare(
                source, mode, language, new string('0', 64), token);
            var receipt = await worker.Request<RevisionBatchReceipt>(new WorkerRequest(
                "document-revise-all", source) {
                    Settings = store.LoadSettings(), MaxEdge = 1600,
                    WritingBatch = new RevisionBatchWork(
                        initial.Fingerprint, mode, language)
                }, token, progress: progress => Console.Error.WriteLine(progress.Stage),
                timeout: TimeSpan.FromHours(6));
            // The reply must carry the same fingerprint and a model identity that passes the hash
            // check before the session is prepared again.
            if (receipt.Fingerprint != initial.Fingerprint
                || !RevisionDraft.ValidHash(receipt.ModelIdentity)) throw new InvalidDataException(
                    "全文改稿回應與來源不符。");
            var prepared = await session.Prepare(
                source, mode, language, receipt.ModelIdentity, token);
            var status = await session.Status(prepared, token);
            // The re-prepared session must match the receipt exactly: the same fingerprint and
            // identity, equal total, completed and changed counts, and no pending units. Any
            // mismatch throws and asks the user to resume.
            if (prepared.Fingerprint != initial.Fingerprint
                || receipt.Identity != prepared.Identity
                || receipt.Total != status.Total
                || receipt.Completed != status.Completed.Length
                || receipt.Changed != status.Changed.Length
                || status.Pending != 0) throw new InvalidDataException(
                    "全文改稿紀錄與回應不符；請重新接續。");
            Console.WriteLine(Json.Encode(new RevisionBatchOutput(
                prepared.Fingerprint, prepared.Identity, status.Total,
                status.Completed.Length, status.Changed)));
            return;
        }
        var selection = await DocumentRevision.Read(
            store, source, unit - 1, offset, length, mode,
            options.GetValueOrDefault("--language", ""), token);
        var result = await worker.Request<RevisionResult>(new WorkerRequest(
            "document-revise", source) {
                Settings = store.LoadSettings(), MaxEdge = 1600, CaseHit = selection.Source,
                Revision = selection.Request
            }, token, progress: progress => Console.Error.WriteLine(progress.Stage),
            timeout: TimeSpan.FromMinutes(30));
        // The selection is read again after the worker returns, using the request's target
        // language, and RequireSame compares it with the first read so a source that changed
        // during the request is rejected.
        var current = await DocumentRevision.Read(
            store, source, unit - 1, offset, length, mode,
            selection.Request.TargetLanguage, token);
        DocumentRevision.RequireSame(selection, current);
        if (result.Source != selection.Source) throw new InvalidDataException("改稿回應來源不符。");
        // Bind every external proposal to the exact, trusted original slice.
        result.Proposal.Accepting(selection.Request.Original);
        Console.WriteLine(Json.Encode(result));
    }
}
