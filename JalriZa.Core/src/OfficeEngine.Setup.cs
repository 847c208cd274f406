/*
 * Installs a per-architecture Office engine under a root directory and reports where its
 * executable is. Prepare holds an exclusive lock file and returns the existing executable if the
 * active.json receipt still matches the current catalog asset. Otherwise it checks free space,
 * gets the package, and has the installer extract it into a uniquely named .partial staging
 * folder. It then verifies the executable path, moves the folder into Installations and replaces
 * active.json. InstalledExecutable reads that receipt back and resolves the path through
 * Executable, which rejects reparse points along the way.
 */
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;

namespace JalriZa.Core;

/// <summary>
/// Persisted as active.json. Directory is a single folder name under Installations, and Executable
/// is a '/'-separated path relative to that folder.
/// </summary>
public sealed record OfficeEngineReceipt(string AssetID, string Sha256, string Directory, string Executable);

public sealed class OfficeEngineSetup
{
    private readonly IOfficeEnginePackageSource packages;
    private readonly IOfficeEngineInstaller installer;
    public string Root { get; }

    public OfficeEngineSetup(string? root = null, IOfficeEnginePackageSource? packages = null, IOfficeEngineInstaller? installer = null)
    {
        Root = root ?? Path.Combine(new LocalStore().SharedRoot, "OfficeEngine");
        this.packages = packages ?? new OfficeEnginePackages(Path.Combine(Root, "Downloads"));
        this.installer = installer ?? new WindowsOfficeEngineInstaller();
    }

    public static OfficeEngineAsset CurrentAsset() => OfficeEngineCatalog.Asset("windows", RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant());

    public string? InstalledExecutable()
    {
        try
        {
            var asset = CurrentAsset();
            var receipt = Path.Combine(Root, "active.json");
            // The 8192-byte cap is checked before the file is read, so an oversized receipt is
            // never loaded.
            if (!File.Exists(receipt) || new FileInfo(receipt).Length > 8192) return null;
            var item = JsonSerializer.Deserialize<OfficeEngineReceipt>(File.ReadAllBytes(receipt));
            // A receipt whose asset ID or hash differs from the current catalog counts as not
            // installed, so a catalog change leads to a fresh install. Directory must be one
            // segment beginning with the asset ID and '-'.
            if (item == null || item.AssetID != asset.Id || item.Sha256 != asset.Sha256 ||
                !item.Directory.StartsWith(asset.Id + "-", StringComparison.Ordinal) || !SafeRelative(item.Directory) || item.Directory.Contains('/'))
                return null;
            return Executable(Path.Combine(Root, "Installations", item.Directory), item.Executable);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Text.Json.JsonException or ArgumentException or InvalidDataException) { return null; }
    }

    /// <summary>
    /// Accepts only non-empty relative paths that use '/' as separator, with no backslash, colon,
    /// control character or empty, "." or ".." segment. For example, "a/b/c.com" passes, while
    /// "a//b" and "../x" fail.
    /// </summary>
    public static bool SafeRelative(string path) =>
        !string.IsNullOrEmpty(path) && !Path.IsPathRooted(path) && !path.Contains('\\') && !path.Contains(':') &&
        !path.Any(char.IsControl) && !path.Split('/').Any(x => x is "" or "." or "..");

