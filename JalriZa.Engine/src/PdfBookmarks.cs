using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using JalriZa.Core;

namespace JalriZa.Engine;

public static class PdfBookmarks
{
    internal static EmbeddedOutlineResult Read(PdfDocument document, string fingerprint, CancellationToken token)
    {
        var bookmarks = new List<OutlineItem>();
        var skipped = 0;
        var visits = 0;
        var stack = new Stack<(PdfOutline Node, int Level, int Depth)>();
        var path = new HashSet<PdfOutline>(ReferenceEqualityComparer.Instance);
        // Roots are pushed in reverse so they pop in document order, which keeps the flat list in
        // reading order with each parent before its children.
        for (var index = document.Outlines.Count - 1; index >= 0; index--)
            stack.Push((document.Outlines[index], 1, 1));
        while (stack.TryPop(out var current))
        {
            token.ThrowIfCancellationRequested();
            var (node, level, depth) = current;
            // Outlines are walked with an explicit stack, so deep nesting cannot overflow the call
            // stack. The visit cap, the depth cap of 64 and the ancestor set together stop huge or
            // cyclic outline graphs; a node seen again under the current path throws instead of
            // looping.
            if (++visits > 10_000 || depth > 64 || !path.Add(node))
                throw new InvalidDataException("PDF 書籤過多或結構異常，未匯入。");
            var destination = node.DestinationPage;
            // Destination pages are matched by reference against the document's own pages; a
            // destination that is not among them gives -1 and the entry is skipped.
            var page = destination is null ? -1 : Enumerable.Range(0, document.PageCount).FirstOrDefault(i => document.Pages[i] == destination, -1);
            var title = node.Title ?? "";
            // Entries kept must point at a page, sit at level 6 or above, and have a non-blank
            // title of at most 200 characters with no control characters.
            var valid = page >= 0 && level <= 6 && !string.IsNullOrWhiteSpace(title) && title.Length <= 200 && !title.Any(char.IsControl);
            if (valid)
            {
                if (bookmarks.Count >= 2000) throw new InvalidDataException("PDF 書籤超過 2000 筆，請縮小文件範圍。");
                bookmarks.Add(new(Guid.NewGuid().ToString(), title, page, level));
            }
            else skipped++;
            // Checked before pushing the children so the pending stack itself can never grow past
            // the visit limit, even from one node with very many children.
            if (stack.Count + node.Outlines.Count > 10_000) throw new InvalidDataException("PDF 書籤過多。");
            for (var child = node.Outlines.Count - 1; child >= 0; child--)
                stack.Push((node.Outlines[child], valid ? level + 1 : level, depth + 1));
        }
        var outline = new DocumentOutline(fingerprint, document.PageCount, 1, 0, bookmarks.ToArray());
        outline.Validate();
        return new(outline, skipped);
    }

    public static async Task<EmbeddedOutlineResult> Read(string source, CancellationToken token = default)
    {
        var fingerprint = await LocalStore.Fingerprint(source, token);
        using var document = PdfReader.Open(source, PdfDocumentOpenMode.ReadOnly);
        var result = Read(document, fingerprint, token);
        // The source is fingerprinted again after parsing, so a file that changed while it was
        // read is rejected instead of pairing old bookmarks with the new content.
        if (await LocalStore.Fingerprint(source, token) != fingerprint) throw new IOException("來源已變更，未讀入書籤。");
        return result;
    }

    internal static async Task<DocumentOutline> ForAssembly(string source, string fingerprint, int count, CancellationToken token)
    {
        using var document = PdfReader.Open(source, PdfDocumentOpenMode.ReadOnly);
        if (document.PageCount != count || document.SecuritySettings.IsEncrypted) throw new InvalidDataException("請使用有權限的解鎖 PDF，且來源不可變動。");
        var saved = new DocumentOutlineStore(Path.Combine(new LocalStore().Root, "Outlines")).Load(fingerprint, count);
        // A stored outline with a positive revision takes precedence over the bookmarks embedded
        // in the PDF.
        var outline = saved.Revision is > 0 ? saved : Read(document, fingerprint, token).Outline;
        if (await LocalStore.Fingerprint(source, token) != fingerprint) throw new IOException("來源已變更，未整理頁面。");
        return outline;
    }

