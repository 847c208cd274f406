/*
 * Routes the archive subcommand on args[1] to one of four paths: retry, source checks or
 * relocation by flags, output checks or relocation by position, or a filtered listing. Each path
 * builds its helper objects on store.Root and prints a single JSON object to standard output. A
 * relocation always runs Inspect afterwards, so the printed report describes the location just
 * set. Any argument shape that no branch accepts throws ArgumentException with a usage message,
 * and args[0] is never read here.
 */
using JalriZa.Core;

/// <summary>Export archive CLI.</summary>
internal static class ArchiveCommands
{
    public static async Task Run(string[] args, LocalStore store, CancellationToken token)
    {
        ExportArchiver archive = new(store.Root);

        // Retry is accepted only with exactly two arguments; "retry" followed by anything else
        // matches no branch and falls through to the usage error.
        if (args.Length == 2 && args[1] == "retry")
        {
            System.Console.WriteLine(Json.Encode(await archive.Retry(token)));
            return;
        }

        if (args.Length >= 2 && (args[1] == "check-source" || args[1] == "relocate-source"))
        {
            Dictionary<string, string> sourceOptions = new();
            // Reads flag/value pairs from index 2, so "check-source --id X --source 2" yields
            // {--id: X, --source: 2}. A trailing flag with no value, an unknown flag, or a
            // repeated flag throws.
            for (int i = 2; i < args.Length; i += 2)
            {
                if (i + 1 >= args.Length || args[i] is not ("--id" or "--file" or "--source")
                    || !sourceOptions.TryAdd(args[i], args[i + 1]))
                    throw new ArgumentException("原檔位置參數無效或重複。");
            }
            // --id is always required, and --file must appear exactly when relocating:
            // check-source with --file, or relocate-source without it, is rejected.
            if (!sourceOptions.ContainsKey("--id")
                || (args[1] == "relocate-source") != sourceOptions.ContainsKey("--file"))
                throw new ArgumentException("請指定歸檔識別碼與正確原檔位置參數。");
            // The given id is lowercased before comparison, so only an entry whose Id is stored in
            // lowercase can match; SingleOrDefault also throws if several entries share that Id.
            ExportArchiveEntry entry =
                new ExportArchiveCatalog(store.Root).Entries.SingleOrDefault(e => e.Id == sourceOptions["--id"].ToLowerInvariant())
                ?? throw new ArgumentException("找不到歸檔紀錄。");
            int? index = null;
            if (sourceOptions.TryGetValue("--source", out string? sourceNumber))
            {
                // Source numbers are 1-based for the user and become a 0-based index, e.g.
                // --source 3 gives index 2; zero, negatives or non-numbers throw. Without --source
                // the index stays null for both calls.
                if (!int.TryParse(sourceNumber, out int number) || number <= 0)
                    throw new ArgumentException("來源編號須由 1 起算。");
                index = number - 1;
            }
            ExportArchiveSources sources = new(store.Root);
            if (args[1] == "relocate-source")
                await sources.Relocate(entry.Record, sourceOptions["--file"], token, index);
            (_, string report) = await sources.Inspect(entry.Record, token, index);
            System.Console.WriteLine(
                Json.Encode(new { id = entry.Id, report, changed = false, outputScoped = false, sourceScoped = true }));
        }
        else if (args.Length == 4 && args[1] == "check" && args[2] == "--id"
            || args.Length == 6 && args[1] == "relocate" && args[2] == "--id" && args[4] == "--file")
        {
            ExportArchiveEntry entry =
                new ExportArchiveCatalog(store.Root).Entries.SingleOrDefault(e => e.Id == args[3].ToLowerInvariant())
                ?? throw new ArgumentException("找不到歸檔紀錄。");
            ExportArchiveLocations locations = new(store.Root);
            if (args[1] == "relocate")
                await locations.Relocate(entry.Record, args[5], token);
            (_, string report) = await locations.Inspect(entry.Record, token);
            System.Console.WriteLine(
                Json.Encode(new { id = entry.Id, report, changed = false }));
        }
        else if (args.Length >= 2 && args[1] == "list")
        {
            Dictionary<string, string> options = new();
            bool includePrivate = false;
            for (int i = 2; i < args.Length; i++)
            {
                // --include-private takes no value and may appear once. The value flags consume
                // the next argument through args[++i], so the loop skips it.
                if (args[i] == "--include-private" && !includePrivate)
                    includePrivate = true;
                else if ((args[i] == "--query" || args[i] == "--project" || args[i] == "--status")
                    && i + 1 < args.Length && options.TryAdd(args[i], args[++i]))
                    continue;
                else
                    throw new ArgumentException("歸檔參數無效或重複。");
            }
            // The project filter is lowercased and must be empty, "none" or a GUID; the status
            // filter is matched case-sensitively against a fixed set.
            string project = options.GetValueOrDefault("--project", "").ToLowerInvariant();
            string status = options.GetValueOrDefault("--status", "");
            if (project != "" && project != "none" && !Guid.TryParse(project, out _))
                throw new ArgumentException("無效案件識別碼。");
            if (status is not ("" or "pending" or "reviewed" or "notApplicable" or "unregistered"))
                throw new ArgumentException("無效歸檔狀態。");
            ExportArchiveCatalog catalog = new(store.Root);
            ExportArchiveEntry[] entries = catalog.Filtered(
                options.GetValueOrDefault("--query", ""), project, status);
            // Called twice to split the filtered entries by Pending: entries that are not pending
            // are printed as "recorded".
            object[] Rows(bool pending) => entries
                .Where(e => e.Pending == pending)
                .Select(e =>
                {
                    ExportArchiveRecord record = e.Record;
                    Dictionary<string, object?> row = new()
                    {
                        ["id"] = record.Id,
                        ["createdAt"] = record.CreatedAt,
                        ["kind"] = record.Kind,
                        ["reviewStatus"] = record.ReviewStatus,
                        ["sourceCount"] = record.Origins.Length,
                        ["tableCount"] = record.TableOrigins?.Length ?? 0,
                        ["lineagePageCount"] = record.PageLineage?.Pages.Length ?? 0,
                        ["lineageSourceCount"] = record.PageLineage?.Sources.Length ?? 0};
                    // Without --include-private a row carries only ids, status and counts; paths,
                    // names and project fields are added below.
                    if (!includePrivate)
                        return row;
                    if (record.TableOrigins is not null)
                        row["tableOrigins"] = record.TableOrigins;
                    if (record.PageLineage is not null)
                        row["pageLineage"] = record.PageLineage;
                    row["source"] = e.Source;
                    row["originalSource"] = record.Source;
                    // Sources are numbered from 1 to match --source, and the phase is read from
                    // e.Sources by the same position, so e.Sources needs at least as many items as
                    // record.Origins.
                    row["sources"] = record.Origins.Select((origin, i) => new
                        {n = i + 1, phase = e.Sources[i], name = origin.Source, pages = origin.PageCount}).ToArray();
                    row["output"] = e.Output;
                    row["originalOutput"] = record.Output;
                    row["projectName"] = record.ProjectName ?? "";
                    row["projectId"] = record.ProjectId ?? "";
                    return row;
                })
                .ToArray();
            System.Console.WriteLine(
                Json.Encode(new { recorded = Rows(false), pending = Rows(true), invalid = catalog.InvalidCount, changed = false, sourceScoped = false }));
        }
        else
            throw new ArgumentException("請使用 archive list、check --id UUID、relocate --id UUID --file PATH 、check-source、relocate-source 或 retry。");
    }
}
