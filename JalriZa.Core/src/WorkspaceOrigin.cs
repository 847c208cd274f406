namespace JalriZa.Core;

/// <summary>來源工作檔與可選頁面。</summary>
public sealed record WorkspaceOrigin(string Source, string Fingerprint, WorkspacePageTarget? PageTarget = null);

/// <summary>來源工作的解析結果。</summary>
public sealed record WorkspaceOriginResolution(WorkspaceOrigin Origin);
