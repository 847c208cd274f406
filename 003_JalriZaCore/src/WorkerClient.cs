using System.Text.Json.Serialization;

namespace JalriZa.Core;

/// <summary>Structured worker progress.</summary>
public sealed record WorkerProgress(string Stage, long Completed, long Total, long Sequence = 0);

/// <summary>
/// A per-file result. PagesWithoutText lists pages for which no text was produced.
/// </summary>
public sealed record SearchablePdfResult(string Output, int PageCount,
    int[] PagesWithoutText, int OmittedRegions, string? Proof = null);

/// <summary>
/// The overall completion summary for an export, with the elapsed time given in seconds.
/// </summary>
public sealed record SearchablePdfCompletion(string Output, int Pages,
    int[] PagesWithoutText, int OmittedRegions, string Mode, bool Redacted,
    int UnreviewedPages, int PendingIssues, double ElapsedSeconds,
    bool VerifiedForAI = false, ExportArchiveCompletion? Archive = null);
