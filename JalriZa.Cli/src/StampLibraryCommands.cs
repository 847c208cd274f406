/// <summary>
/// Runs the stamp-library subcommand: it parses the options, checks that only options allowed for
/// the chosen action are present, then lists, saves, removes or places a stamp preset and prints
/// JSON. Placing checks the library revision and the PDF fingerprint, asks the worker for the page
/// count and the page transform, positions the preset, sends the mark to the worker, hashes the
/// file again and records the mark in the markup draft store. Save and remove change the library
/// under a caller-given revision, and list, save and remove all end by printing the library
/// summary.
/// </summary>
internal static class StampLibraryCommands
{
    public static async Task Run(string[] args, JalriZa.Core.WorkerClient worker, JalriZa.Core.LocalStore store, CancellationToken token)
    {
        var options = new Dictionary<string, string>(StringComparer.Ordinal);
        string? source = null;
        var includePrivate = false;
        // args[0] is skipped. Each "--name" takes the next argument as its value, which must not
        // start with "--", and a repeated name fails TryAdd. Any bare argument is the PDF, and
        // only one is accepted.
        for (var i = 1; i < args.Length; i++)
            if (args[i] == "--include-private") includePrivate = includePrivate ? throw new ArgumentException("重複參數。") : true;
            else if (args[i].StartsWith("--")) { if (++i >= args.Length || args[i].StartsWith("--") || !options.TryAdd(args[i - 1], args[i])) throw new ArgumentException("印章收藏參數無效。"); }
            else source = source is null ? args[i] : throw new ArgumentException("一次只能指定一份PDF。");
        var action = options.GetValueOrDefault("--action", "list");
        var allowed = action switch
        {
            "list" => new[] { "--action" },
            "save" => ["--action", "--revision", "--input"],
            "remove" => ["--action", "--revision", "--id"],
            "place" => ["--action", "--revision", "--library-revision", "--id", "--fingerprint", "--page", "--x", "--y"],
            _ => throw new ArgumentException("不支援的印章收藏操作。")
        };
        // Only presence is checked here; required options fail later, when text or number reads
        // them.
        if (options.Keys.Any(k => !allowed.Contains(k)) || (includePrivate && action is not "list") ||
            (action is not "place" && source is not null)) throw new ArgumentException("印章收藏參數無效。");
        var saved = new JalriZa.Core.PdfStampLibraryStore(store);
        string text(string name) => options.TryGetValue(name, out var value) ? value : throw new ArgumentException($"缺少 {name}");
        int number(string name) => int.TryParse(text(name), out var value) ? value : throw new ArgumentException($"參數格式錯誤：{name}");
        var library = saved.Load();
        if (action is "place")
        {
            if (source is null || !Path.GetExtension(source).Equals(".pdf", StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("請指定PDF。");
            var revision = number("--revision");
            // The library revision must equal the stored one, so a preset is placed only from the
            // library version the caller last read.
            if (number("--library-revision") != library.Revision) throw new IOException("請重新讀取收藏並提供正確版本及識別碼。");
            var preset = library.Items.SingleOrDefault(i => i.Id == text("--id")) ?? throw new ArgumentException("找不到印章收藏。");
            var hash = await JalriZa.Core.LocalStore.Fingerprint(source, token);
            // --page is 1-based, so --page 1 gives index 0, and 0 or below is rejected on the next
            // line.
            var page = number("--page") - 1;
            // Coordinates are parsed with the invariant culture, so "12.5" works in any locale,
            // and NaN or infinity is rejected.
            if (hash != text("--fingerprint") || page < 0 || !double.TryParse(text("--x"), System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var x) || !double.TryParse(text("--y"), System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var y) || !double.IsFinite(x) || !double.IsFinite(y)) throw new ArgumentException("請提供正確來源指紋、頁碼與PDF座標。");
            // Only the number of page sizes from this layout is used, to bound the page index.
            var layout = await worker.Request<JalriZa.Core.PdfMarkupDocument>(new("pdf-markup-layout", source, 0, null, null, null, 1600, PreviewProof: hash), token);
            if (page >= layout.Sizes.Length) throw new ArgumentException("頁碼超出文件範圍。");
            // The rendered page's transform gives the bounds that Place uses to position the
            // preset.
            var rendered = await worker.Request<JalriZa.Core.PdfMarkupPage>(new("pdf-markup-page", source, page, null, null, null, 100, PreviewProof: hash), token);
            var mark = preset.Place(page, [x, y], JalriZa.Core.PdfReviewInteraction.Bounds(rendered.Transform));
            await worker.Request<JalriZa.Core.PdfMarkupPage>(new("pdf-markup-page", source, page, null, null, null, 100, PreviewProof: hash,
                Markup: new(hash, [mark])), token);
            // The file is hashed again after the worker calls, so a file changed meanwhile is
            // never recorded in the draft store.
            if (await JalriZa.Core.LocalStore.Fingerprint(source, token) != hash) throw new IOException("來源已變更，未新增印章。");
            var plans = new JalriZa.Core.PdfMarkupDraftStore(store);
            // The draft store is changed under the caller's --revision, and the output turns the
            // page back into a 1-based number.
            var next = plans.Change(hash, layout.Sizes.Length, revision, "edit", [mark]);
            Console.WriteLine(JalriZa.Core.Json.Encode(new { MarkupRevision = next.Revision, LibraryRevision = library.Revision, mark.Id, Page = page + 1,
                OriginalFileModified = false }));
            return;
        }
        if (action is not "list")
        {
            var libraryRevision = number("--revision");
            if (action is "save")
            {
                var path = text("--input");
                using var input = File.OpenRead(path);
                // The buffer holds one byte more than the 65,536-byte limit, and the loop stops
                // when it is full or the stream ends, so a read of 65,537 bytes means the input
                // was too large.
                var bytes = new byte[65_537];
                var read = 0;
                for (int count; read < bytes.Length && (count = await input.ReadAsync(bytes.AsMemory(read), token)) > 0; read += count) { }
                if (read > 65_536) throw new InvalidDataException("印章收藏資料過大。");
                // With this decoder, invalid UTF-8 throws instead of being replaced.
                var preset = JalriZa.Core.PdfStampPreset.Decode(new System.Text.UTF8Encoding(false, true).GetString(bytes, 0, read), true);
                library = saved.Change(libraryRevision, [preset], null);
            }
            else library = saved.Change(libraryRevision, null, [text("--id")]);
        }
        // Without --include-private, each item is cut down to its Id and Stamp.
        object presets = includePrivate ? library.Items
            : library.Items.Select(i => new { i.Id, i.Stamp }).ToArray();
        Console.WriteLine(JalriZa.Core.Json.Encode(new
        {
            library.Revision,
            Items = library.Items.Length,
            Presets = presets,
            PrivateContentIncluded = includePrivate,
            Boundary = "收藏名稱與文字可能含個資，僅在 --include-private 顯示；印章不會遮蔽原文。"
        }));
    }
}
