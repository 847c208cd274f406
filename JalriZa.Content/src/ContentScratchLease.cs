/*
 * Validates up to two lease files named by environment variables, opens and locks each one, and
 * keeps their streams open until Dispose. After a work lease is held, it creates a ready marker
 * file in the work lease's parent directory. ReadOfficePreview depends on that state: it reads a
 * PDF from the recorded work directory only if JALRIZA_JOB_TEMP names that same directory. Every
 * validation failure is reported as the one IOException built by Invalid.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

internal sealed class ContentScratchLease : IDisposable
{
    [DllImport("libSystem.B.dylib", SetLastError = true)] private static extern int open(string path, int flags);
    [DllImport("libSystem.B.dylib", SetLastError = true)] private static extern int flock(int fd, int operation);
    [DllImport("libSystem.B.dylib")] private static extern int close(int fd);

    /// <summary>
    /// Streams for the lease files that passed every check. Closing one closes its descriptor,
    /// which releases the flock taken on it.
    /// </summary>
    private readonly List<FileStream> held = [];
    /// <summary>
    /// Set only by Hold for the "work" kind. While it is null, ReadOfficePreview refuses to run.
    /// </summary>
    private string? workDirectory;

    public static ContentScratchLease Acquire()
    {
        if (!OperatingSystem.IsMacOS()) throw new PlatformNotSupportedException();
        var result = new ContentScratchLease();
        try
        {
            var work = Environment.GetEnvironmentVariable("JALRIZA_CONTENT_WORK_LEASE");
            var export = Environment.GetEnvironmentVariable("JALRIZA_CONTENT_EXPORT_LEASE");
            // With neither variable set, the lease is empty and holds nothing. An export lease
            // without a work lease is rejected.
            if (work is null)
            {
                if (export is not null) throw Invalid();
                return result;
            }
            result.Hold(work, "work");
            if (export is not null) result.Hold(export, "export");
            var ready = Path.Combine(Path.GetDirectoryName(work)!, ".worker-ready");
            // CreateNew makes a leftover marker an error. That IOException reaches the catch
            // below, which releases the leases already held.
            using var stream = new FileStream(ready, new FileStreamOptions
            {
                Mode = FileMode.CreateNew,
                Access = FileAccess.Write,
                Share = FileShare.Read,
                UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite
            });
            stream.WriteByte(1);
            stream.Flush(true);
            return result;
        }
        catch
        {
            result.Dispose();
            throw;
        }
    }

    private void Hold(string path, string kind)
    {
        if (!Path.IsPathFullyQualified(path) || Path.GetFileName(path) != ".content-lease.json") throw Invalid();
        var directory = Path.GetDirectoryName(path)!;
        const string prefix = ".jalriza-content-";
        var name = Path.GetFileName(directory);
        // The directory name must be the prefix, the kind, a dash, then an upper-case "D" GUID. A
        // lower-case GUID parses, but it fails the upper-case round-trip comparison.
        if (!name.StartsWith(prefix + kind + "-", StringComparison.Ordinal) || !Guid.TryParseExact(name[(prefix.Length + kind.Length + 1)..], "D", out var nonce) || nonce.ToString("D").ToUpperInvariant() != name[(prefix.Length + kind.Length + 1)..]) throw Invalid();
        var descriptor = open(path, 0x20000000 | 0x01000000 | 0x4);
        if (descriptor < 0) throw Invalid();
        // No SafeFileHandle owns the raw descriptor yet, so it has to be closed here by hand.
        if (flock(descriptor, 4 | 1) != 0) { close(descriptor); throw Invalid(); }
        var handle = new SafeFileHandle(descriptor, true);
        FileStream stream;
        try { stream = new FileStream(handle, FileAccess.Read); } catch { handle.Dispose(); throw; }
        try
        {
            // The 1 to 1024 byte bound is checked before the file is parsed.
            if (stream.Length < 1 || stream.Length > 1024) throw Invalid();
            using var document = System.Text.Json.JsonDocument.Parse(stream);
            var root = document.RootElement;
            // The file must contain version 1, a kind matching the argument, and a nonce equal to
            // the directory's GUID suffix. A missing property makes GetProperty throw.
            if (root.GetProperty("version").GetInt32() != 1 ||
                root.GetProperty("kind").GetString() != kind ||
                root.GetProperty("nonce").GetString() != name[(prefix.Length + kind.Length + 1)..])
                throw Invalid();
            // The stream is kept only after every check passes. Otherwise the catch disposes it.
            held.Add(stream);
            if (kind == "work") workDirectory = directory;
        }
        catch
        {
            stream.Dispose();
            throw;
        }
    }

    public byte[] ReadOfficePreview()
    {
        if (workDirectory is null || held.Count == 0 || Environment.GetEnvironmentVariable("JALRIZA_JOB_TEMP") != workDirectory) throw Invalid();
        var preview = Path.Combine(workDirectory, ".office-preview.pdf");
        var descriptor = open(preview, 0x20000000 | 0x01000000 | 0x4);
        if (descriptor < 0) throw Invalid();
        using var handle = new SafeFileHandle(descriptor, true);
        using var stream = new FileStream(handle, FileAccess.Read);
        // Files up to 128 MiB are accepted. The checked cast keeps the array length within int
        // range.
        if (stream.Length < 1 || stream.Length > 128L * 1024 * 1024) throw Invalid();
        var bytes = new byte[checked((int)stream.Length)];
        stream.ReadExactly(bytes);
        // A byte left after ReadExactly means the file grew after Length was read.
        if (stream.ReadByte() != -1) throw Invalid();
        return bytes;
    }

    private static IOException Invalid() => new("PDF暫存工作鎖無效或已被回收，未處理文件。");
    /// <summary>
    /// The list is cleared, so a second Dispose does nothing.
    /// </summary>
    public void Dispose() { foreach (var stream in held) stream.Dispose(); held.Clear(); }
}
