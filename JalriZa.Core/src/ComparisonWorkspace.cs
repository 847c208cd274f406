/*
 * Creates a private, uniquely named temporary directory under a parent and deletes it only once
 * the workspace is disposed and no Run call is still active. Run counts active work under a lock,
 * and Dispose marks the workspace closed. Whichever of them ends last reaches Finish, which
 * deletes the directory once and completes Completion. Completion faults instead if an IOException
 * escaped a Run or the directory became a reparse point.
 */
namespace JalriZa.Core;

/// <summary>一次比較的私有工作區；關閉視窗不刪除使用中檔案。</summary>
public sealed class ComparisonWorkspace : IDisposable
{
    public string Root { get; }
    readonly object gate = new();
    /// <summary>
    /// RunContinuationsAsynchronously keeps awaiters of Completion from running inline while Finish
    /// still holds the gate lock.
    /// </summary>
    readonly TaskCompletionSource completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
    public Task Completion => completion.Task;
    int active;
    bool closed, cleanupSafe = true;
    bool finished;

    public ComparisonWorkspace(string parent)
    {
        Directory.CreateDirectory(parent);
        if (File.GetAttributes(parent).HasFlag(FileAttributes.ReparsePoint)) throw new IOException("比較暫存目錄不可使用連結。");
        Root = Path.Combine(parent, "comparison-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Root);
        // Restricts the directory to its owner (mode 0700) on non-Windows systems.
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(Root, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }
    public async Task<T> Run<T>(Func<Task<T>> action)
    {
        lock (gate)
        {
            if (closed) throw new ObjectDisposedException(nameof(ComparisonWorkspace));
            active++;
        }
        // An IOException from any action marks cleanup unsafe for good, so the directory is kept.
        // Other exceptions leave cleanup allowed.
        try { return await action(); }
        catch (IOException) { lock(gate) cleanupSafe = false; throw; }
        finally { lock (gate) { active--; Finish(); } }
    }
    public void Dispose()
    {
        lock (gate) { closed = true; Finish(); }
    }
    void Finish()
    {
        // For example, Dispose with two runs active does nothing here until the second run's
        // finally brings active to 0. The finished flag then stops any later deletion attempt.
        if (!closed || active != 0 || finished) return;
        finished = true;
        try
        {
            // 取消或失敗時可能仍有相依 worker 寫入工作區；只有確認所有 worker
            // 完整結束時才可刪除，否則保留可稽核的私有檔案。
            if (!cleanupSafe) throw new IOException("比較工作未能確認完整結束，已保留本次私有暫存，未刪除原文件。");
            if (Directory.Exists(Root))
            {
                if (File.GetAttributes(Root).HasFlag(FileAttributes.ReparsePoint)) throw new IOException("比較暫存目錄已變更，未清理。");
                Directory.Delete(Root, true);
            }
            completion.TrySetResult();
        }
        catch (Exception ex) { completion.TrySetException(ex); }
    }
}
