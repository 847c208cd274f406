/*
 * Runs keyword-search and keyword-apply against a document whose job is already stored under its
 * content fingerprint. Search prints the matches as JSON rows together with a signature and a
 * truncation flag. Apply takes that signature and the chosen hit ids, then reports how many were
 * applied and whether undo entries exist. Match text appears only when --include-text is passed to
 * a search.
 */
using JalriZa.Core;

internal static class KeywordCommands
{
    public static async Task Run(string[] args, LocalStore store, CancellationToken token)
    {
        var applying = args[0] == "keyword-apply";
        var includeText = false;
        if (args.Length < 2) throw new ArgumentException("請指定文件。");
        var options = new Dictionary<string, string>();
        // Options start at index 2, after the command and the file. --include-text is allowed only
        // for search and only once. A value option consumes the next argument, and a repeat or a
        // missing value throws.
        for (var index = 2; index < args.Length; index++)
            if (args[index] == "--include-text" && !applying && !includeText) includeText = true;
            else if (args[index] is "--query" or "--kind" or "--signature" or "--ids"
                     && index + 1 < args.Length && options.TryAdd(args[index], args[++index])) continue;
            else throw new ArgumentException("無效或重複參數。");
        // Search must not receive --signature or --ids, while apply requires both, and both
        // commands need --query and --kind.
        if (!options.ContainsKey("--query") || !options.ContainsKey("--kind")
            || !applying && (options.ContainsKey("--signature") || options.ContainsKey("--ids"))
            || applying && (!options.ContainsKey("--signature") || !options.ContainsKey("--ids")))
            throw new ArgumentException("keyword-search FILE --query TEXT --kind name [--include-text]；keyword-apply 另需 --signature HASH --ids 0:0,1:2。");
        var source = Path.GetFullPath(args[1]);
        var fingerprint = await LocalStore.Fingerprint(source, token);
        // The job is found by hashing the file's content rather than by its path, and Source is
        // then set to the current absolute path.
        var job = store.Load(fingerprint) ?? throw new InvalidDataException("請先完成辨識。");
        job.Source = source;
        if (applying)
        {
            var applied = await KeywordRedactionWorkflow.Apply(
                store, job, options["--query"], options["--kind"], options["--signature"],
                options["--ids"].Split(',', StringSplitOptions.RemoveEmptyEntries).ToHashSet(),
                token);
            Console.WriteLine(Json.Encode(new { applied.Count, Undo = applied.Job.Undo.Count > 0 }));
            return;
        }
        var result = await KeywordRedactionWorkflow.Search(store, job, options["--query"], options["--kind"], token);
        var hits = result.Hits.Select(hit =>
        {
            var row = new Dictionary<string, object?>
            {
                ["id"] = hit.Id, ["position"] = hit.Page + 1,
                ["offsetUTF16"] = hit.Offset, ["lengthUTF16"] = hit.Length,
                ["selectable"] = hit.Selectable, ["estimated"] = hit.Estimated,
                ["previouslyKept"] = hit.PreviouslyKept
            };
            // Context, and a problem when one exists, are added only when --include-text was
            // given.
            if (includeText) { row["context"] = hit.Context; if (hit.Problem != null) row["problem"] = hit.Problem; }
            return row;
        });
        Console.WriteLine(Json.Encode(new { result.Signature, result.Truncated, IsLocalOnly = true, hits }));
    }
}
