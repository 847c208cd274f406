/*
 * Holds an open handle on an activity lock file in a per-user runtime folder, refusing to start
 * while a named setup mutex exists, which is only checked on Windows. Exclusive leases share
 * nothing; others allow shared read-write. Dispose releases the handle and can be called more than
 * once.
 */
namespace JalriZa.Core;
using System.IO;
public sealed class InstallLease:IDisposable {
    public static string Root=>Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"JalriZaRuntime");
    public static bool SetupRunning(){
        if (!OperatingSystem.IsWindows()) return false;
        if (!System.Threading.Mutex.TryOpenExisting(@"Local\Speed.JalriZa.Setup", out var setup)) return false;
        setup.Dispose(); return true;
    }
    FileStream? handle;
    public InstallLease(bool exclusive=false,string? root=null) {
        bool setup=root is null && SetupRunning(); if (setup) throw new IOException("JalriZa 安裝程序仍在執行，請稍後重試。");
        bool setupCaller=root is null;
        root ??= Root; Directory.CreateDirectory(root); if ((File.GetAttributes(root)&FileAttributes.ReparsePoint)!=0) throw new IOException("更新鎖定目錄不可使用連結。");
        string value=Path.Combine(root,"activity.lock");if(File.Exists(value)&&new FileInfo(value).LinkTarget is not null) throw new IOException("更新鎖定檔不可使用連結。");
        handle=new FileStream(value,FileMode.OpenOrCreate,FileAccess.ReadWrite,exclusive?FileShare.None:FileShare.ReadWrite);
        // Rechecked after opening so that a setup starting between the first check and the open is
        // still refused, with the handle released before throwing.
        if(setupCaller && SetupRunning()){Dispose();throw new IOException("安裝程序已啟動，請稍後重試。");}}
    public void Dispose() { handle?.Dispose(); handle = null; }
}