    internal static async Task<DocumentOutline> ForArrangement(string source, PdfPageArrangement plan, PageTransferStore assets, CancellationToken token)
    {
        plan.Validate();
        using (var original = PdfReader.Open(source, PdfDocumentOpenMode.ReadOnly))
            if (original.PageCount != plan.PageCount || original.SecuritySettings.IsEncrypted) throw new InvalidDataException("請使用有權限的解鎖 PDF，且來源不可變動。");
        var saved = new DocumentOutlineStore(Path.Combine(assets.Root, "Outlines")).Load(plan.Fingerprint, plan.PageCount);
        var outline = saved.Revision is > 0 ? saved : (await Read(source, token)).Outline;
        // Maps each source page to its new position. ToDictionary throws if the plan lists the
        // same source page twice.
        var positions = plan.Pages.Select((p, i) => (p.SourcePage, i)).ToDictionary(p => p.SourcePage, p => p.i);
        // Every entry gets a fresh Id so merged copies never share an Id with the outline they
        // came from.
        var values = outline.Entries.Select(e => e with { Id = Guid.NewGuid().ToString(), Page = positions[e.Page] }).ToList();
        var applied = new HashSet<string>();
        var notes = plan.Pages.Select((p, index) => (Navigation: p.Copied?.Navigation, Index: index)).Where(x => x.Navigation is not null).GroupBy(x => x.Navigation!.Group).ToDictionary(g => g.Key, g => g.ToArray());
        for (var i = 0; i < plan.Pages.Length; i++)
        {
            var copied = plan.Pages[i].Copied;
            if (copied is null) continue;
            token.ThrowIfCancellationRequested();
            if (copied.Navigation is { } link)
            {
                // Pages copied together share one navigation group. Its outline is merged once, at
                // the first page of the group, and remapped onto all member positions.
                if (!applied.Add(link.Group)) continue;
                var members = notes[link.Group];
                var copiedOutline = assets.LoadOutline(link.Hash, token).Remapped([.. members.Select(x => x.Navigation!.Page)], plan.Fingerprint);
                // After remapping, e.Page is an index into members. For example, entry page 1 of a
                // two-page group lands at the plan index of the second member.
                values.AddRange(copiedOutline.Entries.Select(e => e with { Id = Guid.NewGuid().ToString(), Page = members[e.Page].Index }));
            }
            else
            {
                using var memory = new MemoryStream(assets.Load(copied.Snapshot, token).PdfBytes, false);
                using var page = PdfReader.Open(memory, PdfDocumentOpenMode.ReadOnly);
                // A snapshot page without group navigation contributes its own bookmarks, all
                // pointing at this one position i.
                values.AddRange(Read(page, plan.Fingerprint, token).Outline.Entries.Select(e => e with { Id = Guid.NewGuid().ToString(), Page = i }));
            }
            if (values.Count > 2000) throw new InvalidDataException("合併後目錄超過 2000 筆，請分批處理。");
        }
        var merged = new DocumentOutline(plan.Fingerprint, plan.Pages.Length, 1, 0, [.. values]);
        merged.Validate();
        return merged;
    }

    internal static void Apply(PdfDocument document, OutlineItem[] items, CancellationToken token)
    {
        // The outline is checked first, with a placeholder fingerprint, because only its entries
        // and page range matter here.
        new DocumentOutline(new('0', 64), document.PageCount, 1, 0, items).Validate();
        document.Outlines.Clear();
        var levels = new List<PdfOutlineCollection> { document.Outlines };
        foreach (var item in items)
        {
            token.ThrowIfCancellationRequested();
            while (levels.Count > item.Level) levels.RemoveAt(levels.Count - 1);
            var added = levels[^1].Add(item.Title, document.Pages[item.Page], false);
            levels.Add(added.Outlines);
        }
    }

    public static async Task<string> Export(string source, DocumentOutline outline, string output, int[]? pages = null, CancellationToken token = default)
    {
        outline.Validate();
        var fingerprint = await LocalStore.Fingerprint(source, token);
        var count = Pdfium.Info(source).Pages;
        if (outline.Fingerprint != fingerprint || outline.PageCount != count) throw new InvalidDataException("目錄與原文件不符。");
        using (var optionsPdf = PdfReader.Open(source, PdfDocumentOpenMode.ReadOnly))
            if (optionsPdf.SecuritySettings.IsEncrypted) throw new InvalidDataException("請使用有權限的解鎖 PDF。");
        new Licensing(new LocalStore()).Require(new(count, 0, 0, "pdf"));
        var chosen = pages ?? Enumerable.Range(0, count).ToArray();
        var mapped = outline.Remapped(chosen, fingerprint);
        var sourceLabels = PdfPageLabels.Read(source, token);
        var labels = chosen.Select(i => sourceLabels[i]).ToArray();
        output = Path.GetFullPath(output);
        if (File.Exists(output) || output.Equals(Path.GetFullPath(source), StringComparison.OrdinalIgnoreCase))
            throw new IOException("請選擇新檔名，不覆寫原檔或既有檔案。");
        var temporary = Path.Combine(Path.GetDirectoryName(output)!, ".bookmarks-" + Guid.NewGuid().ToString("N") + ".pdf");
        var selected = temporary + ".pages";
        try
        {
            var input = source;
            // An intermediate file is written only when the selection differs from the whole
            // document in its original order.
            if (!chosen.SequenceEqual(Enumerable.Range(0, count)))
            {
                using (var selectedStream = new FileStream(selected, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    Pdfium.CopyPages(new[] { (source, chosen) }, selectedStream, token);
                    selectedStream.Flush(true);
                }
                input = selected;
            }
            using (var document = PdfReader.Open(input, PdfDocumentOpenMode.Modify))
            {
                if (document.SecuritySettings.IsEncrypted) throw new InvalidDataException("請使用有權限的解鎖 PDF。");
                Apply(document, mapped.Entries, token);
                PdfPageLabels.Apply(document, labels, token);
                using var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                document.Save(stream, false);
                stream.Flush(true);
            }
            using (var result = PdfReader.Open(temporary, PdfDocumentOpenMode.ReadOnly))
                PdfPageLabels.Verify(result, labels, token);
            // The saved file is read back, and its page count plus its titles, pages and levels in
            // order must match what was written before the file is published.
            var readBack = (await Read(temporary, token)).Outline;
            if (Pdfium.Info(temporary).Pages != chosen.Length || !readBack.Entries.Select(x => (x.Title, x.Page, x.Level)).SequenceEqual(mapped.Entries.Select(x => (x.Title, x.Page, x.Level))))
                throw new InvalidDataException("PDF 書籤讀回驗證失敗，未輸出。");
            if (await LocalStore.Fingerprint(source, token) != fingerprint) throw new IOException("來源已變更，未輸出。");
            token.ThrowIfCancellationRequested();
            // The result appears under the final name only after every check has passed. The
            // finally block deletes the leftovers on every path.
            File.Move(temporary, output);
            return output;
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
            if (File.Exists(selected)) File.Delete(selected);
        }
    }
}
