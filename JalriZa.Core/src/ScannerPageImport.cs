/*
 * Imports scanned pages through the worker process, one request per page. It checks each page's
 * location first, reports progress, and passes the path the worker returns to add.
 */
namespace JalriZa.Core;

public static class ScannerPageImport
{
    public static async Task Save(WorkerClient worker, IReadOnlyList<string> pages,
        string scratch, string folder, int room, CancellationToken token,
        Action<string> add, Action<int, int> progress)
    {
        if (pages.Count == 0)
            throw new InvalidDataException("未收到掃描頁，請檢查紙張與進紙來源。");
        // Each page must sit directly in this folder, compared case-insensitively on Windows. A
        // reparse point is refused.
        var directory = Path.GetFullPath(scratch);
        var output = Path.Combine(folder, "掃描原文.png");
        for (var index = 0; index < pages.Count; index++)
        {
            token.ThrowIfCancellationRequested();
            // room is the number of entries that still fit. With room 3 and five pages, the first
            // three are saved and added, and index 3 throws.
            if (index >= room)
                throw new InvalidDataException("已達清單上限，請另開一批並重掃剩餘頁面。");
            var page = Path.GetFullPath(pages[index]);
            if (!string.Equals(directory, Path.GetDirectoryName(page),
                    OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase
                    : StringComparison.Ordinal)
                || (File.GetAttributes(page) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("掃描器傳回的檔案位置有誤，已停止匯入。");
            // Progress is one-based, so the first page reports (1, pages.Count) before its request
            // is sent.
            progress(index + 1, pages.Count);
            // Every request names the same output file in folder, and what gets added is the path
            // the worker returns.
            var saved = await worker.Request<string>(new WorkerRequest("save-scanner-page",
                page, 0, null, output, null, 1600, null, null, null, null, null, null, null,
                null, null, false, null, null, null, null, null, null, null, null, null,
                false, null, null, null, null, null, null, null, null, null, null, null,
                null, null, null, null, null, null, null, null, false, null, null, null,
                null, null, null, null, null, null, true, null, null, null, null, null,
                null, null, null, null, null, null, null, false), default, null, null, null);
            add(saved);
        }
    }
}
