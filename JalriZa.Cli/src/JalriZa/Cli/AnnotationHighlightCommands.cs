/*
 * Handles the PDF annotation-highlight command: it parses flags, asks the worker process for the
 * PDF's annotation index and loads the saved highlight state for that index. It can then report
 * status, mark or unmark one annotation, or export a report. Every change requires the caller to
 * pass the current revision number.
 */
using System.Text.Json;

namespace JalriZa.Cli;

internal static class AnnotationHighlightCommands
{
    public static async Task Run(string[] args, JalriZa.Core.WorkerClient worker,
        JalriZa.Core.LocalStore store, CancellationToken token)
    {
        if (args.Length < 2) throw new ArgumentException("請指定 PDF 文件。");
        var options = new Dictionary<string, string>(StringComparer.Ordinal);
        var include = false;
        // Option values are read by advancing i. A value starting with "--" or a repeated option
        // is rejected, so "--id --revision" fails instead of taking "--revision" as the id.
        for (var i = 2; i < args.Length; i++)
        {
            var name = args[i];
            if (name == "--include-private")
            {
                if (include) throw new ArgumentException("重複參數。");
                include = true;
            }
            else if ((name is "--action" or "--id" or "--revision") && ++i < args.Length
                && !args[i].StartsWith("--") && options.TryAdd(name, args[i])) { }
            else throw new ArgumentException("批註重點參數無效。");
        }
        var action = options.GetValueOrDefault("--action", "status");
        // --id is allowed only with mark or unmark, and --revision is not allowed with status.
        if (action is not ("status" or "mark" or "unmark" or "export")
            || (action is not ("mark" or "unmark") && options
                .ContainsKey("--id")) || (action == "status"
                && options.ContainsKey("--revision")))
            throw new ArgumentException("批註重點參數無效。");
        if (action == "export" && !include)
            throw new ArgumentException("重點報告含原文；本機人工使用請明確加上 --include-private。");
        var index = await worker.Request<JalriZa.Core.PdfAnnotationIndex>(new(
            "pdf-annotations", args[1]), token);
        var highlights = new JalriZa.Core.PdfAnnotationHighlightStore(store);
        var state = highlights.Load(index);
        if (action != "status")
        {
            // The revision must equal the stored one: if status reported revision 3, mark with
            // --revision 2 is rejected, so a change made by someone else is never silently
            // overwritten.
            if (!int.TryParse(options.GetValueOrDefault("--revision"),
                    out var revision) || revision != state.Revision)
                throw new ArgumentException("請用目前批註重點的 --revision 版本；可先執行 status。");
            if (action == "export")
            {
                var report = await JalriZa.Core.PdfAnnotationHighlightReport.Save(
                    args[1], index, state, token);
                Console.WriteLine(JalriZa.Core.Json.Encode(
                    new { output = report, highlights = state.IDs.Length, original_text = false }));
                return;
            }
            if (!options.TryGetValue("--id", out var id))
                throw new ArgumentException("請指定 --id。");
            state = highlights.Set(id, action == "mark", index, revision);
        }
        // Only --include-private prints the full state; otherwise just the revision and the
        // highlight count are printed.
        Console.WriteLine(include
            ? JalriZa.Core.Json.Encode(state)
            : JalriZa.Core.Json.Encode(new { revision = state.Revision,
                highlights = state.IDs.Length }));
    }
}
