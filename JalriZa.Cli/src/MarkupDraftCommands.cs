/// <summary>
/// Shows or changes a per-document draft of PDF markup kept in the local store, keyed by the file's
/// content fingerprint and page count. The PDF is fingerprinted before and after the worker reads
/// its info, and again before any change is written, so a file modified meanwhile aborts the
/// command. Every action other than show must quote the current fingerprint and revision, which
/// show prints, so a change only lands on the draft state the caller last saw. Export asks the
/// worker to write a marked-up PDF, edit reads its changes from a JSON file, and undo and redo pass
/// empty change lists.
/// </summary>
internal static class MarkupDraftCommands
{
    public static async Task Run(string[] args, JalriZa.Core.WorkerClient worker, JalriZa.Core.LocalStore store,
        CancellationToken token)
    {
        if (args.Length < 2 || !Path.GetExtension(args[1]).Equals(".pdf", StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("請指定PDF。");
        var options = new Dictionary<string, string>(StringComparer.Ordinal);
        for (var i = 2; i < args.Length; i++)
        {
            var name = args[i];
            // Each option takes exactly one value that does not begin with --, and a repeated
            // option fails TryAdd; for example "--action edit --input x.json" yields two entries.
            if (name is not "--action" and not "--fingerprint" and not "--revision" and not "--input" || ++i >= args.Length || args[i].StartsWith("--") || !options.TryAdd(name, args[i])) throw new ArgumentException("批註草稿參數無效。");
        }
        var action = options.GetValueOrDefault("--action", "show");
        // show accepts nothing but --action, and only edit may carry --input.
        if (action is not "show" and not "edit" and not "undo" and not "redo" and not "export" || action == "show" && options.Keys.Any(k => k != "--action") || action != "edit" && options.ContainsKey("--input"))
            throw new ArgumentException("批註草稿參數無效。");
        var hash = await JalriZa.Core.LocalStore.Fingerprint(args[1], token);
        var info = await worker.Request<JalriZa.Core.DocumentInfo>(new("info", args[1]), token);
        if (hash != await JalriZa.Core.LocalStore.Fingerprint(args[1], token)) throw new IOException("來源已變更，請重新開啟。");
        var store_ = new JalriZa.Core.PdfMarkupDraftStore(store);
        var state = store_.Load(hash, info.Pages);
        if (action != "show")
        {
            if (options.GetValueOrDefault("--fingerprint") != hash || !int.TryParse(options.GetValueOrDefault("--revision"), out var revision) ||
                revision != state.Revision) throw new ArgumentException("請使用目前來源指紋與草稿版本，先執行 show。");
            if (action == "export")
            {
                var exported = await worker.Request<JalriZa.Core.PdfMarkupResult>(new("pdf-markup", args[1],
                    Markup: new(hash, state.Items, SourceEdits: state.SourceEdits)), token, null, TimeSpan.FromMinutes(2));
                Console.WriteLine(JalriZa.Core.Json.Encode(new { exported.Path, state.Revision, exported.Report.Added,
                    SourceChanged = exported.Report.SourceChanged ?? 0, SourceRemoved = exported.Report.SourceRemoved ?? 0, promptsStored = false }));
                return;
            }
            JalriZa.Core.PdfMarkupItem[] upserts = [];
            string[] removing = [];
            JalriZa.Core.PdfSourceAnnotationEdit[] sourceEdits = [];
            string[] revertingSource = [];
            if (action == "edit")
            {
                if (!options.TryGetValue("--input", out var inputPath)) throw new ArgumentException("請指定 --input。");
                using (var stream = File.OpenRead(inputPath))
                {
                    const int maximum = 2 * 1024 * 1024;
                    var bytes = new byte[maximum + 1];
                    var received = 0;
                    while (received < bytes.Length && await stream.ReadAsync(bytes.AsMemory(received), token) is > 0 and var count) received += count;
                    if (received == bytes.Length) throw new InvalidDataException("批註修改資料過大。");
                    var input = JalriZa.Core.Json.Decode<Input>(System.Text.Encoding.UTF8.GetString(bytes, 0, received));
                    if (input.Upserts == null && input.Removing == null && input.SourceEdits == null && input.RevertingSource == null)
                        throw new InvalidDataException("缺少批註修改操作。");
                    upserts = input.Upserts ?? [];
                    removing = input.Removing ?? [];
                    sourceEdits = input.SourceEdits ?? [];
                    revertingSource = input.RevertingSource ?? [];
                    // When source annotations are touched, the proposed state is applied against
                    // the worker's annotation index before anything is stored, and that result is
                    // then discarded.
                    if (sourceEdits.Length > 0 || revertingSource.Length > 0)
                    {
                        var proposed = state.Changing(upserts, removing, sourceEdits, revertingSource);
                        var index = await worker.Request<JalriZa.Core.PdfAnnotationIndex>(new("pdf-annotations", args[1]), token);
                        proposed.ApplyingSourceEdits(index);
                    }
                }
            }
            if (hash != await JalriZa.Core.LocalStore.Fingerprint(args[1], token)) throw new IOException("來源已變更，未更新草稿。");
            state = store_.Change(hash, info.Pages, revision, action, upserts, removing, sourceEdits, revertingSource);
        }
        // The printed fingerprint and revision are the values the next non-show command must pass
        // back.
        Console.WriteLine(JalriZa.Core.Json.Encode(new
        {
            sourceFingerprint = hash,
            pageCount = info.Pages,
            state.Revision,
            canUndo = state.CanUndo,
            canRedo = state.CanRedo,
            items = state.Items,
            sourceEdits = state.SourceEdits,
            promptsStored = false,
        }));
    }

    private sealed record Input(JalriZa.Core.PdfMarkupItem[]? Upserts = null,
        string[]? Removing = null,
        JalriZa.Core.PdfSourceAnnotationEdit[]? SourceEdits = null,
        string[]? RevertingSource = null);
}
