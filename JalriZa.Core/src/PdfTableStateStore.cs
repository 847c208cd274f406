namespace JalriZa.Core;

/// <summary>
/// The generation of a document's PDF table drafts and search records. Restarting the document
/// begins a new generation, so drafts and records of an older one read as absent and cannot be
/// saved over the fresh state. A document never restarted has the null generation.
/// </summary>
public sealed class PdfTableStateStore(LocalStore store)
{
    private string FilePath(string fingerprint)
    {
        if (!PageTransferSnapshot.HashValid(fingerprint)) throw new InvalidDataException("PDF草稿識別無效。");
        var directory = Path.Combine(store.Root, "PDFTableState");
        var path = Path.Combine(directory, fingerprint + ".json");
        store.Workspace?.RequirePath(path, false);
        foreach (var item in new[] { directory, path })
            if (new FileInfo(item).LinkTarget is not null || new DirectoryInfo(item).LinkTarget is not null)
                throw new IOException("PDF草稿不可使用連結。");
        return path;
    }

    public static bool Valid(string? generation) =>
        generation is null || (Guid.TryParseExact(generation, "N", out var value) && value.ToString("N") == generation);

    /// <summary>Runs the operation while this document's table state is locked.</summary>
    public T Access<T>(string fingerprint, Func<T> operation)
    {
        var path = FilePath(fingerprint);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var held = LocalStore.ShortLock(path + ".lock");
        return operation();
    }

    public string? GenerationUnlocked(string fingerprint)
    {
        var path = FilePath(fingerprint);
        if (!File.Exists(path)) return null;
        var generation = Json.Decode<string>(File.ReadAllText(path));
        return Valid(generation) ? generation : throw new InvalidDataException("PDF表格狀態無效。");
    }

    public void RequireUnlocked(string fingerprint, string? generation)
    {
        if (generation != GenerationUnlocked(fingerprint))
            throw new IOException("文件已重新開始，PDF表格草稿已失效，請重新開啟。");
    }

    /// <summary>RequireUnlocked under the lock.</summary>
    public void RequireCurrent(string fingerprint, string? generation) =>
        Access(fingerprint, () => { RequireUnlocked(fingerprint, generation); return true; });

    /// <summary>Starts a new generation, then runs the reset, both under the lock.</summary>
    public void Resetting(string fingerprint, Action reset) => Access(fingerprint, () =>
    {
        LocalStore.Write(FilePath(fingerprint), Guid.NewGuid().ToString("N"));
        reset();
        return true;
    });
}

/// <summary>Per-page table search records, kept so a search can resume and retry failed pages.</summary>
public sealed class PdfTableSearchStore(LocalStore store)
{
    public PdfTableStateStore State => new(store);

    /// <summary>Refuses a source path outside the workspace or reached through a link.</summary>
    public void RequireSource(string path)
    {
        store.Workspace?.RequirePath(path, false);
        if (new FileInfo(path).LinkTarget is not null) throw new IOException("PDF表格來源不可使用連結。");
    }

    private string FilePath(NativePdfTableSelection request)
    {
        request.Validate();
        var path = Path.Combine(store.Root, "PDFTableSearch", request.Fingerprint, request.Page + ".json");
        RequireSource(path);
        return path;
    }

    /// <summary>The stored entry of the requested page in the current generation, or null.</summary>
    public PdfTableSearchEntry? Read(NativePdfTableSelection request, int pageCount) =>
        State.Access(request.Fingerprint, () => ReadUnlocked(request, pageCount));

    private PdfTableSearchEntry? ReadUnlocked(NativePdfTableSelection request, int pageCount)
    {
        var path = FilePath(request);
        if (!File.Exists(path)) return null;
        if (new FileInfo(path).Length > 1048576) throw new InvalidDataException("表格搜尋紀錄過大。");
        var entry = Json.Decode<PdfTableSearchEntry>(File.ReadAllText(path));
        entry.Validate(request, pageCount);
        return entry.Generation == State.GenerationUnlocked(request.Fingerprint) ? entry : null;
    }

    /// <summary>Stores the entry in the current generation and returns it as stored.</summary>
    public PdfTableSearchEntry Save(NativePdfTableSelection request, int pageCount, PdfTableCandidatePage? result) =>
        State.Access(request.Fingerprint, () =>
        {
            var entry = new PdfTableSearchEntry(request.Fingerprint, request.Page, pageCount, result, 2,
                State.GenerationUnlocked(request.Fingerprint));
            entry.Validate(request, pageCount);
            var path = FilePath(request);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            LocalStore.Write(path, entry);
            return entry;
        });
}

public sealed record PdfTableSearchResult(string Fingerprint, int PageCount, PdfTableSearchEntry[] Entries, int[] ExcludedPages);

/// <summary>Searches every page of a PDF for table candidates, saving each page as it finishes.</summary>
public static class PdfTableSearch
{
    /// <summary>
    /// Pages with a stored entry are reused, except failed ones when retryFailed is set; a page
    /// whose search fails is stored as failed and the search goes on. Excluded pages are skipped.
    /// </summary>
    public static async Task<PdfTableSearchResult> Run(string source, string fingerprint, int pageCount,
        PdfTableSearchStore store, Func<NativePdfTableSelection, CancellationToken, Task<PdfTableCandidatePage>> search,
        Action<int, int, PdfTableSearchEntry?, bool>? progress, int[]? excluded, bool retryFailed,
        CancellationToken token)
    {
        if (pageCount is < 1 or > 5000) throw new InvalidDataException("表格搜尋頁數不符。");
        var skipped = (excluded ?? []).Distinct().Order().ToArray();
        List<PdfTableSearchEntry> entries = [];
        for (int page = 0; page < pageCount; page++)
        {
            token.ThrowIfCancellationRequested();
            if (skipped.Contains(page)) { progress?.Invoke(page + 1, pageCount, null, false); continue; }
            var request = new NativePdfTableSelection(fingerprint, page);
            var entry = store.Read(request, pageCount);
            bool reused = entry is not null && !(entry.Failed && retryFailed);
            if (!reused)
            {
                PdfTableCandidatePage? result;
                try { result = await search(request, token); result.Validate(request); }
                catch (Exception) when (!token.IsCancellationRequested) { result = null; }
                entry = store.Save(request, pageCount, result);
            }
            entries.Add(entry!);
            progress?.Invoke(page + 1, pageCount, entry, reused);
        }
        return new(fingerprint, pageCount, [.. entries], skipped);
    }
}
