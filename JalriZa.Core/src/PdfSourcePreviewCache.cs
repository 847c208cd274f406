namespace JalriZa.Core;

/// <summary>
/// An app-owned PDF path for one source-edit preview. A lock file beside it is held open while the
/// copy is in use, so RecoverAbandoned can tell a live preview from one left by a closed window.
/// </summary>
public sealed class PdfSourcePreviewCache : IDisposable
{
    private readonly FileStream held;
    public string Path { get; }

    private PdfSourcePreviewCache(string path, FileStream held) { Path = path; this.held = held; }

    private static string Folder(LocalStore store)
    {
        var folder = System.IO.Path.Combine(store.Root, "PDFSourcePreviews");
        store.Workspace?.RequirePath(folder, false);
        if (new DirectoryInfo(folder).LinkTarget is not null) throw new IOException("預覽檔不可使用連結。");
        return folder;
    }

    public static PdfSourcePreviewCache Create(LocalStore store)
    {
        var folder = Folder(store);
        Directory.CreateDirectory(folder);
        var path = System.IO.Path.Combine(folder, Guid.NewGuid().ToString("N") + ".pdf");
        return new(path, new FileStream(path + ".lock", FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None));
    }

    public void Dispose()
    {
        held.Dispose();
        File.Delete(Path);
        File.Delete(Path + ".lock");
    }

    /// <summary>Deletes up to limit previews whose owner is gone; previews still locked are in use.</summary>
    public static PdfPreviewRecovery RecoverAbandoned(LocalStore store, int limit)
    {
        var folder = Folder(store);
        if (!Directory.Exists(folder)) return new(0, 0, 0);
        var files = Directory.GetFiles(folder, "*.pdf");
        int removed = 0, inUse = 0;
        foreach (var path in files.Take(limit))
        {
            try
            {
                using (new FileStream(path + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
                    File.Delete(path);
                File.Delete(path + ".lock");
                removed++;
            }
            catch (IOException) { inUse++; }
        }
        return new(removed, inUse, files.Length - removed - inUse, files.Length > limit);
    }
}
