/*
 * Models a case as a set of document fingerprints with their source paths, folders, an identity
 * roster and display settings, and a catalog that holds the cases. An Office original (.docx,
 * .xlsx or .pptx) may be paired with a PDF working copy through OfficeWorkingCopies. A pairing
 * counts only while both fingerprints stay in Documents and their paths have the expected
 * extensions. The working selection falls back to all documents.
 */
namespace JalriZa.Core;

/// <summary>
/// 案件：一份匯入的稿件清單，加上它們的來源路徑與身份名冊。
/// </summary>
public sealed class CaseProject
{
    public string Id { get; set; } = Guid.NewGuid().ToString();

    /// <summary>名稱只是註腳（「這是幾號」由號碼本身決定）。</summary>
    public string Name { get; set; } = "";

    /// <summary>案件自己的短代號（8 個大寫十六進位字元）。</summary>
    public string Namespace { get; set; } = Guid.NewGuid().ToString("N").Substring(0, 8).ToUpperInvariant();

    /// <summary>PDF 工作副本記錄。原始 Office 文件始終保存在案件原位置，身份不被取代。</summary>
    public Dictionary<string, string>? OfficeWorkingCopies { get; set; }

    /// <summary>使用者最後確認的有效工作範圍（不改寫案件 Documents；OUT 打包仍沿用 Documents）。</summary>
    public HashSet<string>? WorkingSelection { get; set; }

    /// <summary>
    /// This is excluded from JSON because it is derived: with no saved WorkingSelection, every
    /// fingerprint in Documents counts as selected.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public HashSet<string> SelectedWorkingFingerprints => WorkingSelection ?? Documents;

    public string[] SelectedWorkingDocuments()
    {
        // A saved selection can name fingerprints that have since left Documents, so the call
        // fails rather than returning a partial list.
        if (!SelectedWorkingFingerprints.IsSubsetOf(Documents))
            throw new InvalidDataException("案件選定範圍已不符，請重新選擇打包文件。");
        return Documents.Where(SelectedWorkingFingerprints.Contains).ToArray(); // 保持原本案件加入順序
    }

    /// <summary>
    /// Suggests every document except Office originals that have a valid PDF working copy, so each
    /// such pair contributes only its PDF.
    /// </summary>
    public HashSet<string> SuggestedWorkingFingerprints() =>
        Documents.Where(hash => OfficeWorkingDocument(hash) == null).ToHashSet();

    /// <summary>回傳此指紋對應的「有效工作副本指紋」。原 Office 自己永遠不是工作版本。</summary>
    public string? OfficeWorkingDocument(string fingerprint)
    {
        // The extension is lowercased before the check, so ".DOCX" also qualifies; a fingerprint
        // that is not an Office document yields null.
        if (!Documents.Contains(fingerprint) || !SourcePaths.TryGetValue(fingerprint, out var sourcePath)
            || !new[] { ".docx", ".xlsx", ".pptx" }.Contains(Path.GetExtension(sourcePath).ToLowerInvariant()))
            return null;
        var workingHash = OfficeWorkingCopies?.GetValueOrDefault(fingerprint);
        // A mapped copy is rejected unless it is still in the case and its path ends in .pdf, so
        // stale entries in OfficeWorkingCopies are ignored.
        return workingHash != null && Documents.Contains(workingHash)
            && SourcePaths.TryGetValue(workingHash, out var workingPath)
            && Path.GetExtension(workingPath).Equals(".pdf", StringComparison.OrdinalIgnoreCase)
            ? workingHash : null;
    }

    public string? OfficeRelationshipLabel(string fingerprint)
    {
        if (OfficeWorkingDocument(fingerprint) is { } working)
            return "原始 Office · 工作副本：" + Path.GetFileName(SourcePaths[working]);
        // This is the reverse lookup for a PDF: it re-checks each source through
        // OfficeWorkingDocument to drop stale pairs, then sorts the file names ordinally.
        var sources = (OfficeWorkingCopies ?? new()).Where(pair => pair.Value == fingerprint).Select(pair => pair.Key)
            .Where(source => OfficeWorkingDocument(source) == fingerprint)
            .Select(source => Path.GetFileName(SourcePaths[source])).OrderBy(name => name, StringComparer.Ordinal).ToArray();
        return sources.Length == 0 ? null : "Office 工作 PDF（保留原始內容） · 來源：" + string.Join("、", sources);
    }

    /// <summary>本案件的來源文件路徑，以指紋為鍵。一份案件可以有多個。</summary>
    public Dictionary<string, string> SourcePaths { get; set; } = new();

    /// <summary>案件自己的資料夾清單。</summary>
    public List<string> Folders { get; set; } = new();

    /// <summary>上次「按資料夾匯入」的整批報告。</summary>
    public FolderImportReport? LastFolderImport { get; set; }

    /// <summary>案件裡身份顯示的可選設定；null 表示沿用 App 預設。</summary>
    public bool? ReadableAliases { get; set; }
    public bool? RetainNameEnding { get; set; }

    /// <summary>匯入順序的名冊。每個項目自帶權杖與可讀別名。</summary>
    public List<Identity> Identities { get; set; } = new();

    /// <summary>這個案件的文件指紋。</summary>
    public HashSet<string> Documents { get; set; } = new();
}

/// <summary>案件簿——所有案件都在這裡。</summary>
public sealed class CaseCatalog
{
    public List<CaseProject> Projects { get; set; } = new();
}
