namespace JalriZa.App;

/// <summary>Where the published copies' origin list is opened.</summary>
internal static class RedactedDocument
{
    public const string PublicationPrefix = "jalriza://publication";
    public const string OriginIndex = "origins";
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
