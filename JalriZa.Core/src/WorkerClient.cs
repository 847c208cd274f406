using System.Text.Json.Serialization;

namespace JalriZa.Core;

/// <summary>Structured worker progress.</summary>
[method: JsonConstructor]
public sealed record WorkerProgress(string Stage, long Completed, long Total, long Sequence = 0)
{
    readonly string? message;
    /// <summary>A progress step the App builds itself, shown with its own text instead of the stage name.</summary>
    public WorkerProgress(string stage, long completed, long total, string message) : this(stage, completed, total) => this.message = message;
    [JsonIgnore] public string Message => message ?? Stage;
    /// <summary>Percentage done, or null while the total is unknown.</summary>
    [JsonIgnore] public double? Progress => Total > 0 ? 100.0 * Completed / Total : null;
}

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