    /// <summary>
    /// Walks the path one component at a time, so a junction or symlink at any level, including the
    /// base directory, yields null. It also returns null when the last component is a directory.
    /// </summary>
    private static string? Executable(string directory, string relative)
    {
        if (!SafeRelative(relative)) return null;
        var current = directory;
        if (!Directory.Exists(current) ||
            (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
            return null;
        foreach (var part in relative.Split('/'))
        {
            current = Path.Combine(current, part);
            if (!File.Exists(current) && !Directory.Exists(current)) return null;
            if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) return null;
        }
        return File.Exists(current) ? current : null;
    }

    public async Task<string> Prepare(Action<string, long, long>? progress = null, CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        var asset = CurrentAsset();
        Directory.CreateDirectory(Root);
        // One operation owns the root at a time. Losing this lock means another
        // process is installing, so do not return a guessed executable state.
        using FileStream busy = new(Path.Combine(Root, "install.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        var existing = InstalledExecutable(); if (existing != null) { progress?.Invoke("Office 排版引擎已就緒", 1, 1); return existing; }
        // 3L << 30 is 3,221,225,472 bytes (3 GiB), measured on the drive that holds the root.
        if (new DriveInfo(Path.GetPathRoot(Path.GetFullPath(Root))!).AvailableFreeSpace < (3L << 30))
            throw new IOException("準備 Office 引擎需要至少 3 GB 可用空間。");
        var package = await packages.Prepare(asset, progress, token);
        token.ThrowIfCancellationRequested();
        progress?.Invoke("正在準備本機排版引擎…", 0, 0);
        var installationsRoot = Path.Combine(Root, "Installations");
    // The GUID suffix gives each attempt its own folder. The asset ID prefix is what
    // InstalledExecutable later requires.
    var name = asset.Id + "-" + Guid.NewGuid();
        Directory.CreateDirectory(installationsRoot);
        var staging = Path.Combine(installationsRoot, name + ".partial");
        var destination = Path.Combine(installationsRoot, name);
        var receiptTemp = Path.Combine(Root, Guid.NewGuid() + ".partial");
        Directory.CreateDirectory(staging);
        // These flags drive the cleanup below. If the folder was moved but the receipt never
        // replaced, the moved installation is deleted. A leftover temporary receipt is removed in
        // every case.
        var moved = false; var activated = false;
        try
        {
            var relative = await installer.Extract(package, asset, staging, token);
            if (Executable(staging, relative) == null) throw new InvalidDataException("排版引擎未通過完整性檢查，尚未啟用。");
            token.ThrowIfCancellationRequested();
            Directory.Move(staging, destination); moved = true;
            await File.WriteAllBytesAsync(receiptTemp, JsonSerializer.SerializeToUtf8Bytes(
                new OfficeEngineReceipt(asset.Id, asset.Sha256, name, relative)), token);
            token.ThrowIfCancellationRequested();
            // Overwriting active.json is the step that makes the new installation current. Earlier
            // installation folders are left in place here.
            File.Move(receiptTemp, Path.Combine(Root, "active.json"), true); activated = true;
            progress?.Invoke("Office 排版引擎已就緒", 1, 1);
            return Path.Combine(destination, relative);
        }
        finally {
            if (File.Exists(receiptTemp)) File.Delete(receiptTemp);
            if (!activated && moved) Directory.Delete(destination, true);
        }
    }
}

public sealed class WindowsOfficeEngineInstaller : IOfficeEngineInstaller
{
    public async Task<string> Extract(string package, OfficeEngineAsset asset, string staging, CancellationToken token)
    {
        // msiexec runs from its fixed System32 path.
        // /norestart prevents a transactional package from sneaking in a reboot.
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("Windows 引擎需在 Windows 完成準備。");
        // "/a" performs an administrative extraction into TARGETDIR, and "/qn" suppresses UI. The
        // run is limited to five minutes.
        await ChildProcess.Run(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "msiexec.exe"), ["/a",
            Path.GetFullPath(package), "TARGETDIR=" + Path.GetFullPath(staging), "/qn", "/norestart"],
            "", TimeSpan.FromMinutes(5), token);
        // Skipping reparse points keeps the search inside staging. Taking two results is enough to
        // tell zero, one and several matches apart.
        var executables = Directory.EnumerateFiles(staging, "soffice.com",
            new EnumerationOptions { RecurseSubdirectories = true, AttributesToSkip = FileAttributes.ReparsePoint, IgnoreInaccessible = false })
            .Where(x => Path.GetFileName(Path.GetDirectoryName(x)) == "program").Take(2).ToArray();
        if (executables.Length != 1) throw new InvalidDataException("官方套件未產生唯一排版引擎，尚未啟用。");
        // The version probe uses a throwaway profile inside staging. It is deleted in the finally
        // block so it never ships with the installation.
        var profile = Path.Combine(staging, "probe-profile");
        try {
            var version = await ChildProcess.Run(executables[0], ["-env:UserInstallation=" + new Uri(profile + Path.DirectorySeparatorChar).AbsoluteUri,
                "--headless", "--version"], "", TimeSpan.FromSeconds(30), token);
            // The version must be followed by '.' or a space, so "7.6" matches "7.6.4" but not
            // "7.60".
            if (!version.Contains("LibreOffice " + asset.Version + ".", StringComparison.Ordinal) &&
                !version.Contains("LibreOffice " + asset.Version + " ", StringComparison.Ordinal))
                throw new InvalidDataException("Office 引擎版本與下載清單不符。");
        } finally { if (Directory.Exists(profile)) Directory.Delete(profile, true); }
        // Backslashes become '/' so the result passes SafeRelative and Executable on later reads.
        return Path.GetRelativePath(staging, executables[0]).Replace('\\', '/');
    }
}
