/*
 * Checks, without changing anything, whether the current Windows machine meets the preconditions
 * for a BitLocker-backed vault. Inspect uses the injected environment or the Native one, which
 * runs a read-only PowerShell probe that prints a compact JSON report, and passes that text to
 * Assess. Assess validates the report's exact shape, then maps it to a state and message through a
 * fixed order of checks. Every returned result carries false and true in the same two positions,
 * and expected probe failures become a "probe-unavailable" result instead of an exception.
 */
using System.ComponentModel;
using System.Text;
using System.Text.Json;

namespace JalriZa.Core;

public sealed class WindowsVaultSupport(IWindowsVaultEnvironment? environment = null)
{
    /// <summary>
    /// Assess requires the report's "commands" object to contain exactly these ten names, no more
    /// and no fewer.
    /// </summary>
    private static readonly string[] Required = ["Get-BitLockerVolume", "Enable-BitLocker", "Unlock-BitLocker", "Lock-BitLocker", "Get-DiskImage", "Mount-DiskImage", "Dismount-DiskImage", "Get-Disk", "Get-Partition", "Get-Volume"];
    private const string Requirements = "Windows 10 2004／Windows 11 的 Pro、Enterprise 或 Education；內建 BitLocker 與磁碟管理元件。未來掛載需使用者同意管理員權限。一般遮蔽功能不受影響。";
    public async Task<WindowsVaultSupportResult> Inspect(CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        // A null constructor argument means the real machine is probed, while tests can supply
        // their own environment.
        var env = environment ?? new Native();
        // On non-Windows no process is started, and version, sku, elevated and missing are all
        // null.
        if (!env.IsWindows) return new WindowsVaultSupportResult("unsupported-platform", "此檢查僅適用 Windows；未啟動任何磁碟或加密工具。", Requirements, false, true, null, null, null, null);
        // The second cancellation check makes a probe that finishes after cancellation throw
        // instead of returning. A cancellation exception is rethrown only when this token was
        // cancelled. Other listed exceptions, including timeouts and the malformed-report
        // exceptions from Assess, yield probe-unavailable.
        try { var raw = await env.Read(token); token.ThrowIfCancellationRequested(); return Assess(raw); }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
        catch (Exception ex) when (ex is IOException or InvalidDataException or InvalidOperationException or Win32Exception or System.Security.SecurityException or JsonException or TimeoutException or OperationCanceledException or ArgumentException or FormatException)
        { return new WindowsVaultSupportResult("probe-unavailable", "無法完成唯讀環境檢查。可能受公司原則、工具權限或逾時影響；沒有變更加密或磁碟設定。", Requirements, false, true, null, null, null, null); }
    }

