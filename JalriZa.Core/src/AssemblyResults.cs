/*
 * Result records for assembly and export. Each defaults to reporting that personal data is present
 * and the output is not readable. The group result gathers one result per assembled document,
 * along with elapsed seconds.
 */
using System.Text.Json.Serialization;

namespace JalriZa.Core;

public record ArrangementExport(
    string Path,
    bool Redacted = false,
    string Message = "原文頁面整理副本，未套用遮蔽或移除標記。",
    ExportArchiveCompletion? Archive = null,
    bool ContainsPersonalData = true,
    bool Readable = false);

public record AssembledDocumentResult(
    string Path,
    string Fingerprint,
    int PageCount,
    bool ContainsPersonalData = true,
    bool Readable = false,
    string Message = "已建立可接續工作，保留遮蔽與移除決定。原文PDF仍含個資；對外使用請從工作中匯出乾淨副本。",
    ExportArchiveCompletion? Archive = null);

public record AssembledDocumentGroupResult(
    string Folder,
    AssembledDocumentResult[] Outputs,
    double ElapsedSeconds,
    bool ContainsPersonalData = true,
    bool Readable = false,
    bool AgentVerified = false);
