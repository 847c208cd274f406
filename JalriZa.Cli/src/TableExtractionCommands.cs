/*
 * Parses the table command's arguments and runs one of four actions: search, suggest, inspect or
 * export. Search and suggest take a single PDF of at most 128 MiB and fingerprint it. They then
 * ask the worker for a preview to learn the page count, and either run a whole-document candidate
 * search or fetch candidates for one page. Inspect and export take one path or a JSON manifest of
 * paths, plus optional PDF picks, and send them to the worker in one request. Results go to
 * standard output as JSON with redacted and verifiedForAI set to false, and progress lines go to
 * standard error.
 */
using System.Text;
using JalriZa.Core;
using JalriZa.Engine;

internal static class TableExtractionCommands {
	public static async Task Run(
		string[] args,
		WorkerClient worker,
		LocalStore store,
		CancellationToken token
	) {
		// Holds each value-taking flag at most once; TryAdd returning false on a repeat makes a
		// duplicate flag throw.
		var options = new Dictionary<string, string>();
		string? path = null;
		var include = false;
		var save = false;
		var retryFailed = false;
		string[] valueOptions =
		[
			"--inputs",
			"--action",
			"--output",
			"--pdf-picks",
			"--signature",
			"--selection",
			"--exclude-pages",
			"--page",
			"--mode"
		];
		// Starts at index 1, so the first argument is never parsed. The three boolean flags use
		// throw expressions, so a second occurrence throws. Any argument not starting with "--"
		// becomes the single positional path.
		for (var i = 1; i < args.Length; i++) {
			var argument = args[i];
			if (argument == "--retry-failed")
				retryFailed = retryFailed
					? throw new ArgumentException("重複參數。")
					: true;
			else if (argument == "--save")
				save = save
					? throw new ArgumentException("重複參數。")
					: true;
			else if (argument == "--include-private")
				include = include
					? throw new ArgumentException("重複參數。")
					: true;
			else if (argument.StartsWith(
				"--",
				StringComparison.Ordinal
			)) {
				// A flag is accepted only if it is listed, is followed by an argument that does
				// not itself start with "--", and has not been seen before; ++i consumes the
				// value. For example, "--page --mode" throws.
				if (valueOptions.Contains(argument) &&
					i + 1 < args.Length &&
					!args[i + 1].StartsWith("--", StringComparison.Ordinal) &&
					options.TryAdd(argument, args[++i]))
					continue;
				throw new ArgumentException("表格參數重複、缺值或無效。");
			} else
				path = path is null
					? argument
					: throw new ArgumentException(
						"請使用單一文件或 --inputs 清單。"
					);
		}
		// With no --action given, the command inspects.
		var instruction = options.GetValueOrDefault("--action", "inspect");
		if (instruction == "search") {
			// Besides --action, search accepts only --exclude-pages and the --retry-failed flag;
			// --include-private and --save are rejected.
			var allowed = options.Keys.Where(key =>
				key is not ("--action" or "--exclude-pages")
			);
			if (path is null || include || save || allowed.Any())
				throw new ArgumentException(
					"整份搜尋僅接受單一PDF、--exclude-pages 與 --retry-failed；不會自動加入或匯出。"
				);
			var source = Path.GetFullPath(path);
			new TableExtractionWorkflow(store).ValidatePath(source);
			if (!Path.GetExtension(source).Equals(
				".pdf",
				StringComparison.OrdinalIgnoreCase
			))
				throw new ArgumentException("請指定PDF檔案。");
			var sourceInfo = new FileInfo(source);
			if (!sourceInfo.Exists ||
				sourceInfo.Length > 134217728L)
				throw new InvalidDataException("PDF來源不存在或過大。");
			var hash = await LocalStore.Fingerprint(source, token);
			// Page 0 and index 0 are used only to fetch a first-page preview, whose PageCount
			// bounds the search and the excluded pages.
			var selection = new NativePdfTableSelection(hash, 0, 0);
			var preview =
				await worker.Request<PdfTablePreviewPage>(new WorkerRequest(
					"pdf-table-preview",
					source,
					0,
					MaxEdge: 1600,
					NativeTable: selection
				), token, null, TimeSpan.FromSeconds(60), TimeSpan.FromSeconds(45));
			preview.Validate(selection);
			var excluded = Array.Empty<int>();
			if (options.TryGetValue("--exclude-pages", out var pages)) {
				var values = pages.Split(',');
				// Command-line pages are 1-based and must lie within PageCount. They become
				// 0-based with duplicates dropped in first-seen order: "3,1,3" gives [2,0].
				if (values.Length > 5000 ||
					values.Any(page => page.Length == 0 ||
						!page.All(char.IsAsciiDigit) ||
						!int.TryParse(page, out var number) ||
						number < 1 ||
						number > preview.PageCount))
					throw new ArgumentException("略過頁碼請用逗號分隔的正整數。");
				excluded = values.Select(page => int.Parse(page) - 1)
					.Distinct()
					.ToArray();
			}
			// The worker is called through the per-page callback. Each progress line reports an
			// entry as skipped when it is null, otherwise as failed, reused or saved.
			var summary = await PdfTableSearch.Run(
				source,
				hash,
				preview.PageCount,
				new PdfTableSearchStore(store),
				(request, ct) => worker.Request<PdfTableCandidatePage>(
					new WorkerRequest(
						"pdf-table-candidates",
						source,
						request.Page,
						MaxEdge: 1600,
						NativeTable: request
					),
					ct,
					null,
					TimeSpan.FromSeconds(60),
					TimeSpan.FromSeconds(45)
				),
				(done, total, entry, reused) => Console.Error.WriteLine(
					$"尋找表格：{done}/{total} · " +
					(entry is null ? "略過" :
						entry.Failed ? "失敗待重試" :
						reused ? "接續紀錄" : "已保存")
				),
				excluded,
				retryFailed,
				token
			);
			// FailedPages collects the page of each entry marked Failed, so a later run with
			// --retry-failed has a visible target.
			Console.WriteLine(Json.Encode(new {
				summary.Fingerprint,
				summary.PageCount,
				summary.Entries,
				summary.ExcludedPages,
				FailedPages = summary.Entries.Where(entry => entry.Failed)
					.Select(entry => entry.Page)
					.ToArray(),
				redacted = false,
				verifiedForAI = false
			}));
			return;
		}
		// Every path below this line is not search, so the search-only options are rejected here.
		if (retryFailed || options.ContainsKey("--exclude-pages"))
			throw new ArgumentException(
				"--retry-failed 與 --exclude-pages 僅適用於 --action search。"
			);
		if (instruction == "suggest") {
			// The suggest page defaults to 1, must be between 1 and 5000, and is passed to the
			// worker as suggestedPage - 1.
			if (path is null || include || save ||
				options.Keys.Any(key => key is not ("--action" or "--page")) ||
				!int.TryParse(
					options.GetValueOrDefault("--page", "1"),
					out var suggestedPage
				) || suggestedPage is < 1 or > 5000)
				throw new ArgumentException(
					"表格建議僅接受單一PDF與 --page 正整數頁碼，不會自動加入或儲存。"
				);
			var source = Path.GetFullPath(path);
			new TableExtractionWorkflow(store).ValidatePath(source);
			if (!Path.GetExtension(source).Equals(
				".pdf",
				StringComparison.OrdinalIgnoreCase
			))
				throw new ArgumentException("請指定PDF檔案。");
			var sourceInfo = new FileInfo(source);
			if (!sourceInfo.Exists ||
				sourceInfo.Length > 134217728L)
				throw new InvalidDataException("PDF來源不存在或過大。");
			var hash = await LocalStore.Fingerprint(source, token);
			var selection = new NativePdfTableSelection(
				hash,
				suggestedPage - 1,
				0
			);
			var preview = await worker.Request<PdfTablePreviewPage>(
				new WorkerRequest(
					"pdf-table-preview",
					source,
					suggestedPage - 1,
					MaxEdge: 1600,
					NativeTable: selection
				),
				token,
				null,
				TimeSpan.FromSeconds(60),
				TimeSpan.FromSeconds(45)
			);
			preview.Validate(selection);
			var policies = new PdfTablePagePolicyStore(store);
			// If the stored policy for this fingerprint does not retain the page, no candidate
			// request is sent and an empty page is built locally. In that case persisted is
			// reported as true.
			var policy = policies.Read(selection.Fingerprint, preview.PageCount);
			var page = policy.Retains(selection.Page)
				? await worker.Request<PdfTableCandidatePage>(
					new WorkerRequest(
						"pdf-table-candidates",
						source,
						suggestedPage - 1,
						MaxEdge: 1600,
						NativeTable: selection
					),
					token,
					null,
					TimeSpan.FromSeconds(60),
					TimeSpan.FromSeconds(45)
				)
				: new PdfTableCandidatePage(
					selection.Fingerprint,
					selection.Page,
					preview.PageCount,
					[]
				);
			page.Validate(selection);
			// Runs after the possibly long worker call and before anything is printed.
			policies.RequireCurrent(policy);
			Console.WriteLine(Json.Encode(new {
				page.Fingerprint,
				page.Page,
				page.PageCount,
				page.Candidates,
				persisted = !policy.Retains(selection.Page),
				redacted = false,
				verifiedForAI = false
			}));
			return;
		}
		if (options.ContainsKey("--page"))
			throw new ArgumentException("--page 僅適用於 --action suggest。");
		// --mode defaults to original here, so inspect may omit it.
		if (instruction is not ("inspect" or "export") ||
			options.GetValueOrDefault("--mode", "original") != "original")
			throw new ArgumentException(
				"表格操作為inspect或export；目前僅提供original原文模式。"
			);
		if (instruction == "inspect" &&
			new[] { "--signature", "--selection", "--output" }.Any(
				options.ContainsKey
			))
			throw new ArgumentException(
				"檢查表格不接受匯出參數。"
			);
		if (instruction == "export" && save)
			throw new ArgumentException(
				"--save 僅用於 inspect；已保存工作請使用 table-session export。"
			);
		// Export reads --mode with no default, so omitting it yields null and fails here even
		// though the earlier check passed. --include-private is mandatory as well.
		if (instruction == "export" &&
			(!include ||
				options.GetValueOrDefault("--mode") != "original"))
			throw new ArgumentException(
				"原文另存須明確指定 --mode original --include-private，這不是匿名文件。"
			);
		string[] sources;
		// A manifest and a positional path are mutually exclusive.
		if (options.TryGetValue("--inputs", out var manifest)) {
			if (path is not null)
				throw new ArgumentException(
					"請指定單一文件或 --inputs 清單，不可同時使用。"
				);
			manifest = Path.GetFullPath(manifest);
			store.Workspace?.RequirePath(manifest, false);
			// The manifest is capped at 256 KiB and must deserialize to a non-null JSON string
			// array.
			if (new FileInfo(manifest).Length > 262144L)
				throw new InvalidDataException("來源清單過大。");
			var deserialized = System.Text.Json.JsonSerializer.Deserialize<
				string[]
			>(await File.ReadAllBytesAsync(manifest, token));
			sources = deserialized ?? throw new InvalidDataException(
				"缺少來源清單。"
			);
			// The manifest must hold 1 to 100 entries, and each must be an absolute path.
			if (sources.Length is < 1 or > 100 ||
				sources.Any(source => source is null ||
					!Path.IsPathFullyQualified(source)))
				throw new InvalidDataException(
					"來源清單必須為1至100個絕對路徑。"
				);
		} else
			sources = [Path.GetFullPath(path ??
				throw new ArgumentException("請指定文件。"))];
		// Each source is normalized and then checked against the workspace; with no workspace the
		// check is skipped.
		sources = sources.Select(Path.GetFullPath).ToArray();
		foreach (var source in sources)
			store.Workspace?.RequirePath(source, false);
		Dictionary<string, PdfTablePick[]>? pdfPicks = null;
		if (options.TryGetValue("--pdf-picks", out var picksPath)) {
			picksPath = Path.GetFullPath(picksPath);
			new TableExtractionWorkflow(store).ValidatePath(picksPath);
			// The picks file is checked against 1 MiB both by its length and again while it is
			// read in 8 KiB blocks. The running check keeps the buffer from ever holding more than
			// 1 MiB.
			await using var input = new FileStream(
				picksPath,
				FileMode.Open,
				FileAccess.Read,
				FileShare.Read
			);
			if (input.Length > 1048576L)
				throw new InvalidDataException("PDF選取清單過大。");
			using var bytes = new MemoryStream();
			var block = new byte[8192];
			int count;
			while ((count = await input.ReadAsync(block, token)) > 0) {
				if (bytes.Length + count > 1048576L)
					throw new InvalidDataException("PDF選取清單過大。");
				bytes.Write(block, 0, count);
			}
			pdfPicks = Json.Decode<
				Dictionary<string, PdfTablePick[]>
			>(Encoding.UTF8.GetString(bytes.ToArray()));
			// The picks must have 1 to 100 keys, each accepted by HashValid. Every value array
			// must be non-null and pass PdfTablePick.Validate.
			if (pdfPicks.Count is < 1 or > 100 ||
				pdfPicks.Keys.Any(key =>
					!PageTransferSnapshot.HashValid(key)))
				throw new InvalidDataException(
					"PDF選取清單必須以原件SHA-256為索引。"
				);
			foreach (var picks in pdfPicks.Values) {
				if (picks is null)
					throw new InvalidDataException("PDF選取清單無效。");
				PdfTablePick.Validate(picks);
			}
		}
		Action<WorkerProgress> progress = update => Console.Error.WriteLine(
			$"檢查表格：{update.Completed}/{update.Total}"
		);
		if (instruction == "export") {
			int[]? choices = null;
			// Accepts up to 1000 comma-separated values, each made only of ASCII digits and
			// fitting an int.
			if (options.TryGetValue("--selection", out var selected)) {
				var values = selected.Split(',');
				if (values.Length > 1000 ||
					values.Any(value => value.Length == 0 ||
						!value.All(char.IsAsciiDigit) ||
						!int.TryParse(value, out _)))
					throw new ArgumentException(
						"表格編號請用逗號分隔的正整數。"
					);
				choices = values.Select(int.Parse).ToArray();
			}
			// Required throws if --output is missing; --signature is required the same way below.
			var output = Path.GetFullPath(Required("--output", options));
			store.Workspace?.RequirePath(output, false);
			// The first source doubles as the request's main path; the full list goes in
			// Sources.
			var request = new WorkerRequest(
				"tables-export-original",
				sources[0],
				0,
				Output: output,
				Sources: sources,
				PdfPicks: pdfPicks,
				TableSignature: Required("--signature", options),
				TableSelection: choices
			);
			Console.WriteLine(Json.Encode(await worker.Request<
				TableExtractionCompletion
			>(request, token, progress, TimeSpan.FromMinutes(10))));
			return;
		}
		ResumedTableSession? saved = null;
		// With --save, the worker opens a table session using an empty main path, and that
		// session's batch replaces the tables-inspect request below.
		if (save) {
			saved = await worker.Request<ResumedTableSession>(new WorkerRequest(
				"table-session-open",
				"",
				0,
				Sources: sources,
				PdfPicks: pdfPicks
			), token, progress, TimeSpan.FromMinutes(10));
		}
		var batch = saved?.Batch ?? await worker.Request<
			TableExtractionBatch
		>(new WorkerRequest(
			"tables-inspect",
			sources[0],
			0,
			Sources: sources,
			PdfPicks: pdfPicks
		), token, progress, TimeSpan.FromMinutes(10));
		var tableRows = new List<object>();
		// Tables are numbered consecutively across all sources, and source is the 1-based source
		// index. Two sources with 2 and 1 tables give numbers 1, 2, 3 with sources 1, 1, 2.
		for (var source = 0; source < batch.Sources.Length; source++)
			foreach (var table in batch.Sources[source].Tables)
				tableRows.Add(new {
					number = tableRows.Count + 1,
					source = source + 1,
					format = table.Format,
					table.Rows,
					table.Columns,
					cells = table.Cells.Length,
					table.Notes
				});
		var result = new Dictionary<string, object?> {
			["signature"] = batch.Signature,
			["sourceCount"] = batch.Sources.Length,
			["tables"] = tableRows,
			["redacted"] = false,
			["verifiedForAI"] = false
		};
		// Session fields are added only when --save produced a session.
		if (saved is not null) {
			result["session"] = TableSessionCommands.Summary(saved.Session, true);
			result["reused"] = saved.Reused;
		}
		// Full source contents are printed only with --include-private.
		if (include)
			result["privateSources"] = batch.Sources;
		Console.WriteLine(Json.Encode(result));
	}

	/// <summary>
	/// Returns the option's value, or throws an error naming the missing key.
	/// </summary>
	private static string Required(
		string key,
		IReadOnlyDictionary<string, string> options
	) => options.GetValueOrDefault(key) ??
		throw new ArgumentException("缺少 " + key);
}
