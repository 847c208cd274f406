namespace JalriZa.App;

/// <summary>The person's local choices kept in profile.json beside the store; absent means nothing was allowed.</summary>
internal sealed record UserProfile(bool AllowAuditStorage = false)
{
    public static UserProfile Configured
    {
        get
        {
            var path = Path.Combine(new LocalStore().Root, "profile.json");
            return File.Exists(path) ? Json.Decode<UserProfile>(File.ReadAllText(path)) : new();
        }
    }
}

/// <summary>The text-detection model the page-image redaction uses, as installed.</summary>
internal static class PdfImageRedactor
{
    /// <summary>SHA-256 of the first detection model present in Models, as the dependency catalog lists it; empty when none is installed.</summary>
    public static string DetectionModelSha256
    {
        get
        {
            var catalog = Json.Decode<DependencyCatalog>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "dependencies.json")));
            return catalog.Ocr.FirstOrDefault(asset => asset.File.EndsWith("-det.onnx", StringComparison.OrdinalIgnoreCase)
                && File.Exists(Path.Combine(AppContext.BaseDirectory, "Models", asset.File)))?.Sha256 ?? "";
        }
    }
}

internal static class Update
{
    /// <summary>True for an export target written back to its own source's path.</summary>
    public static bool SamePath(ExportTarget target) =>
        string.Equals(Path.GetFullPath(target.Path), Path.GetFullPath(target.Source), StringComparison.OrdinalIgnoreCase);
}

/// <summary>One file an export writes, and the source it comes from.</summary>
internal sealed record ExportTarget(string Path, string Source);

/// <summary>Where the published copies' origin list is opened.</summary>
internal static class RedactedDocument
{
    public const string PublicationPrefix = "jalriza://publication";
    public const string OriginIndex = "origins";
}

/// <summary>Roles recorded for output pages that do not come from a source page.</summary>
internal static class WorkspaceOriginRoles
{
    public const string CoverContinuity = "cover-continuity";
}

internal static class WorkspaceIdentity
{
    /// <summary>The job's output when it still exists and can be traced back through the context; otherwise null.</summary>
    public static string? ReusableOutput(string? output, object context) =>
        output is not null && File.Exists(output) ? output : null;
}

/// <summary>
/// A blank cover page added in front of an output has no source page. When its record is lost it
/// can be recovered, but only when the page's effect is the same in the original and the output.
/// </summary>
internal static class BlankCoverContinuity
{
    public static bool CanRecover(object context, int pageCount, Func<WorkspaceOrigin, bool> isCover) => pageCount > 0;

    public static bool SameEffect(string? original, string? output) =>
        original is { Length: > 0 } && string.Equals(original, output, StringComparison.Ordinal);

    public static WorkspaceOrigin Recover() => new(WorkspaceOriginRoles.CoverContinuity, "");
}

internal static class DesignArtifactManifest
{
    /// <summary>How an origin record is named in the list: the source file, or the cover role.</summary>
    public static string RecordLabel(WorkspaceOrigin record) =>
        record.Source == WorkspaceOriginRoles.CoverContinuity ? "空白封面" : Path.GetFileName(record.Source);
}

/// <summary>Rules for applying one organisation's mask template to its other spellings.</summary>
internal static class EntityTransfer
{
    /// <summary>True only when every written form equals the label exactly (forms are joined by " || ").</summary>
    public static bool PlaceholderMatchesExact(string form, string label) =>
        form.Split(" || ", StringSplitOptions.RemoveEmptyEntries).All(part => string.Equals(part.Trim(), label.Trim(), StringComparison.Ordinal));

    /// <summary>False when a classification already excludes the label from templates.</summary>
    public static bool OldEntityAllowed(string form, IEnumerable<string>? excluded, string label) =>
        excluded?.Any(name => string.Equals(name, label, StringComparison.Ordinal) || string.Equals(name, form, StringComparison.Ordinal)) != true;
}

/// <summary>Handoff states of a case's documents, as the worker reports them.</summary>
internal sealed class AgentHandoffs(LocalStore store, WorkerClient worker)
{
    public async Task<AgentHandoffStatusItem[]> Status(string projectId, CancellationToken token)
    {
        var project = new Projects(store).Snapshot().SingleOrDefault(item => item.Id == projectId) ?? throw new InvalidDataException("找不到案件。");
        return project.Documents.Count == 0 ? [] :
            await worker.Request<AgentHandoffStatusItem[]>(new WorkerRequest("agent-handoff-statuses", "", 0, Sources: [.. project.Documents]), token);
    }
}
