/*
 * Holds the local folders fixed at startup and decides which paths a tool call may touch. The
 * constructor parses a JSON array of root folders, canonicalizes each with Normalize and walks its
 * components with ValidateComponents; it also fixes the private data folder and the AgentShare
 * folder under it. Authorize canonicalizes a requested path and applies one of two rules:
 * share-only for Check, or inside a root but outside the private folder for everything else. It
 * then re-walks the file's components and returns the canonical string. Every failure, including
 * any unexpected exception, surfaces as the single InvalidDataException built by Denied.
 */
using System.Text.Json;
namespace JalriZa.Core;
/// <summary>
/// 啟動時決定的本機資料夾。授權以 canonical path 比較目錄 segment，不以同前綴字串。
/// </summary>
public sealed class MCPInputScope
{
    readonly string[] roots;
    readonly string privateRoot;
    public string ShareDirectory { get; }
    static InvalidDataException Denied() => new("檔案不在允許的本機範圍，請在 JalriZa 介面檢查或由使用者調整啟動設定。");
    /// <summary>
    /// Case-insensitive only on Windows, so "C:\Data" and "c:\data" compare equal there but not on
    /// other platforms.
    /// </summary>
    static StringComparison Comparison => OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
    static string Normalize(string value)
    {
        // Runs before GetFullPath, so relative paths, strings over 16384 UTF-8 bytes and any
        // control character never reach path resolution.
        if (!Path.IsPathFullyQualified(value) || System.Text.Encoding.UTF8.GetByteCount(value) > 16384 || value.Any(char.IsControl)) throw Denied();
        // On Windows, a path starting with two backslashes (UNC) is refused, and so is any colon
        // after the drive prefix, such as "C:\a:b".
        if (OperatingSystem.IsWindows() && (value.StartsWith(@"\\", StringComparison.Ordinal) || value[2..].Contains(':'))) throw Denied();
        // 不正規化含 ".." 或 Windows 結尾空白/點的字面路徑；Linux 相容名稱先拒絕，之後建立/開啟不再改變解析。
        if (value.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).Any(p => p is "." or ".." || (OperatingSystem.IsWindows() && (p.EndsWith(' ') || p.EndsWith('.'))))) throw Denied();
        return Path.TrimEndingDirectorySeparator(Path.GetFullPath(value));
    }
    /// <summary>
    /// Appends a separator before the prefix test so "C:\Data2\x" is not counted as below
    /// "C:\Data"; the folder itself is not below itself.
    /// </summary>
    static bool Below(string file, string folder) => file.StartsWith(
        Path.EndsInDirectorySeparator(folder) ? folder : folder + Path.DirectorySeparatorChar,
        Comparison) && !string.Equals(file, folder, Comparison);
    static void ValidateComponents(string file, bool directory)
    {
        // Walks from the path root one segment at a time. File.GetAttributes throws on a missing
        // segment, and the callers' catch blocks turn that into Denied.
        var current = Path.GetPathRoot(file)!;
        var parts = file[current.Length..].Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries);
        for (var i = 0; i < parts.Length; i++)
        {
            current = Path.Combine(current, parts[i]);
            var attributes = File.GetAttributes(current);
            // Every segment before the last must be a directory; the last must be a directory only
            // when directory is true. A device, reparse point or offline entry fails at any depth.
            var shouldBeDirectory = i < parts.Length - 1 || directory;
            if ((attributes & (FileAttributes.Device | FileAttributes.ReparsePoint | FileAttributes.Offline)) != 0 ||
                attributes.HasFlag(FileAttributes.Directory) != shouldBeDirectory) throw Denied();
        }
        if (!directory && !File.Exists(file)) throw Denied();
    }
    public MCPInputScope(string rootsJSON, string dataDirectory)
    {
        // The catch wraps every step, so JSON, I/O and attribute exceptions all become the same
        // Denied error.
        try
        {
            // The JSON may be at most 65536 UTF-8 bytes and must hold 1 to 32 roots; a JSON null
            // deserializes to null and is refused.
            if (System.Text.Encoding.UTF8.GetByteCount(rootsJSON) > 65536) throw Denied();
            roots = JsonSerializer.Deserialize<string[]>(rootsJSON) ?? throw Denied();
            if (roots.Length is < 1 or > 32) throw Denied();
            roots = roots.Select(Normalize).ToArray();
            foreach (var root in roots) ValidateComponents(root, directory: true);
            // The data directory only passes Normalize, not ValidateComponents, so it does not
            // have to exist at startup.
            privateRoot = Normalize(dataDirectory);
            ShareDirectory = Path.Combine(privateRoot, "AgentShare");
        }
        catch { throw Denied(); }
    }
    public string Authorize(string file, MCPToolPolicy.Operation operation)
    {
        try
        {
            file = Normalize(file);
            if (!FolderDiscovery.Supports(file)) throw Denied();
            if (operation == MCPToolPolicy.Operation.Check)
            {
                // 只允許目前 MCP session 自己匿名化後提供的 AgentShare 產物供原封驗證，不開放一般私有檔。
                if (!Below(file, ShareDirectory)) throw Denied();
                // For Check, the path relative to ShareDirectory must be exactly "<D-format
                // GUID>/document.<ext>", for example
                // "3f2504e0-4f89-11d3-9a0c-0305e82c3301/document.pdf"; deeper or shallower paths
                // fail.
                var parts = Path.GetRelativePath(ShareDirectory, file).Split(Path.DirectorySeparatorChar);
                if (parts.Length != 2 || !Guid.TryParseExact(parts[0], "D", out _) ||
                    Path.GetFileNameWithoutExtension(file) != "document") throw Denied();
            }
            else if (Below(file, privateRoot) || string.Equals(file, privateRoot, Comparison) ||
                !roots.Any(root => Below(file, root))) throw Denied();
            // Checked at authorization time, so the file must exist as a regular file with no
            // reparse point or device anywhere on its path.
            ValidateComponents(file, directory: false);
            // 授權後回傳 canonical path；呼叫端不可再改用模型原始字串或字典重新解析。
            return file;
        }
        catch { throw Denied(); }
    }
}
