/*
 * Parses the document-assist command line, sends one worker request built from it, and prints the
 * returned assistance result as JSON on standard output. Worker stage updates go to standard
 * error. The command refuses to run unless --include-private is given.
 */
using JalriZa.Core;
using JalriZa.Engine;
internal static class DocumentAssistanceCommands {
    public static async Task Run(string[] args, WorkerClient worker, LocalStore store, CancellationToken token) {
        string? file = null, question = null, mode = null;
        bool includePrivate = false;
        // Parsing skips args[0]. Each flag is taken once, so a repeated flag, a value flag with
        // nothing after it, or a second bare path falls through to the usage error.
        for (int i = 1; i < args.Length; i++) {
            var arg = args[i];
            if (arg == "--include-private" && !includePrivate) includePrivate = true;
            else if (arg == "--mode" && mode == null && i + 1 < args.Length) mode = args[++i];
            else if (arg == "--question" && question == null && i + 1 < args.Length) question = args[++i];
            else if (!arg.StartsWith("--", StringComparison.Ordinal) && file == null) file = arg;
            else throw new ArgumentException("請使用 document-assist FILE --include-private [--mode summary|review-terms] [--question 問題或檢查重點]。");
        }
        if (mode is not (null or "summary" or "review-terms"))
            throw new ArgumentException("--mode 請使用 summary 或 review-terms。");
        if (!includePrivate) throw new ArgumentException("此功能回傳可能含個資的摘要與原文引用，僅供本機人工閱讀。請明確使用 --include-private；AI Agent 請使用已確認副本。");
        // A missing question counts as length 0, and exactly 1000 characters still passes.
        if (file == null || (question?.Length ?? 0) > 1000) throw new ArgumentException("請指定文件，問題最多 1000 字元。");
        // Only review-terms sets ReviewTerms true; summary and no mode both send false.
        var request = new WorkerRequest("document-assist", Path.GetFullPath(file), 0, store.LoadSettings(), Query: question ?? "", ReviewTerms: mode == "review-terms",
            MaxEdge: 1600);
        var result = await worker.Request<AssistanceResult>(request, token, update => Console.Error.WriteLine(update.Stage), TimeSpan.FromHours(6), TimeSpan.FromMinutes(5));
        Console.WriteLine(Json.Encode(result));
    }
}
