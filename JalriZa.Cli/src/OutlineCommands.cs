/// <summary>
/// Handles a PDF's outline: it shows the stored outline, scans the document for one, reads the
/// bookmarks embedded in the file, saves an edited outline from a JSON file, or exports a copy with
/// bookmarks written in. Stored outlines live under the Outlines folder of the local store, keyed
/// by the file's fingerprint and page count. The file is fingerprinted around the page-count read
/// and, for save, again before writing, so a file changed in between is refused. Every action
/// prints its result as JSON.
/// </summary>
internal static class OutlineCommands
{
    public static async Task Run(string[] args, JalriZa.Core.LocalStore store, CancellationToken token)
    {
        if (args.Length < 2) throw new ArgumentException("請指定 PDF。");
        var options = new Dictionary<string, string>();
        // Options come strictly in name-value pairs, and an odd trailing name, an unknown name or
        // a repeat is rejected.
        for (var i = 2; i < args.Length; i += 2)
            if (i + 1 >= args.Length || args[i] is not ("--action" or "--input" or "--output" or "--pages") ||
                !options.TryAdd(args[i], args[i + 1])) throw new ArgumentException("目錄參數無效。");
        var action = options.GetValueOrDefault("--action", "show");
        var source = Path.GetFullPath(args[1]);
        // save needs --input and export needs --output, each for that action alone, and --pages is
        // allowed only with export.
        if (action is not ("show" or "scan" or "save" or "embedded" or "export") || !Path.GetExtension(source).Equals(".pdf", StringComparison.OrdinalIgnoreCase) ||
            (action == "save") != options.ContainsKey("--input") || (action == "export") != options.ContainsKey("--output") ||
            action != "export" && options.ContainsKey("--pages"))
            throw new ArgumentException("請使用 outline FILE.pdf --action show|scan|embedded，或 save --input outline.json，或 export --output 新檔.pdf [--pages 1-3,5]。");
        var fingerprint = await JalriZa.Core.LocalStore.Fingerprint(source, token);
        var count = JalriZa.Engine.Pdfium.Info(source).Pages;
        if (await JalriZa.Core.LocalStore.Fingerprint(source, token) != fingerprint) throw new IOException("原文件已變動，請重試。");
        var outlines = new JalriZa.Core.DocumentOutlineStore(Path.Combine(store.Root, "Outlines"));
        object result;
        if (action == "embedded") result = await JalriZa.Engine.PdfBookmarks.Read(source, token);
        else if (action == "export")
        {
            // Without --pages, null is passed as the page selection.
            var pages = options.TryGetValue("--pages", out var selected) ? JalriZa.Core.PdfSourcePages.Parse(selected, count) : null;
            var exported = await JalriZa.Engine.OriginalBookmarkExport.Export(source, outlines.Load(fingerprint, count), options["--output"],
                pages, store, token);
            result = new { exported.Path, redacted = false, BookmarksWritten = true, ExplicitXfdf = false,
                exported.Archive, note = "原文含目錄副本，未套用遮蔽。" };
        }
        else if (action == "scan") result = await JalriZa.Engine.PdfOutlineScan.Run(source, store.Load(fingerprint), token);
        else if (action == "save")
        {
            await using var input = new FileStream(options["--input"], FileMode.Open, FileAccess.Read, FileShare.Read);
            // The length is checked before reading, so an oversized file is refused without
            // loading it.
            if (input.Length > 2L * 1024 * 1024) throw new InvalidDataException("目錄紀錄過大。");
            using var reader = new StreamReader(input);
            var draft = JalriZa.Core.Json.Decode<JalriZa.Core.DocumentOutline>(await reader.ReadToEndAsync(token));
            draft.Validate();
            // The draft must name this exact file and page count, and the source must still match
            // after the draft is read.
            if (draft.Fingerprint != fingerprint || draft.PageCount != count ||
                await JalriZa.Core.LocalStore.Fingerprint(source, token) != fingerprint)
                throw new InvalidDataException("目錄與原文件不符，未儲存。");
            token.ThrowIfCancellationRequested();
            result = outlines.Save(draft);
        }
        else result = outlines.Load(fingerprint, count);
        Console.WriteLine(JalriZa.Core.Json.Encode(result));
    }
}
