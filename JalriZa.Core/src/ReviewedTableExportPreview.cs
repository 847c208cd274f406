/*
 * Records holding reviewed extracted tables with their proof string, and the reported outcome of a
 * reviewed-table export.
 */
namespace JalriZa.Core;


public sealed record ReviewedTablePreview(ExtractedTable[] Tables, string Proof);

public sealed record ReviewedTableExportCompletion(
    string Output, string? RecoveryPath, string RecoveryStatus, string Mode,
    int Tables, bool Redacted, bool VerifiedForAI,
    ExportArchiveCompletion Archive, string? Warning);
