namespace JalriZa.Core;

/// <summary>預覽隔離區狀態，只含檔案數，不含檔名或路徑。Retained 亦無可信實體來源；Limited 表示掃描數、列舉或單次回復達上限，本次未完成。</summary>
public sealed record OfficePreviewRecovery(int Removed, int InUse, int Retained, bool Limited = false);
