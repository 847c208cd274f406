using System.Globalization;

namespace JalriZa.App;

/// <summary>
/// Character search across a case's documents, read from the text their jobs hold (see
/// TextPipeline). Each hit is one match on one page.
/// </summary>
internal sealed class CaseSearch(LocalStore store, TextPipeline pipeline)
{
    public const string Limitation = "只列出前 1000 筆；請縮小關鍵字以檢視其餘結果。";
    public const string WholeWordLimitation = "文字相符要求完全相同的字元，不比對同音字、簡繁或全半形差異。";
    private const int MaximumHits = 1000;

    /// <summary>Checks a query before any document is read: at most 200 characters, and a search by meaning needs one.</summary>
    public static void Prepare(bool semantic, string query)
    {
        var text = query.Trim();
        if (text.Length > 200) throw new ExpectedException("搜尋詞最多 200 字。");
        if (semantic && text.Length == 0) throw new ExpectedException("依意思搜尋需要輸入問題或關鍵字。");
    }

    /// <summary>Runs the search off the UI thread with the trimmed query.</summary>
    public static Task<List<CaseSearchHit>> Run(string query, Func<string, List<CaseSearchHit>> search, CancellationToken token) =>
        Task.Run(() => search(query.Trim()), token);

    public static string Warning(CaseSearchMode mode) => mode switch
    {
        CaseSearchMode.WholeWord => "結果為字元完全相符。",
        _ => "結果依文件列出，請開啟原文核對。",
    };

    public static string Warning(CaseSearchMode mode, string? warning) =>
        string.IsNullOrEmpty(warning) ? Warning(mode) : Warning(mode) + warning;

    /// <summary>
    /// Searches the listed documents of the case; <paramref name="zone"/> is accepted for the hit
    /// locations, which name pages only.
    /// </summary>
    public List<CaseSearchHit> Search(string projectId, string query, HashSet<string> current, TimeZoneInfo zone)
    {
        if (!new Projects(store).Snapshot().Any(project => project.Id == projectId)) throw new ExpectedException("找不到案件。");
        var hits = new List<CaseSearchHit>();
        if (query.Length == 0) return hits;
        foreach (var fingerprint in current.Order(StringComparer.Ordinal))
        {
            if (pipeline.Read(fingerprint) is not { } document) continue;
            foreach (var (page, text) in document.Pages)
                foreach (var match in DocumentTextSearch.Matches(text, query, page, MaximumHits - hits.Count))
                {
                    hits.Add(new(fingerprint, document.Source, "page", string.Format(CultureInfo.InvariantCulture, "第 {0} 頁", page + 1),
                        match.Context, page, match.Offset, match.Length, ContextOffset: match.ContextOffset));
                    if (hits.Count >= MaximumHits) return hits;
                }
        }
        return hits;
    }
}

/// <summary>The outcome of re-reading a case's text: how many documents had no text to search.</summary>
internal sealed record CaseSearchIndexRebuild(bool Enhanced, int Replaced, CaseSearchMode Mode, string? Warning);

/// <summary>
/// Re-reads the text of every document of a case after checking that its file is still the one
/// recorded; documents without recognised text are counted and named in the warning.
/// </summary>
internal sealed class CaseSearchIndexRebuilder(LocalStore store, TextPipeline pipeline)
{
    public async Task<CaseSearchIndexRebuild> Rebuild(string projectId, Func<string, string?> find, Func<string, string> name,
        CancellationToken token, TimeZoneInfo? timeZone = null)
    {
        var project = new Projects(store).Snapshot().SingleOrDefault(item => item.Id == projectId) ?? throw new ExpectedException("找不到案件。");
        var missing = new List<string>();
        foreach (var fingerprint in project.Documents)
        {
            token.ThrowIfCancellationRequested();
            if (find(fingerprint) is not { } path || await LocalStore.Fingerprint(path, token) != fingerprint)
                throw new ExpectedException($"「{name(fingerprint)}」已變更或找不到，請重新加入後再重建。");
            if (pipeline.Read(fingerprint) is not { Pages.Length: > 0 }) missing.Add(name(fingerprint));
        }
        return new(missing.Count == 0, missing.Count, CaseSearchMode.WholeWord,
            missing.Count == 0 ? null : "尚未辨識文字：" + string.Join("、", missing) + "。");
    }
}

/// <summary>A folder import of a case and whether it finished.</summary>
internal sealed record PdfTeam(string Id, ImportState State);

internal enum ImportState { Interrupted, Complete }

/// <summary>The cases' last folder imports; one is interrupted while any of its files is still waiting.</summary>
internal sealed class ProjectImports(LocalStore store)
{
    public PdfTeam[] LoadInterrupted() =>
    [
        .. new Projects(store).Snapshot().Where(project => project.LastFolderImport is not null)
            .Select(project => new PdfTeam(project.Id, project.LastFolderImport!.Entries.Any(entry => entry.Status == "ready") ? ImportState.Interrupted : ImportState.Complete))
            .Where(team => team.State != ImportState.Complete)
    ];
}

/// <summary>A string counted and trimmed by user-perceived characters.</summary>
internal readonly record struct Grapheme(string Text)
{
    public int Length => new StringInfo(Text).LengthInTextElements;
    public Grapheme Trim() => new(Text.Trim());
}

internal static class DiskGuard
{
    /// <summary>True when the failure is a full disk; the caller then stops instead of retrying.</summary>
    public static Task<bool> Failed(string projectId, Exception failure)
    {
        const int DiskFull = unchecked((int)0x80070070), HandleDiskFull = unchecked((int)0x80070027);
        var full = failure is IOException { HResult: DiskFull or HandleDiskFull };
        if (full) StartupDiagnostics.Stage($"案件 {projectId}：磁碟空間不足，已停止搜尋。");
        return Task.FromResult(full);
    }
}
