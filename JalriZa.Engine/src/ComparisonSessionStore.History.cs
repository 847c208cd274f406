using JalriZa.Core;
using System.Text.Json;

namespace JalriZa.Engine;

public sealed partial class ComparisonSessionStore
{
    /// <summary>
    /// Lists saved comparisons from their summary files, newest first, up to the limit. A session
    /// folder whose summary is missing or invalid is only counted as unreadable and left on disk;
    /// unfinished ".stage-" folders are not sessions and are skipped.
    /// </summary>
    public async Task<ComparisonHistory> History(int limit = 200, CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested(); Safe(local.Root); string root = Path.Combine(local.Root, "Comparisons");
        if (!Directory.Exists(root)) return new([], 0, false);
        Safe(root); var entries = new List<ComparisonHistoryEntry>(); int unreadable = 0;
        foreach (string folder in Directory.EnumerateDirectories(root))
        {
            token.ThrowIfCancellationRequested(); string id = Path.GetFileName(folder);
            if (id.StartsWith(".stage-", StringComparison.Ordinal)) continue;
            try
            {
                string path = Path.Combine(Folder(id), "summary.json"); Safe(path);
                if (new FileInfo(path).Length > 1024 * 1024) throw new InvalidDataException("比較歷史摘要無效。");
                ComparisonHistoryEntry entry = JsonSerializer.Deserialize<ComparisonHistoryEntry>(await File.ReadAllBytesAsync(path, token), Json.Options) ?? throw new InvalidDataException("比較歷史摘要無效。");
                entry.Validate(); if (entry.Id != id) throw new InvalidDataException("比較工作識別不符。");
                entries.Add(entry);
            }
            catch (Exception exception) when (exception is IOException or InvalidDataException or JsonException or UnauthorizedAccessException) { unreadable++; }
        }
        ComparisonHistoryEntry[] ordered = entries.OrderByDescending(e => e.CreatedAt, StringComparer.Ordinal).ThenBy(e => e.Id, StringComparer.Ordinal).ToArray();
        return new(ordered.Take(limit).ToArray(), unreadable, ordered.Length > limit);
    }
}
