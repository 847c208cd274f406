/*
 * Gives one process exclusive use of a document's work data by holding an unshared lock file,
 * named after the document's fingerprint, under the store root. DocumentWorkLease opens that file
 * when it is constructed. Access runs each operation under an internal lock and counts it, so a
 * Dispose called from inside an operation only closes the file when the outermost operation
 * returns. DocumentWorkScope either borrows a lease or creates and owns one, then builds a
 * LocalStore bound to that lease.
 */
namespace JalriZa.Core;

public sealed class DocumentWorkBusyException : IOException
{
    public DocumentWorkBusyException() : base("這份文件正在另一個視窗或 CLI 中處理。請先暫停或等待完成，再重試；已保存的決定不會被覆蓋。") { }
}

public sealed class DocumentWorkLease : IDisposable
{
    private readonly string root;
    private readonly string fingerprint;
    private readonly object gate = new();
    private FileStream held;
    private bool closing;
    private int transactions;

    public DocumentWorkLease(string root, string fingerprint)
    {
        // The fingerprint must be exactly 64 hex digits. It is lowercased so the lock file name is
        // the same whatever case callers pass.
        if (fingerprint.Length != 64 || !fingerprint.All(Uri.IsHexDigit)) throw new InvalidDataException("文件識別碼無效。");
        this.root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        this.fingerprint = fingerprint.ToLowerInvariant();
        var directory = Path.Combine(this.root, "DocumentWork");
        Directory.CreateDirectory(directory);
        if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0) throw new IOException("文件工作鎖不可使用連結。");
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(directory,
            UnixFileMode.UserExecute | UnixFileMode.UserWrite | UnixFileMode.UserRead);
        var path = Path.Combine(directory, this.fingerprint + ".lock");
        if (new FileInfo(path).LinkTarget is not null) throw new IOException("文件工作鎖不可使用連結。");
        // FileShare.None makes any second opener fail with an IOException, which is reported as
        // busy.
        try { held = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
        catch (IOException) { throw new DocumentWorkBusyException(); }
        // If restricting the file mode fails, the stream is released so the lock is not left held.
        try { if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(path, UnixFileMode.UserWrite | UnixFileMode.UserRead); }
        catch { held.Dispose(); held = null; throw; }
    }

    internal bool Matches(string directory, string hash)
        => StringComparer.OrdinalIgnoreCase.Equals(hash, fingerprint)
            && string.Equals(root, Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory)),
                OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);

    public T Access<T>(string directory, string hash, Func<T> operation)
    {
        lock (gate)
        {
            // Refuses work after Dispose, or for another fingerprint or root. The root comparison
            // ignores case only on Windows.
            if (closing || held is null || !StringComparer.OrdinalIgnoreCase.Equals(hash, fingerprint)
                || !string.Equals(root, Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory)),
                    OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
                throw new IOException("文件工作已結束或識別不符，未保存過期結果。");
            ++transactions;
            // If Dispose ran inside the operation, closing is already set, but the file stays open
            // until the count returns to zero here.
            try { return operation(); } finally { --transactions; FinishClose(); }
        }
    }

    private void FinishClose()
    { if (closing && transactions == 0) { held?.Dispose(); held = null; } }
    public void Dispose() { lock (gate) { closing = true; FinishClose(); } }
}

public sealed class DocumentWorkScope : IDisposable
{
    private readonly bool owns;
    public DocumentWorkLease Lease { get; }
    public LocalStore Store { get; }
    /// <summary>The fingerprint the work was begun for.</summary>
    public string Hash { get; }
    internal DocumentWorkScope(LocalStore store, string fingerprint, DocumentWorkLease lease)
    {
        Hash = fingerprint;
        owns = lease is null; Lease = lease ?? new DocumentWorkLease(store.Root, fingerprint);
        // This probe throws if a supplied lease belongs to another root or fingerprint. A lease
        // this scope created is released before the exception is rethrown.
        try { Lease.Access(store.Root, fingerprint, () => true);
            Store = new LocalStore(store.Root, Lease, store.SharedRoot, store.Workspace?.Root); }
        catch { if (owns) Lease.Dispose(); throw; }
    }
    public void Dispose() { if (owns) Lease.Dispose(); }
}
