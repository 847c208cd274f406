namespace JalriZa.App;

/// <summary>Review findings kept beside the store, one JSON list per document page.</summary>
internal sealed class ReviewSidecar(string directory)
{
    public (List<ReviewIssue> Findings, string? Path) LoadFor(int page, string fingerprint)
    {
        var path = System.IO.Path.Combine(directory, fingerprint, page.ToString(System.Globalization.CultureInfo.InvariantCulture) + ".json");
        return File.Exists(path) ? (Json.Decode<List<ReviewIssue>>(File.ReadAllText(path)), path) : ([], null);
    }
}

/// <summary>An export as the worker wrote it: the main file, every file it wrote, its proof and the page count.</summary>
internal sealed record ExportOutput(string Path, ExportTarget[] Targets, string? Expected, int TotalPages);

/// <summary>The worker's reply to an export.</summary>
internal sealed record ExportReply(string Path, string? RecoveryPath = null, string[]? ExtraPaths = null, string? Proof = null);

internal static class OutputExporter
{
    /// <summary>
    /// Exports the job through the worker with the chosen numbering, markings and compression;
    /// the workspace and architecture describe where the caller publishes the result afterwards.
    /// </summary>
    public static ExportOutput Export(Job job, object workspace, Action<WorkerProgress> update, CancellationToken token,
        BatesNumbering? numbering, PdfPageMarkings? markings, object? architecture, PdfCompression? compression, string? previewProof)
    {
        var reply = AppWorker.Client.Request<ExportReply>(new WorkerRequest("export", job.Source, Job: job, Numbering: numbering,
            Markings: markings, Compression: compression, PreviewProof: previewProof), token, update).GetAwaiter().GetResult();
        var files = new[] { reply.Path }.Concat(reply.ExtraPaths ?? []).Select(path => new ExportTarget(path, job.Source)).ToArray();
        return new(reply.Path, files, reply.Proof, job.Pages.Count(page => !page.Removed));
    }
}

/// <summary>A hash written as text the way the case catalog keys documents: trimmed lower-case hex.</summary>
internal static class Hash
{
    public static string Text(string value) => value.Trim().ToLowerInvariant();
}

/// <summary>Whether the tool pages may go back to the start page.</summary>
internal static class ToolNavigation
{
    public static bool BackEnabled { get; set; } = true;
}
