/*
 * Runs document-compare. It has the worker prepare both documents inside a temporary comparison
 * folder, then runs a visual or text comparison on the two prepared sources. Only when asked does
 * it add the full result, a saved session and source fingerprints to the printed JSON. Every
 * worker call goes through that temporary workspace, which is disposed and awaited before anything
 * is printed.
 */
using JalriZa.Core;
using JalriZa.Engine;

internal static class DocumentComparisonCommands {
    public static async Task Run(string[] args, WorkerClient worker, LocalStore store, CancellationToken token) {
        string? source = null, against = null, mode = "visual";
        bool include = false, save = false;
        // Every flag, with or without a value, may appear once; a repeat fails before its value is
        // read.
        var seen = new HashSet<string>();
        for (var index = 1; index < args.Length; index++) {
            var arg = args[index];
            if (arg.StartsWith("--")) {
                if (!seen.Add(arg)) throw new ArgumentException("重複比較參數。");
                if (arg == "--include-private") include = true;
                else if (arg == "--save") save = true;
                else if ((arg == "--against" || arg == "--mode") && index + 1 < args.Length && !args[index + 1].StartsWith("--")) {
                    if (arg == "--against") against = args[++index];
                    else mode = args[++index];
                } else throw new ArgumentException("不支援或缺少比較參數。");
            } else {
                if (source != null) throw new ArgumentException("請僅指定一份原版與 --against 新版。");
                source = arg;
            }
        }
        if (source == null || against == null || mode is not ("visual" or "text"))
            throw new ArgumentException("請使用 document-compare BEFORE --against AFTER [--mode visual|text] [--save] [--include-private]。");
        source = Path.GetFullPath(source);
        against = Path.GetFullPath(against);
        // These path checks are skipped when the store has no workspace.
        store.Workspace?.RequirePath(source, false);
        store.Workspace?.RequirePath(against, false);
        using var workspace = new ComparisonWorkspace(Path.Combine(store.Root, "ComparisonTemp"));
        var committed = false;
        Dictionary<string, object?> output;
        try {
            // Routes each worker call through workspace.Run with a 30-minute limit.
            Task<T> execute<T>(WorkerRequest request, Action<WorkerProgress>? progress = null) =>
                workspace.Run(() => worker.Request<T>(request, token, progress, TimeSpan.FromMinutes(30)));
            Console.Error.WriteLine("正在準備完整文件頁面…");
            // Before is prepared first, then after, into the same workspace root. Both prepared
            // sources are reused as comparison inputs and again when saving a session.
            var before = await execute<ComparisonSource>(new WorkerRequest("comparison-prepare", source, Output: workspace.Root));
            var after = await execute<ComparisonSource>(new WorkerRequest("comparison-prepare", against, Output: workspace.Root));
            output = new Dictionary<string, object?> {
                ["mode"] = mode, ["beforeFormat"] = before.Format, ["afterFormat"] = after.Format,
                ["visibleLayoutOnly"] = true, ["redacted"] = false
            };
            var request = new WorkerRequest(mode == "visual" ? "comparison-visual" : "comparison-text", source, Sources: [against],
                MaxEdge: 1600, ComparisonInputs: [before, after]);
            ComparisonSession result;
            if (mode == "visual") {
                var visual = await execute<VisualComparisonResult>(request, p => Console.Error.WriteLine($"{p.Stage}：{p.Completed}/{p.Total}"));
                output["summary"] = visual.Summary();
                if (include) output["comparison"] = visual;
                var navigation = new VisualComparisonNavigation(visual);
                result = ComparisonSession.Create(before, after, navigation);
            } else {
                var document = await execute<DocumentComparisonResult>(request);
                output["summary"] = document.Summary();
                if (include) output["comparison"] = document;
                var navigation = new ComparisonNavigation(document);
                result = ComparisonSession.Create(before, after, navigation);
            }
            if (save) {
                var session = await execute<ComparisonSession>(new WorkerRequest("comparison-session-create", "", ComparisonInputs: [before, after], ComparisonSession: result));
                // Set only after the worker has created the saved session; the cancellation check
                // after cleanup depends on it.
                committed = true;
                output["session"] = ComparisonSessionCommands.Summary(session, true);
            }
            if (include) {
                output["sources"] = new {
                    before = new { originalSHA256 = before.OriginalFingerprint, pdfSHA256 = before.PdfFingerprint },
                    after = new { originalSHA256 = after.OriginalFingerprint, pdfSHA256 = after.PdfFingerprint }
                };
            }
        } finally {
            // Cleanup sits in finally, so the workspace is disposed and its completion awaited
            // even when a worker call throws or is cancelled.
            workspace.Dispose();
            await workspace.Completion;
        }
        // Once a session has been saved, a cancellation requested meanwhile no longer stops the
        // command, and the output is still printed.
        if (!committed) token.ThrowIfCancellationRequested();
        Console.WriteLine(Json.Encode(output));
    }
}
