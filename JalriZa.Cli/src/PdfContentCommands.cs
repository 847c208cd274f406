using JalriZa.Core;
using System.Text;
using System.Text.Json;

internal static class PdfContentCommands
{
    /// <summary>
    /// Runs one PDF content action and screens its failures. Cancellation is always rethrown
    /// unchanged. Without --include-private, any other exception is replaced by a generic message
    /// telling the user to run show and check the saved progress before resending an edit. With the
    /// flag, the exception filter does not match and the original exception propagates.
    /// </summary>
    public static async Task Run(string[] args, WorkerClient worker,
        LocalStore store, CancellationToken token)
    {
        bool includePrivate = args.Contains("--include-private");
        try { await Execute(args, worker, store, includePrivate, token); }
        catch (OperationCanceledException) { throw; }
        catch when (!includePrivate) { throw new InvalidOperationException("PDF內容操作未完成；請先執行 show 核對已保存進度，勿直接重送修改。詳細資訊僅供本機人工使用 --include-private 查看。"); }
    }

    private static async Task Execute(string[] args, WorkerClient worker, LocalStore store,
        bool includePrivate, CancellationToken token)
    {
        // args[1] must be the PDF source, so option parsing starts at index 2.
        if (args.Length < 2 || args[1].StartsWith("--")) throw new ArgumentException("請指定PDF原件。");
        var options = new Dictionary<string, string>(StringComparer.Ordinal);
        int privateOptions = 0;
        for (int i = 2; i < args.Length; i++)
        {
            if (args[i] == "--include-private")
            {
                // --include-private takes no value and may appear at most once.
                if (++privateOptions > 1) throw new ArgumentException("參數重複。");
                continue;
            }
            // Each known option consumes the next argument as its value. The value may not start
            // with "--", and a repeated option fails TryAdd; for example, "--action edit --action
            // undo" is rejected.
            if (args[i] is not ("--action" or "--output" or "--fingerprint" or "--current"
                or "--revision" or "--input" or "--page")
                || ++i >= args.Length || args[i].StartsWith("--")
                || !options.TryAdd(args[i - 1], args[i]))
                throw new ArgumentException("PDF內容參數無效。");
        }
        string action = options.GetValueOrDefault("--action", "show");
        string[] allowed = action switch
        {
            "show" => [],
            "inspect" => ["--page"],
            "edit" => ["--input"],
            "undo" or "redo" => [],
            "export" => ["--output"],
            _ => throw new ArgumentException("不支援的PDF內容操作。")
        };
        // --action is always accepted. --fingerprint, --current and --revision are accepted for
        // every action except show, and anything else must be in the action's own list.
        if (options.Keys.Any(k => k != "--action"
                && (action == "show" || k is not ("--fingerprint" or "--current" or "--revision")) && !allowed.Contains(k)))
            throw new ArgumentException("此操作不接受指定的參數。");

        int? revision = null;
        string? fingerprint = null, current = null;
        int page = 0;
        // Every action other than show must state the fingerprint, the current value and a
        // non-negative revision.
        if (action != "show")
        {
            fingerprint = Need("--fingerprint");
            current = Need("--current");
            if (!int.TryParse(Need("--revision"), out int r) || r < 0)
                throw new ArgumentException("版本號無效。");
            revision = r;
        }
        if (options.TryGetValue("--page", out string? pageText))
        {
            if (!int.TryParse(pageText, out page) || page < 1)
                throw new ArgumentException("頁碼由1起算。");
        }
        // Converts the 1-based page to 0-based, so --page 3 becomes 2. Without --page, page stays
        // 0.
        if (options.ContainsKey("--page")) page--;

        PdfContentChange? change = null;
        if (action == "edit")
        {
            string path = Path.GetFullPath(Need("--input"));
            // When a workspace is set, the JSON path goes through its check before the file is
            // opened.
            store.Workspace?.RequirePath(path, false);
            using (var input = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.Read))
            {
                long sourceLength = input.Length;
                if (sourceLength is < 1 or > 1_048_576)
                    throw new InvalidDataException("修改JSON須在1 MB內。");
                byte[] bytes = new byte[(int)input.Length];
                input.ReadExactly(bytes);
                // The length was taken before reading, so any extra byte means the file grew
                // during the read.
                if (input.ReadByte() != -1)
                    throw new IOException("修改JSON在讀取時變更。");
                // The strict UTF-8 decoder throws on invalid bytes instead of substituting
                // characters.
                change = Json.Decode<PdfContentChange>(new UTF8Encoding(false, true).GetString(bytes));
                // Image and font paths inside the JSON are resolved against the JSON file's own
                // directory.
                change = change with
                {
                    ImagePath = AbsoluteAt(change.ImagePath, path),
                    FontPath = AbsoluteAt(change.FontPath, path)
                };
            }
        }

        string source = Path.GetFullPath(args[1]);
        string? destination = action == "export"
            ? Path.GetFullPath(Need("--output")) : null;
        // The request page is 0 here; the user's page and revision travel inside PdfContentCommand.
        var request = new WorkerRequest("pdf-content", source, Page: 0, null, destination,
            null, 1600, null, null, null, null, null, null, null, null, null, false,
            Content: new PdfContentCommand(action, fingerprint, revision, current, page, change));
        if (action == "export")
        {
            // Without --include-private, only summary fields are printed, and no paths are
            // included.
            var result = await worker.Request<PdfContentExportResult>(request, token,
                timeout: TimeSpan.FromMinutes(5));
            Console.WriteLine(includePrivate ? Json.Encode(result)
                : Json.Encode(new
                {
                    result.Fingerprint,
                    result.Revision,
                    result.ChangedPages,
                    result.OCRPages,
                    ArchiveStatus = result.Archive.Status,
                    result.RequiresReanalysis,
                    PrivateOmitted = true,
                    Private = false,
                    IncludesPaths = false
                }));
            return;
        }
        if (action == "inspect")
        {
            var result = await worker.Request<PdfContentInspection>(request, token,
                timeout: TimeSpan.FromMinutes(2));
            // The reduced output keeps only text object identifiers and image geometry. Move or
            // replace is reported as allowed when no issue is recorded.
            Console.WriteLine(includePrivate ? Json.Encode(result) : Json.Encode(new
            {
                result.Status,
                TextObjects = result.Text.Text.Select(t => t.Object),
                Images = result.Images.Images.Select(i => new
                {
                    i.Object,
                    i.Bounds,
                    i.PixelWidth,
                    i.PixelHeight,
                    MoveAllowed = i.MoveIssue is null,
                    ReplaceAllowed = i.ReplaceIssue is null
                }),
                PrivateOmitted = true,
                Private = false,
                IncludesPaths = false
            }));
            return;
        }
        // show, edit, undo and redo all return a status, which is printed with the same omission
        // markers whether or not --include-private is set.
        var status = await worker.Request<PdfContentStatus>(request, token,
            timeout: TimeSpan.FromMinutes(5));
        Console.WriteLine(Json.Encode(new { Status = status, PrivateOmitted = true, Private = false, IncludesPaths = false }));

        // Throws ArgumentException naming the missing key.
        string Need(string key) => options.GetValueOrDefault(key)
            ?? throw new ArgumentException("缺少 " + key);
    }

    /// <summary>
    /// Passes null through; a relative value is made absolute from the JSON file's directory, and a
    /// rooted value is only normalized.
    /// </summary>
    private static string? AbsoluteAt(string? value, string jsonPath) => value is null
        ? null : Path.GetFullPath(value, Path.GetDirectoryName(jsonPath)!);
}
