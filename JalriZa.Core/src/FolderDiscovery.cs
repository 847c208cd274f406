using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace JalriZa.Core;

/// <summary>
/// Fingerprint, Bytes and Modified default to null, and `Unchanged` compares Bytes and Modified
/// against the file on disk before it is used.
/// </summary>
public record FolderImportEntry(string Source, string RelativePath, string Status, string Detail,
    string? Fingerprint = null, long? Bytes = null, DateTime? Modified = null) {
    /// <summary>
    /// Any status missing from this map is shown as its raw status string rather than failing.
    /// </summary>
    public string Label => Status switch {
        "ready" => "待加入",
        "added" => "已加入",
        "existing" => "已在案件",
        "duplicate" => "重複內容",
        "conflict" => "需人工處理",
        "generated" => "輸出副本",
        "unsupported" => "不支援格式",
        "skipped" => "略過",
        "failed" => "無法讀取",
        "changed" => "掃描中變動",
        _ => Status
    };
}

/// <summary>
/// Visited is the number of entries recorded, and Truncated is set once that number reaches the
/// scan limit.
/// </summary>
public record FolderImportReport(string Root, List<FolderImportEntry> Entries, int Visited, bool Truncated) {
    public int Count(string status) => Entries.Count(e => e.Status == status);
    /// <summary>
    /// The remainder counts every status other than added, existing and duplicate, including failed
    /// and skipped entries.
    /// </summary>
    public string Summary =>
        $"新增 {Count("added")} 份、已在案件 {Count("existing")} 份、重複 {Count("duplicate")} 份；"
        + $"其餘 {Entries.Count(e => e.Status is not ("added" or "existing" or "duplicate"))} 項請查看匯入結果。"
        + (Truncated ? " 已達掃描上限，請改選較小的子資料夾繼續。" : "");
}

public static class FolderDiscovery {
    public static bool SupportsText(string path)
        => TextExtensions.Contains(Path.GetExtension(path).ToLowerInvariant());

    // All formats this release can turn into a case record: text-bearing
    // documents plus page images from PDF/phone photos. Legacy `.doc` is
    // intentionally absent because it is binary and unreadable.
    public static bool Supports(string path)
        => TextExtensions.Contains(Path.GetExtension(path).ToLowerInvariant())
           || new[] { ".pdf", ".jpg", ".jpeg", ".png" }.Contains(Path.GetExtension(path).ToLowerInvariant());

    // Filename patterns our own tools write.
    public static bool Generated(string name) =>
        new[] { "_去識別化", "_AI編碼", "_已還原含個資", "_還原原檔", "_原文_可搜尋", "_待檢查草稿" }.Any(name.Contains)
        || name.StartsWith("JalriZa-AI-", StringComparison.Ordinal);

    // File names are case-insensitive on Windows and (normally) on macOS.
    private static StringComparison PathComparison => OperatingSystem.IsWindows()
        ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