    public static WindowsVaultSupportResult Assess(string raw)
    {
        // Rejects oversized input before parsing, using the same 32768 limit that Native passes to
        // ChildProcess.Run.
        if (raw.Length > 32768) throw new InvalidDataException("環境回應過大。");
        using var document = JsonDocument.Parse(raw, new JsonDocumentOptions { MaxDepth = 8 });
        var root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object) throw new InvalidDataException("環境回應格式錯誤。");
        var names = root.EnumerateObject().Select(p => p.Name).ToArray();
        string[] required = ["schema", "version", "sku", "elevated", "commands"];
        // The root must have exactly these five property names, with no duplicates, and schema
        // must be the number 1.
        if (names.Length != required.Length || names.Distinct().Count() != names.Length || names.Except(required).Any() || root.GetProperty("schema").GetInt32() != 1) throw new InvalidDataException("環境回應版本無效。");
        var version = root.GetProperty("version").GetString();
        // Only digits and dots are allowed, and a build part is required: "10.0" parses with Build
        // -1 and is rejected.
        if (version is null || version.Length > 32 || version.Any(c => (c < '0' || c > '9') && c != '.') || !Version.TryParse(version, out var parsed) || parsed.Build < 0) throw new InvalidDataException("系統版本無效。");
        var sku = root.GetProperty("sku").GetInt32();
        var elevated = root.GetProperty("elevated").GetBoolean();
        if (sku is < 0 or > 10000) throw new InvalidDataException("系統版本類型無效。");
        var commands = root.GetProperty("commands");
        if (commands.ValueKind != JsonValueKind.Object) throw new InvalidDataException("工具清單無效。");
        var commandProperties = commands.EnumerateObject().ToArray();
        // Each command value must be a JSON boolean, so the GetBoolean calls below cannot throw.
        if (commandProperties.Length != Required.Length || commandProperties.Select(p => p.Name).Distinct().Count() != commandProperties.Length || commandProperties.Any(p => !Required.Contains(p.Name) || p.Value.ValueKind is not JsonValueKind.True and not JsonValueKind.False)) throw new InvalidDataException("工具清單不完整。");
        // Lists the commands reported as false, in Required's order.
        var missing = Required.Where(name => !commands.GetProperty(name).GetBoolean()).ToArray();
        WindowsVaultSupportResult Result(string state, string message) => new(state, message, Requirements, false, true, version, sku, elevated, missing);
        // Checks run in order and the first match wins. For example, "10.0.19045" passes (Major
        // 10, Build 19045 ≥ 19041), while "10.0.18363" gives unsupported-version whatever the sku
        // is.
        if (parsed.Major < 10 || (parsed.Major == 10 && parsed.Build < 19041)) return Result("unsupported-version", "此 Windows 版本低於目前桌面程式的最低需求。");
        if (sku is 98 or 99 or 100 or 101) return Result("home-needs-backend", "Windows Home 沒有完整 BitLocker 管理功能；加密保管庫需另一個經驗證的引擎。一般遮蔽功能仍可使用。");
        bool knownSku = sku is 4 or 27 or 48 or 49 or 72 or 84 or 121 or 122 or 125 or 126 or 129 or 161 or 162 or 164 or 165 or 171 or 172;
        // Any sku that is neither a Home value nor in this list stops here rather than being
        // assumed supported.
        if (!knownSku) return Result("edition-unverified", "此 Windows 版本的保管庫條件尚未驗證；不會猜測它已支援加密保管庫。");
        // Missing commands are reported only after version and edition have passed.
        if (missing.Length != 0) return Result("missing-components", "找不到完整的內建 BitLocker／磁碟管理工具，或工具被系統原則限制。未安裝或啟用任何元件。");
        // Even the best case does not enable the vault; elevation only chooses between two
        // not-yet-available states.
        return Result(elevated ? "native-validation-required" : "elevation-required", elevated ? "基本系統工具具備；加密容器、卷識別、企業原則與復鎖仍待實作及原生驗收，目前不可使用保管庫。" : "基本系統工具具備；未來掛載需要管理員同意。本次不要求提升權限，加密保管庫尚未開放。");
    }

    private sealed class Native : IWindowsVaultEnvironment
    {
        public bool IsWindows => OperatingSystem.IsWindows();
        public Task<string> Read(CancellationToken token)
        {
            if (!IsWindows) throw new PlatformNotSupportedException();
            // Builds a full path to Windows PowerShell under the system folder instead of relying
            // on PATH.
            var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell", "v1.0");
            var executablePath = Path.Combine(root, "powershell.exe");
            // Prints one compressed JSON object whose keys match what Assess expects. Each command
            // is looked up only in the BitLocker or Storage module, and a failed lookup becomes
            // false rather than an error.
            var script = @"$ErrorActionPreference = 'Stop'
$ProgressPreference = 'SilentlyContinue'
[Console]::OutputEncoding = [System.Text.UTF8Encoding]::new($false)
$os = Get-CimInstance -ClassName Win32_OperatingSystem
$identity = [Security.Principal.WindowsIdentity]::GetCurrent()
try {
    $principal = [System.Security.Principal.WindowsPrincipal]::new($identity)
    $elevated = $principal.IsInRole([Security.Principal.WindowsBuiltInRole]::Administrator)
} finally { $identity.Dispose() }
$commands = [ordered]@{}
foreach ($name in @('Get-BitLockerVolume','Enable-BitLocker','Unlock-BitLocker','Lock-BitLocker')) {
    $commands[$name] = [bool](Get-Command -Name $name -Module BitLocker -ErrorAction SilentlyContinue)
}
foreach ($name in @('Get-DiskImage','Mount-DiskImage','Dismount-DiskImage','Get-Disk','Get-Partition','Get-Volume')) {
    $commands[$name] = [bool](Get-Command -Name $name -Module Storage -ErrorAction SilentlyContinue)
}
[ordered]@{schema=1;version=[string]$os.Version;sku=[int]$os.OperatingSystemSKU;elevated=[bool]$elevated;commands=$commands} | ConvertTo-Json -Depth 3 -Compress";
            // -EncodedCommand expects Base64 of UTF-16LE text, hence Encoding.Unicode. The call
            // sets PSModulePath to the built-in Modules folder and passes a 20-second timeout and
            // a 32768 output limit.
            return ChildProcess.Run(executablePath, ["-NoLogo", "-NoProfile", "-NonInteractive", "-EncodedCommand", Convert.ToBase64String(Encoding.Unicode.GetBytes(script))], "", TimeSpan.FromSeconds(20), token, 32768, new Dictionary<string, string> { ["PSModulePath"] = Path.Combine(root, "Modules") });
        }
    }
}
