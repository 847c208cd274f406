/*
 * Reports the installed state by reading a small JSON update receipt in the per-user install
 * folder and checking its version against the installed executable's file version. Inspect returns
 * installing while setup runs, then reads under a shared InstallLease; any failure yields unknown.
 * MarkPending writes a not_completed receipt to a temporary file that is then moved over the
 * receipt.
 */
namespace JalriZa.Core;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Text.Json;
public record InstallationStatus(string Status, bool Installed, string? Version = null, bool BackupRetained = false, bool RebootRequired = false, bool SafeToDeleteOld = false) {
    public static string DirectoryPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "JalriZa");
    public static InstallationStatus Inspect() {
        if (InstallLease.SetupRunning()) return new("installing", false);
        try {
            using var _ = new InstallLease();
            // Any architecture other than Arm64 uses the app-x64 folder.
            string architecture = RuntimeInformation.OSArchitecture == Architecture.Arm64 ? "arm64" : "x64";
            string executable = Path.Combine(DirectoryPath, "app-" + architecture, "JalriZa.App.exe");
            string receipt = Path.Combine(DirectoryPath, "update-result.json");
            return Read(receipt,()=>FileVersionInfo.GetVersionInfo(executable).FileVersion);
        } catch { return new("unknown", false); }
    }
    public static InstallationStatus Read(string receipt, Func<string?> installedFileVersion) {
        try {
            var info = new FileInfo(receipt);
            // Missing receipts, receipts over 4096 bytes and links are treated as unknown before
            // any parsing.
            if (!info.Exists || info.Length > 4096 || info.LinkTarget is not null) return new("unknown", false);
            using var document = JsonDocument.Parse(File.ReadAllBytes(receipt));
            var root = document.RootElement; string? status = root.GetProperty("status").GetString(); string? version = root.GetProperty("version").GetString();
            // Only three dot-separated groups of one to five digits pass, for example 1.2.3.
            if (version is null || !Regex.IsMatch(version, @"\A[0-9]{1,5}\.[0-9]{1,5}\.[0-9]{1,5}\z")) return new("unknown", false);
            if (status is "failed" or "not_completed") return new(status, false, version);
            if (status != "installed") return new("unknown", false,version);
            // Each flag is set only when its JSON value is literally true; absent or other values
            // give false.
            bool backup = root.TryGetProperty("backupRetained", out var retained) && retained.ValueKind == JsonValueKind.True;
            bool reboot = root.TryGetProperty("rebootRequired", out var required) && required.ValueKind == JsonValueKind.True;
            // The receipt version gets ".0" appended, so 1.2.3 equals a file version of 1.2.3.0.
            // An unparsable or different file version gives unknown but keeps the receipt version.
            return !System.Version.TryParse(installedFileVersion(), out var installed) || installed!=System.Version.Parse(version+".0")?new("unknown",false,version):new("installed", true, version, backup, reboot);
        } catch { return new("unknown", false); }
    }
    public static void MarkPending(string version) {
        Directory.CreateDirectory(DirectoryPath);
        if ((File.GetAttributes(DirectoryPath)&FileAttributes.ReparsePoint)!=0) throw new IOException("更新安裝目錄不可使用連結。");
        string attempt = Path.Combine(DirectoryPath,"update-result-"+Guid.NewGuid().ToString("N")+".tmp");
        // The Move overwrites any existing receipt. If writing or moving fails, the finally block
        // deletes the leftover temporary file.
        try { File.WriteAllText(attempt,Json.Encode(new{status="not_completed",version})); File.Move(attempt,Path.Combine(DirectoryPath,"update-result.json"),true); }
        finally { if (File.Exists(attempt)) File.Delete(attempt); }
    }
}