    // Containment is what keeps a crafted symlink from escaping the user's
    // selected folder.
    private static bool Within(string path, string parent) {
        // Trimming the trailing separator before adding one back means "C:\case\" and "C:\case"
        // both become the prefix "C:\case\". That prefix does not match "C:\case2\x", so a sibling
        // folder with a longer name never counts as inside.
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(parent));
        // Only the parent is normalised, so the path must already be a full path for this
        // comparison to hold.
        return path.Equals(root, PathComparison) || path.StartsWith(
            Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar, PathComparison);
    }

    // True only if the file we were shown is still the same file and has not
    // been replaced since the user made their selection.
    public static bool Unchanged(FolderImportEntry item) {
        try {
            var info = new FileInfo(item.Source);
            // A link or an offline placeholder fails this check even when its size and time still
            // match.
            return info.Exists
                && (info.Attributes & (FileAttributes.ReparsePoint | FileAttributes.Offline)) == 0
                && info.Length == item.Bytes && info.LastWriteTimeUtc == item.Modified;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) {
            return false; // can no longer be proven unchanged
        }
    }

    private static readonly HashSet<string> TextExtensions = [
        ".docx", ".xlsx", ".pptx", ".odt", ".txt", ".md", ".csv", ".tsv", ".log", ".dat",
        ".json", ".xml", ".html", ".htm", ".yaml", ".yml"
    ];
    /// <summary>
    /// Image and PDF extensions come first, followed by the text extensions.
    /// </summary>
    public static readonly IReadOnlyList<string> FileExtensions =
        Array.AsReadOnly(new[] { ".pdf", ".jpg", ".jpeg", ".png" }.Concat(TextExtensions).ToArray());

    // The walk is iterative so a pathologically deep tree cannot exhaust the stack.
    public static async Task<FolderImportReport> Scan(string folder, string[]? excluded = null, int limit = 10_000,
        Action<int>? progress = null, CancellationToken token = default) {
        var report = new List<FolderImportEntry>();
        var pending = new Stack<(string folder, int depth)>();
        var root = Path.GetFullPath(folder);
        const int maxDepth = 32;

        // Entries from this helper carry no size or time, only a status and a message.
        void Record(string path, string status, string detail) =>
            report.Add(new FolderImportEntry(
                path, Path.GetRelativePath(root, path).Replace('\\', '/'),
                status, detail));

        // Refuses a directory grant, an existing source, generated output, a
        // symlink-within-root alias (which would double-count one file under
        // two relative paths via FullPath path-dedup and `Unchanged`'s
        // reparse check), or anything escaping the selection.
        bool ImportedBefore(string path) =>
            excluded is not null && excluded.Any(p => Within(path, p));

        // The checks run in a fixed order and the first match decides the status, so each file
        // gets exactly one entry.
        bool Accept(string path) {
            if ((File.GetAttributes(path) & FileAttributes.Directory) != 0) {
                Record(path, "failed", "只有檔案可加入（這是資料夾）。"); return false;
            }
            if (ImportedBefore(path)) {
                Record(path, "existing", "這份來源已在案件中，未重複加入。"); return false;
            }
            if (Generated(Path.GetFileName(path))) {
                Record(path, "generated", "產生或已恢復原文的檔案，預設略過。"); return false;
            }
            if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) {
                Record(path, "skipped", "符號連結已略過（可能指向所選資料夾以外）。"); return false;
            }
            return true;
        }

        pending.Push((root, 0));
        // The limit counts every recorded entry, including failed and skipped ones, not only ready
        // files.
        while (pending.Count > 0 && report.Count < limit) {
            token.ThrowIfCancellationRequested();
            var (path, depth) = pending.Pop();

            string[] files, subfolders;
            try {
                files = Directory.GetFiles(path);
                subfolders = Directory.GetDirectories(path);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) {
                Record(path, "failed", "無法讀取這個資料夾。"); continue;
            }

            // The reported count covers only entries recorded before this folder's files.
            progress?.Invoke(report.Count);

            foreach (var file in files) {
                token.ThrowIfCancellationRequested();
                if (report.Count >= limit) break;
                if (!Accept(file)) continue;
                report.Add(new FolderImportEntry(file, Path.GetRelativePath(root, file).Replace('\\', '/'),
                    "ready", SupportsText(file) ? "可轉為文字檢查。" : "可先辨識整頁圖片；表格與小字請再人工確認。"));
            }

            // A folder at the maximum depth still has its files listed, but its subfolders are not
            // entered.
            if (depth >= maxDepth) continue;
            // Push last-to-first so subfolders pop off in the order returned by
            // the OS, rather than reversing it.
            for (var i = subfolders.Length - 1; i >= 0; i--) {
                token.ThrowIfCancellationRequested();
                var sub = subfolders[i];
                string? realSub;
                // For a non-link folder this yields null. For a link it yields the final target
                // after following the whole chain.
                try { realSub = new DirectoryInfo(sub).ResolveLinkTarget(true)?.FullName; }
                catch (Exception) { continue; } // can't prove it isn't an escaping alias
                var attrs = File.GetAttributes(sub);
                // A link whose target cannot be resolved is dropped without an entry.
                if ((attrs & FileAttributes.ReparsePoint) != 0 && realSub is null) continue;
                // A chain-free symlink such as "unlinked" -> "a"
                // is still an alias of a generated directory.
                if ((attrs & FileAttributes.ReparsePoint) != 0 && (Generated(Path.GetFileName(sub)) ||
                        Generated(Path.GetFileName(realSub!)))) continue;
                // A link that resolves inside the root is walked like an ordinary folder. One that
                // leaves the root is recorded as skipped.
                if ((attrs & FileAttributes.ReparsePoint) != 0
                    && (realSub == null || !Within(realSub, root))) {
                    Record(sub, "skipped", "符號連結已略過（可能指向所選資料夾以外）。"); continue;
                }
                pending.Push((sub, depth + 1));
            }
        }

        // Entries are sorted by relative path so that nested results appear in a stable order.
        return new FolderImportReport(root, [.. report.OrderBy(e => e.RelativePath)], report.Count, report.Count >= limit);
    }
}
