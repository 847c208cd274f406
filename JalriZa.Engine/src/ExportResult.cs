/*
 * Holds an export's outcome: a required path, with every other field optional and null unless the
 * caller supplies it.
 */
namespace JalriZa.Engine;

public record ExportResult(
    string Path,
    string? RecoveryPath = null,
    string[]? ExtraPaths = null,
    string? Proof = null,
    JalriZa.Core.ExportArchiveCompletion? Archive = null,
    JalriZa.Core.ExportArchiveCompletion[]? Archives = null,
    bool? ContainsPersonalData = null,
    bool? Readable = null,
    string? FirstLabel = null);
