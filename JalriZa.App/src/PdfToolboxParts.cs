using Microsoft.UI.Xaml;

namespace JalriZa.App;

/// <summary>A worker request passed as a method, e.g. <c>worker.Request&lt;JobResult&gt;</c>.</summary>
internal delegate Task<T> WorkerCall<T>(WorkerRequest request, CancellationToken token = default,
    Action<WorkerProgress>? progress = null, TimeSpan? timeout = null, TimeSpan? inactivityTimeout = null);

internal sealed record PdfToolboxCandidateResult(PdfTableInspection[] Candidates);

/// <summary>The output file a PDF session edits, and the source state it was made from.</summary>
internal sealed record PdfOutputPair(string FilePath, int OutputEpoch, string SourceFingerprint);

internal static class PdfOutputEpochGuard
{
    /// <summary>Reads the job's output and the source fingerprint it was made from.</summary>
    public static async Task<PdfOutputPair> Begin(Job job, Func<Job, Task<JobResult>> run)
    {
        var result = await run(job);
        return new(job.LastOutput ?? job.Source, job.Revision, result.OutputFingerprint);
    }
}

internal static class ComparisonPipeline
{
    /// <summary>Prepares both sides as comparison sources in the worker, then runs the caller's comparison on them.</summary>
    public static async Task<PdfIdentityCertificate> Run(string before, string after,
        Func<WorkerClient, ComparisonSource[], CancellationToken, Task<PdfIdentityCertificate>> compare,
        Func<int, double[]?, string, bool, bool, Task<TextCoordinateContext>> context, CancellationToken token)
    {
        var inputs = await AppWorker.Client.Request<ComparisonSource[]>(new WorkerRequest("comparison-prepare", before, 0, Sources: [before, after]), token);
        return await compare(AppWorker.Client, inputs, token);
    }
}

/// <summary>One page of a rebuilt Office review: the image it is viewed from and its own package file.</summary>
internal sealed record OfficeReviewPage(int Index, string ViewerPath, SavedReply? Package);

internal sealed record OfficeReviewPackage(string? Path, OfficeReviewPage[] Pages, object? Record);

/// <summary>A rebuilt Office review: the job it opens, its document and package.</summary>
internal sealed record OfficeReview(Job Job, DocumentInfo SessionInfo, string DocumentPath, string Object, OfficeReviewPackage Package);

internal static class RestoreOfficePageView
{
    /// <summary>
    /// This build has no rebuild of an Office page review from a PDF output, so the answer is
    /// always the documented null: the review and the output could not both be built.
    /// </summary>
    public static Task<OfficeReview?> RebuildAndOpen(Job job, string current, Window owner, CancellationTokenSource operation,
        WorkerCall<JobResult> request, bool preserveOutput, bool reopen, bool verify) => Task.FromResult<OfficeReview?>(null);
}
