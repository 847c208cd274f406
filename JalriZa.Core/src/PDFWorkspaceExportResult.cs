namespace JalriZa.Core;

/// <summary>拆分檔發布後回傳的結果；檔名由 `Outputs` 逐字保存。</summary>
public sealed record PDFWorkspaceExportResult(
    string Folder, string[] Outputs, string RecordID,
    bool AgentVerified = false, SearchablePdfResult[]? SearchableReports = null,
    ExportArchiveCompletion[]? Archives = null);
