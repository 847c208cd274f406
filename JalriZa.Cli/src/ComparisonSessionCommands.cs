/*
 * Turns command-line arguments into comparison-session requests for a worker and prints each
 * result as JSON. Arguments are parsed into one operation plus named options, and options not
 * permitted for that operation are rejected. The list operation prints history entries, while show
 * and relocate send a single request and print the returned session. The remaining operations
 * resume the session first. Position, pair and automatic then require the caller's revision to
 * match the stored one, edit the session locally, validate it and save it with that revision.
 * Command-line page and difference numbers are 1-based, and the session stores them 0-based.
 */
using JalriZa.Core;

static class ComparisonSessionCommands
{
    public static async Task Run(string[] args, WorkerClient worker, CancellationToken token)
    {
        var allowed = Array.Empty<string>();
        var options = new Dictionary<string, string>();
        var include = false;
        string? operation = null;
        // args[0] is skipped, so parsing starts at index 1.
        for (var i = 1; i < args.Length; i++)
        {
            var value = args[i];
            if (value.StartsWith("--"))
            {
                if (value == "--include-private")
                {
                    if (include) throw new ArgumentException("重複比較參數。");
                    include = true;
                }
                else
                {
                    // TryAdd rejects a repeated option before its value is checked. The option
                    // also fails if it has no following argument or if that argument starts with
                    // "--"; for example, "--id --revision 3" throws.
                    if (!options.TryAdd(value, "") || i + 1 >= args.Length || args[i + 1].StartsWith("--"))
                        throw new ArgumentException("重複或缺少比較參數。");
                    // The pre-increment consumes the value so the next loop pass does not read it
                    // as the operation.
                    options[value] = args[++i];
                }
            }
            else
            {
                if (operation is not null) throw new ArgumentException("請僅指定一個比較工作操作。");
                operation = value;
            }
        }
        // With no bare argument, the operation defaults to list.
        operation ??= "list";
        allowed = operation switch
        {
            "list" => [],
            "show" or "resume" => ["--id"],
            "position" => ["--id", "--revision", "--before-page", "--after-page", "--difference"],
            "pair" => ["--id", "--revision", "--before-page", "--after-page"],
            "automatic" => ["--id", "--revision"],
            "relocate" => ["--id", "--revision", "--side", "--file"],
            _ => throw new ArgumentException("比較工作操作為 list、show、resume、position、pair、automatic 或 relocate。")
        };
        // --include-private never enters options, so it is accepted with any operation. Any other
        // option outside the allowed array throws; for example, list with --id fails because list
        // allows nothing.
        if (options.Keys.Any(k => !Array.Exists(allowed, a => a == k)))
            throw new ArgumentException("不支援的比較參數。");

        if (operation == "list")
        {
            var history = await worker.Request<ComparisonHistory>(
                new("comparison-session-list", Source: "", Page: 0, ComparisonBefore: true),
                timeout: TimeSpan.FromMinutes(10), token: token);
            // Before and after names are added to each entry only when --include-private was
            // given.
            Console.WriteLine(Json.Encode(new
            {
                entries = history.Entries.Select(e =>
                {
                    var entry = new Dictionary<string, object>
                    {
                        ["id"] = e.Id,
                        ["mode"] = e.Mode,
                        ["createdAt"] = e.CreatedAt,
                        ["beforePages"] = e.BeforePages,
                        ["afterPages"] = e.AfterPages
                    };
                    if (include)
                    {
                        entry["beforeName"] = e.BeforeName;
                        entry["afterName"] = e.AfterName;
                    }
                    return entry;
                }).ToArray(),
                history.Unreadable,
                history.HasMore,
                containsPrivateText = false
            }));
            return;
        }

        string Required(string key)
        {
            if (!options.TryGetValue(key, out var value)) throw new ArgumentException($"缺少 {key}。");
            return value;
        }
        // Accepts only ASCII digits, which rules out signs, spaces and empty values. Values that
        // overflow fail TryParse, and int.MaxValue itself is refused. With zero false, "0" throws;
        // with zero true, it yields 0.
        int Index(string key, bool zero = false)
        {
            var value = Required(key);
            if (value.Length == 0 || value.Any(c => c < '0' || c > '9') ||
                !int.TryParse(value, out var number) || number < (zero ? 0 : 1) || number == int.MaxValue)
                throw new ArgumentException("頁碼／差異編號由 1 起算，revision 為非負整數。");
            return number;
        }
        async Task<T> ExplicitWork<T>(WorkerRequest request) =>
            await worker.Request<T>(request, timeout: TimeSpan.FromMinutes(10), token: token);
        // The full session object is printed under privateSession only when --include-private was
        // given. The summary is always printed.
        void Write(ComparisonSession value, bool verified)
        {
            var result = new Dictionary<string, object>
            {
                ["session"] = Summary(value, verified)
            };
            if (include) result["privateSession"] = value;
            Console.WriteLine(Json.Encode(result));
        }

        // Every operation except list needs --id.
        var id = Required("--id");
        if (operation == "show")
        {
            Write(await ExplicitWork<ComparisonSession>(new(
                "comparison-session-read", Source: "", Page: 0, ComparisonSessionId: id,
                ComparisonBefore: true)), false);
            return;
        }
        if (operation == "relocate")
        {
            var side = Required("--side");
            if (side is not ("before" or "after")) throw new ArgumentException("--side 為 before 或 after。");
            // --side picks ComparisonBefore. The file path is made absolute against the current
            // directory before it is sent.
            Write(await ExplicitWork<ComparisonSession>(new(
                "comparison-session-relocate", Source: "", Page: 0,
                ComparisonSessionId: id,
                LocatedSource: Path.GetFullPath(Required("--file")), ComparisonBefore: side == "before",
                ComparisonRevision: Index("--revision", zero: true))), false);
            return;
        }

        // Resume has no revision check, so expected is null. For the other operations the revision
        // is parsed before the resume request, so a malformed value fails without contacting the
        // worker.
        var expected = operation == "resume" ? (int?)null : Index("--revision", zero: true);
        var resumed = await ExplicitWork<ResumedComparison>(new(
            "comparison-session-resume", Source: "", Page: 0,
            ComparisonSessionId: id, ComparisonBefore: true));
        var session = resumed.Session;
        if (operation == "resume")
        {
            Write(session, true);
            return;
        }
        // The session is edited only if its stored revision equals the one given. The same
        // expected value goes to the save request below.
        if (session.Revision != expected)
            throw new InvalidOperationException("比較工作已更新，請先 show 並使用目前 revision。");
        if (operation == "position")
        {
            // Position needs at least one of the three options.
            if (!new[] { "--before-page", "--after-page", "--difference" }.Any(options.ContainsKey))
                throw new ArgumentException("請指定要更新的閱讀位置或差異。");
            // The difference is applied before the explicit page options, so those options
            // override the pages the difference chose. For example, "--difference 3 --before-page
            // 5" ends with BeforePage 4.
            if (options.TryGetValue("--difference", out var difference))
            {
                // "none" clears only the selection and leaves both pages as they were.
                if (difference == "none")
                {
                    session = session with { SelectedIndex = null };
                }
                else if (session.Mode == "visual")
                {
                    var navigation = VisualComparisonNavigation.Restore(session);
                    // Select takes a 0-based index and returns false when it is out of range.
                    // --difference 1 selects index 0.
                    if (!navigation.Select(Index("--difference") - 1))
                        throw new ArgumentException("差異編號超出範圍。");
                    session = session with
                    {
                        SelectedIndex = navigation.SelectedIndex,
                        BeforePage = navigation.BeforePage,
                        AfterPage = navigation.AfterPage
                    };
                }
                else
                {
                    var navigation = ComparisonNavigation.Restore(session);
                    if (!navigation.Select(Index("--difference") - 1))
                        throw new ArgumentException("差異編號超出範圍。");
                    session = session with
                    {
                        SelectedIndex = navigation.SelectedIndex,
                        BeforePage = navigation.BeforePage,
                        AfterPage = navigation.AfterPage
                    };
                }
            }
            // "none" clears the page; otherwise the 1-based number is stored 0-based, so 5 becomes
            // 4.
            if (options.TryGetValue("--before-page", out var before))
                session = session with
                {
                    BeforePage = before == "none" ? null : Index("--before-page") - 1
                };
            if (options.TryGetValue("--after-page", out var after))
                session = session with
                {
                    AfterPage = after == "none" ? null : Index("--after-page") - 1
                };
        }
        else
        {
            // Both pair and automatic require a visual session with visual data.
            if (session.Mode != "visual" || session.Visual is null)
                throw new ArgumentException("人工配對僅適用於外觀比較。");
            // Automatic builds new navigation from session.Visual instead of restoring it from the
            // session's saved state.
            var navigation = operation == "automatic"
                ? new VisualComparisonNavigation(session.Visual)
                : VisualComparisonNavigation.Restore(session);
            if (operation == "pair")
            {
                // Because of short-circuiting, the after page is not tried when the before page
                // fails.
                if (!navigation.Go(Index("--before-page") - 1, before: true) ||
                    !navigation.Go(Index("--after-page") - 1, before: false))
                    throw new ArgumentException("配對頁碼超出範圍。");
                var request = navigation.PairRequest();
                // The revision is captured before the worker call and passed to Apply along with
                // the result.
                var revision = navigation.Revision;
                var comparison = await worker.Request<VisualPairComparison>(new(
                    "comparison-pair", Source: resumed.Before.Original, Page: 0,
                    Sources: [resumed.After.Original], ComparisonBefore: true,
                    ComparisonInputs: [resumed.Before, resumed.After],
                    VisualPair: request), timeout: TimeSpan.FromMinutes(10),
                    token: token);
                navigation.Apply(comparison, revision);
            }
            // For automatic, the fresh navigation's pairing and positions replace those in the
            // session.
            session = session with
            {
                PairedPages = navigation.Pages,
                SelectedIndex = navigation.SelectedIndex,
                BeforePage = navigation.BeforePage,
                AfterPage = navigation.AfterPage
            };
        }
        // The edited session is validated locally before any save request is sent.
        session.Validate(token);
        Write(await ExplicitWork<ComparisonSession>(new(
            "comparison-session-save", Source: "", Page: 0,
            ComparisonSession: session, ComparisonRevision: expected,
            ComparisonBefore: true)), true);
    }
    /// <summary>
    /// Stored 0-based positions are printed 1-based, and a null stays null. The differences count
    /// comes from the text differences when Text is set. Otherwise it counts paired pages whose
    /// Kind is not "same-preview", and it is 0 when neither is set. The summary always reports
    /// containsPrivateText as false.
    /// </summary>
    public static object Summary(ComparisonSession value, bool verified) => new
    {
        id = value.Id,
        revision = value.Revision,
        mode = value.Mode,
        createdAt = value.CreatedAt,
        updatedAt = value.UpdatedAt,
        beforePages = value.Before.Pages,
        afterPages = value.After.Pages,
        beforePage = value.BeforePage is null ? (int?)null : value.BeforePage + 1,
        afterPage = value.AfterPage is null ? (int?)null : value.AfterPage + 1,
        selectedDifference = value.SelectedIndex is null ? (int?)null : value.SelectedIndex + 1,
        differences = value.Text?.Differences.Length ??
            value.PairedPages?.Count(p => p.Kind != "same-preview") ?? 0,
        manualPairs = value.PairedPages?.Count(p => p.Pair.Alignment == "manual") ?? 0,
        sourceVerification = verified ? "verified" : "notChecked",
        containsPrivateText = false
    };
}
