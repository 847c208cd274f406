/*
 * Runs one revision-draft action against a local document and prints the outcome as JSON. Run
 * wraps Execute so that, unless --include-private is present, any failure other than cancellation
 * is replaced by one generic message. Execute parses and checks the options for the chosen action
 * and fingerprints the source file. It then either fetches suggestion batches or sends a draft
 * command to the worker. Its printed output carries positions and counts only, unless private
 * output was requested.
 */
using System.Text;
using JalriZa.Core;

internal static class RevisionDraftCommands
{
    public static async Task Run(string[] args, WorkerClient worker, LocalStore store, CancellationToken token)
    {
        // Scans the whole argument array, so the flag also governs how errors from argument
        // parsing are reported.
        var includePrivate = args.Contains("--include-private");
        try { await Execute(args, worker, store, token); }
        catch (OperationCanceledException) { throw; }
        catch (Exception) when (!includePrivate)
        {
            // The message deliberately reveals no parameter values or document text.
            throw new InvalidOperationException("改稿草稿操作未完成；請核對參數、文件識別與修訂版本，或在本機介面查看。未輸出原文；詳細訊息僅供本機人工使用 --include-private 查看。");
        }
    }

    private static async Task Execute(string[] args, WorkerClient worker, LocalStore store, CancellationToken token)
    {
        string? source = null;
        bool includePrivate = false;
        var options = new Dictionary<string, string>();
        string Option(string key) => options.GetValueOrDefault(key) ?? throw new ArgumentException("缺少 " + key);
        // Index 0 is skipped; the loop starts at the argument after it.
        for (int index = 1; index < args.Length; index++)
        {
            string arg = args[index];
            // A second --include-private fails the earlier checks and reaches the final branch,
            // which throws.
            if (arg == "--include-private" && !includePrivate) includePrivate = true;
            else if (arg is "--action" or "--offset" or "--length" or "--fingerprint" or "--revision" or
                "--language" or "--input" or "--unit" or "--mode" or "--model-identity")
            {
                // A value beginning with "--", a missing value, or a repeated option all throw.
                if (index + 1 >= args.Length || args[index + 1].StartsWith("--", StringComparison.Ordinal) ||
                    !options.TryAdd(arg, args[++index])) throw new ArgumentException("重複參數或缺少值。");
            }
            else if (!arg.StartsWith("--", StringComparison.Ordinal) && source is null) source = arg;
            else throw new ArgumentException("不支援的改稿草稿參數。");
        }
        // With no --action, the action is show, and show permits no options other than --action.
        string action = options.GetValueOrDefault("--action", "show");
        string[] allowed = action switch
        {
            "show" => [],
            "suggestions" => ["--mode", "--language", "--model-identity"],
            "accept" or "accept-all" => ["--fingerprint", "--revision", "--input"],
            "remove" => ["--fingerprint", "--revision", "--unit", "--offset", "--length"],
            "undo" or "redo" or "export" => ["--fingerprint", "--revision"],
            _ => throw new ArgumentException("不支援的改稿草稿操作。")
        };
        // Any option outside the action's list causes a throw, as does a missing document path.
        if (source is null || options.Keys.Any(key => key != "--action" && !allowed.Contains(key))) throw new ArgumentException("請指定文件與此操作支援的參數。");
        source = Path.GetFullPath(source);
        // This fingerprint is compared against the worker's reply and against the caller's
        // --fingerprint.
        string hash = await LocalStore.Fingerprint(source, token);
        if (action == "suggestions")
        {
            // 候選只呈現與驗證；委任者仍須使用 accept 產生新草稿。
            string mode = Option("--mode");
            string language = options.GetValueOrDefault("--language", "");
            // Mode and language are validated here, before the worker is contacted.
            new RevisionRequest("檢查參數", mode, language).Validate();
            var batch = await worker.Request<RevisionBatchOutput>(new WorkerRequest("document-revision-batches", source, 0, store.LoadSettings(),
                WritingBatch: new RevisionBatchWork(hash, mode, language, options.GetValueOrDefault("--model-identity"))), token, timeout:TimeSpan.FromMinutes(5));
            // A mismatch means the file content differs from what was just fingerprinted locally.
            if (batch.Fingerprint != hash) throw new InvalidDataException("來源文件已變更。");
            if (includePrivate) Console.WriteLine(Json.Encode(batch));
            else Console.WriteLine(Json.Encode(new
            {
                fingerprint = hash, identity = batch.Identity, total = batch.Total, completed = batch.Completed,
                changedCount = batch.Changed.Length,
                items = batch.Changed.Select(Item), containsPersonalData = false, verifiedForAI = false
            }));
            return;
        }
        int? revision = null;
        RevisionResult? accepted = null;
        RevisionResult[]? batchChanged = null;
        RevisionDraftKey? key = null;
        if (action != "show")
        {
            // Mutating actions require the current fingerprint and a non-negative revision, both
            // as last read back by show.
            if (Option("--fingerprint") != hash || !int.TryParse(Option("--revision"), out int parsed) || parsed < 0)
                throw new ArgumentException("文件識別或草稿修訂版本無效；請先 show 讀回目前狀態。");
            revision = parsed;
        }
        // 依委任者明確匯入的UTF-8清單採用候選。
        if (action is "accept" or "accept-all")
        {
            byte[] data;
            using (FileStream file = new(Option("--input"), FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // The cap is 32 MiB (32 × 1024 × 1024 bytes), which also keeps the int cast on the
                // next line in range.
                if (file.Length > 33554432) throw new InvalidDataException("建議清單過大。");
                data = new byte[(int)file.Length];
                file.ReadExactly(data);
                // A further byte after the expected length means the file grew while it was being
                // read.
                if (file.ReadByte() != -1) throw new IOException("建議清單已變更。");
            }
            // Strict decoding: invalid UTF-8 throws rather than being replaced.
            string text = new UTF8Encoding(false, true).GetString(data);
            if (action == "accept") accepted = Json.Decode<RevisionResult>(text);
            else
            {
                var batch = Json.Decode<RevisionBatchOutput>(text);
                // Completed must lie within 0..Total. For example, Total 4 with Completed 5 is
                // rejected.
                if (batch.Fingerprint != hash || batch.Total < 0 || batch.Completed < 0 || batch.Completed > batch.Total)
                    throw new InvalidDataException("建議清單與文件不符。");
                batchChanged = batch.Changed ?? throw new InvalidDataException("缺少改稿建議。");
            }
        }
        if (action == "remove")
        {
            // Unit is 1-based on the command line; offset and length count UTF-16 code units.
            if (!int.TryParse(Option("--unit"), out int unit) || unit < 1 || !int.TryParse(Option("--offset"), out int offset) ||
                offset < 0 || !int.TryParse(Option("--length"), out int length) || length <= 0)
                throw new ArgumentException("單元由1起算，位移與長度採UTF-16。");
            // Converted to 0-based. For example, --unit 3 --offset 10 --length 5 gives key (2, 10,
            // 5).
            key = new RevisionDraftKey(unit - 1, offset, length);
        }
        // The CLI name accept-all maps to the worker action accept-many; the other action names
        // pass through unchanged.
        var reply = await worker.Request<RevisionDraftReply>(new WorkerRequest("document-revision-draft", source, WritingDraft:
            new RevisionDraftCommand(action == "accept-all" ? "accept-many" : action, hash, revision, accepted, key, batchChanged)), token,
            timeout:TimeSpan.FromMinutes(5));
        RevisionDraft draft = reply.Draft;
        var result = new Dictionary<string, object?>
        {
            ["fingerprint"] = draft.Fingerprint, ["revision"] = draft.Revision, ["acceptedCount"] = draft.Accepted.Length,
            ["canUndo"] = draft.CanUndo, ["canRedo"] = draft.CanRedo,
            ["items"] = draft.Accepted.Select(Item).ToArray(), ["outputWritten"] = reply.Output is not null,
            ["containsPersonalData"] = includePrivate, ["verifiedForAI"] = false
        };
        if (includePrivate)
        {
            result["draft"] = draft;
            if (reply.Output is not null) result["output"] = reply.Output;
        }
        Console.WriteLine(Json.Encode(result));
    }

    /// <summary>
    /// Converts the 0-based position back to the 1-based unit, matching what remove expects as
    /// input.
    /// </summary>
    private static object Item(RevisionResult result) => new
    { unit = result.Source.Position + 1, offset = result.Source.Offset, length = result.Source.Length };
}
