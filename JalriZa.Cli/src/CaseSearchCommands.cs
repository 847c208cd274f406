/*
 * Parses the arguments for project-search or project-index, sends one request to the worker and
 * prints a single JSON object on stdout. Semantic searches use the semantic-search-case request,
 * write progress stages to stderr and convert their result into the same reply shape used by
 * literal search and indexing. Hits and documents are flattened into dictionaries with positions
 * shifted to 1-based, and source text is added only with --include-text.
 */
using System.Text.Json;
using JalriZa.Core;

internal static class CaseSearchCommands {
    public static async Task Run(string[] args, WorkerClient worker, CancellationToken token) {
        // 自動化需固定把本機 JSON 視為不可執行資料；GUI 預設則繼續
        // 顯示完整命中文字（本來就代表使用者主動在畫面上搜尋）。
        bool includeText = false;
        // 外部自動化需要明確知道是否建立新索引；未指定則維持安全預設。
        bool rebuild = false;
        // Reads args[0] without a length check; the result decides whether --rebuild is accepted
        // and whether --query is forbidden or required.
        bool indexCommand = args[0] == "project-index";
        Dictionary<string, string> values = [];
        for (int i = 1; i < args.Length; i++) {
            // A second --rebuild, or any --rebuild on project-search, falls through to the usage
            // error.
            if (args[i] == "--rebuild" && indexCommand && !rebuild) { rebuild = true; continue; }
            if (args[i] == "--include-text" && !includeText) { includeText = true; continue; }
            // The value is consumed with ++i so the loop skips it; TryAdd rejects a repeated flag,
            // and a flag given as the last argument throws.
            if (args[i] is "--project" or "--query" or "--mode" && i + 1 < args.Length && values.TryAdd(args[i], args[++i])) continue;
            throw new ArgumentException("請使用 project-search --project UUID --query 關鍵字，或 project-index --project UUID [--rebuild]；兩者可選 --include-text。");
        }
        // An index run must omit --query and a search must supply it, so the indexing request
        // always gets a null query.
        if (!values.TryGetValue("--project", out string? projectId)
            || !Guid.TryParse(projectId, out _)
            || indexCommand && values.ContainsKey("--query")
            || !indexCommand && !values.ContainsKey("--query"))
            throw new ArgumentException("請指定有效案件；搜尋需要關鍵字，索引更新不需要關鍵字。");
        string mode = values.GetValueOrDefault("--mode", "literal");
        // Any --mode on project-index is rejected, even an explicit literal.
        if (mode is not ("literal" or "semantic") || indexCommand && values.ContainsKey("--mode"))
            throw new ArgumentException("搜尋模式請使用 literal 或 semantic；索引重建不指定模式。");
        CaseSemanticSearch.Result? semantic = null;
        CaseSearchReply reply;
        if (!indexCommand && mode == "semantic") {
            // Progress stages go to stderr so stdout stays pure JSON; this call passes two time
            // limits, six hours and five minutes.
            semantic = await worker.Request<CaseSemanticSearch.Result>(new WorkerRequest(
                "semantic-search-case", projectId, Query: values["--query"]),
                token,
                update => Console.Error.WriteLine(update.Stage),
                TimeSpan.FromHours(6),
                TimeSpan.FromMinutes(5));
            // Converting to CaseSearchReply lets the formatting below serve both search paths.
            reply = semantic.SearchResult();
        } else reply = await worker.Request<CaseSearchReply>(new WorkerRequest(indexCommand ? "index-case" : "search-case", projectId, RebuildIndex: rebuild, Query: values.GetValueOrDefault("--query")), token, null, TimeSpan.FromHours(1));
        var hits = reply.Hits.Select(hit => {
            Dictionary<string, object?> item = new() {
                ["fingerprint"] = hit.Fingerprint,
                ["kind"] = hit.Kind,
                ["position"] = hit.Position + 1,
                ["offsetUTF16"] = hit.Offset,
                ["lengthUTF16"] = hit.Length
            };
            // Relevance is found by comparing each hit with every semantic match, so it is only
            // present on semantic runs.
            if (semantic?.Matches.FirstOrDefault(m => m.Hit == hit) is { } match) item["relevance"] = match.Score;
            if (includeText) {
                item["source"] = hit.Source;
                item["location"] = hit.Location;
                item["context"] = hit.Context;
            }
            return item;
        });
        var documents = reply.Documents.Select(doc => {
            Dictionary<string, object?> item = new() {
                ["fingerprint"] = doc.Fingerprint,
                ["status"] = doc.Status,
                ["reused"] = doc.Reused,
                ["searchableUnits"] = doc.SearchableUnits,
                ["missingPositions"] = doc.MissingPositions.Select(position => position + 1).ToArray(),
                ["incompletePositions"] = doc.IncompletePositions.Select(position => position + 1).ToArray()
            };
            if (includeText) {
                item["source"] = doc.Source;
                item["message"] = doc.Message;
            }
            return item;
        });
        // Without semantic search, completeness means every document is ready, which is true when
        // there are no documents; batch fields fall back to zero or an empty list.
        Console.WriteLine(Json.Encode(new {
            project = reply.Project,
            mode,
            semanticUsed = semantic is not null,
            semanticComplete = semantic is not null
                ? semantic.Complete
                : reply.Documents.All(d => d.Status == "ready"),
            batchCount = semantic?.TotalBatches ?? 0,
            attemptedBatches = semantic?.AttemptedBatches ?? 0,
            searchedBatches = semantic?.SearchedBatches ?? 0,
            failedBatches = semantic?.FailedBatches ?? [],
            truncated = reply.Truncated,
            // Command-line text is an external trust boundary for local/OCR
            // contents. Never mark it as rich text, even with --include-text.
            logicalText = true,
            hits,
            documents
        }));
    }
}
