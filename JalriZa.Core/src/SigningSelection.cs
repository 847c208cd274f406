/*
 * Keeps a chosen PDF open for shared reading from selection until disposal, so other processes
 * cannot write to it in between. Open checks extension, reparse point, size, SHA-256 and the
 * inspect callback; CopyTo later copies from that same handle and re-hashes the copy.
 */
using System.Security.Cryptography;

namespace JalriZa.Core;

/// <summary>記住使用者在開啟對話方塊時選定的同一個 PDF 檔案與內容。</summary>
public sealed class SigningSelection : IDisposable
{
    /// <summary>
    /// Also caps stored files in SigningRequestStore.VerifiedFile.
    /// </summary>
    public const int Limit = 64 * 1024 * 1024;

    readonly FileStream stream;

    public string Path => stream.Name;
    public SigningDocument Document { get; }
    SigningSelection(FileStream stream, SigningDocument document)
    {
        this.stream = stream;
        Document = document;
    }

    /// <summary>以共享讀取方式鎖住選定檔案，避免檢查與入列之間被替換。</summary>
    public static async Task<SigningSelection> Open(
        string path, Func<string, Task<DocumentInfo>> inspect)
    {
        if (!System.IO.Path.GetExtension(path).Equals(".pdf",
            StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("請選擇 PDF。");
        SigningRequestStore.CheckPath(path);
        var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.Read, 64 * 1024, true);
        // On any failure the handle is closed before rethrowing; on success it passes to the new
        // instance.
        try
        {
            if (stream.Length is < 1 or > Limit)
                throw new InvalidDataException("每份送簽文件上限為 64 MB。");
            // Hashing reads from the held handle and leaves Position at the end; inspect gets only
            // the path.
            var hash = Convert.ToHexStringLower(await SHA256.HashDataAsync(stream));
            var metrics = await inspect(path);
            if (metrics.Kind != "pdf" || metrics.Pages < 1)
                throw new InvalidDataException("請選擇可開啟的 PDF。");
            return new SigningSelection(stream,
                new(System.IO.Path.GetFileName(path), hash, metrics.Pages));
        }
        catch { stream.Dispose(); throw; }
    }

    /// <summary>決定後才複製自身鎖住的位元組，再確認與所顯示內容一致。</summary>
    internal async Task CopyTo(string path)
    {
        // Rewinds because hashing in Open left the position at the end.
        stream.Position = 0;
        // CreateNew throws if the destination already exists.
        using (var dest = new FileStream(path, FileMode.CreateNew, FileAccess.Write,
            FileShare.None, 64 * 1024, FileOptions.Asynchronous))
        { await stream.CopyToAsync(dest); dest.Flush(true); }
        // Compares the written copy with the fingerprint computed at selection.
        if (await LocalStore.Fingerprint(path) != Document.Fingerprint)
            throw new IOException("文件已變更，請重新選檔。");
    }
    public void Dispose() => stream.Dispose();
}
