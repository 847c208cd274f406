/*
 * Holds a permanent split-export record; Validate folds all checks into one boolean and throws a
 * single InvalidDataException that does not say which field failed.
 */
namespace JalriZa.Core;

/// <summary>拆分匯出的永久來源紀錄；`Validate` 檢查版本、雜湊、輸出檔名與頁面引用。</summary>
public sealed record WorkspaceExportRecord(
    int Version, string Id, string CreatedAt, string Source, string SourceHash,
    int Revision, string Proof, string Mode, string Folder, bool Published,
    WorkspaceExportOutput[] Outputs)
{
    public void Validate()
    {
        // Outputs must hold one or two distinct names from the two fixed file names, each with a
        // valid hash and 1 to 100000 pages; a page carrying Occurrence or Snapshot must have a
        // negative SourcePage, a GUID Occurrence and a valid Snapshot hash, so SourcePage 3 with
        // an Occurrence fails.
        var invalid = Version != 1 || !Guid.TryParse(Id, out _) || !PageTransferSnapshot.HashValid(SourceHash) ||
                      Revision < 0 || string.IsNullOrEmpty(Proof) || Mode != "permanent" || Outputs == null ||
                      Outputs.Length is < 1 or > 2 || Outputs.Select(o => o.Name).Distinct().Count() != Outputs.Length ||
                      Outputs.Any(o => o.Name is not "選取頁面.pdf" and not "其餘頁面.pdf" ||
                                       !PageTransferSnapshot.HashValid(o.Hash) ||
                                       o.Pages == null || o.Pages.Length is < 1 or > 100000 ||
                                       o.Pages.Any(p => p.SourcePage is < -1000000 or >= 100000 ||
                                                        p.ClockwiseDegrees is not (0 or 90 or 180 or 270) ||
                                                        ((p.Occurrence != null || p.Snapshot != null) &&
                                                         (p.SourcePage >= 0 || !Guid.TryParse(p.Occurrence, out _) ||
                                                         !PageTransferSnapshot.HashValid(p.Snapshot ?? ""))) ));
        if (invalid) throw new InvalidDataException("拆分文件的來源紀錄無效。");
    }
}
