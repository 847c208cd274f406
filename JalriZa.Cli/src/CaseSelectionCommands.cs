/*
 * Reports a case project's working selection as JSON and, when both --fingerprints-json and
 * --revision are given, replaces that selection first. Arguments must come in flag/value pairs.
 */
using JalriZa.Core;

internal static class CaseSelectionCommands {
    public static void Run(string[] args, Projects projects) {
        Dictionary<string, string> values = [];
        // Stepping by two treats every odd index as a flag; an unpaired trailing flag, an unknown
        // flag or a repeated flag throws the usage error.
        for (int i = 1; i < args.Length; i += 2)
            if (i + 1 >= args.Length || !new[] { "--project", "--fingerprints-json", "--revision" }
                .Contains(args[i]) || !values.TryAdd(args[i], args[i + 1]))
                throw new ArgumentException("用法：project-selection --project UUID [--fingerprints-json JSON_ARRAY --revision HASH]");
        if (!values.TryGetValue("--project", out string? projectId) || !Guid.TryParse(projectId, out _))
            throw new ArgumentException("請指定案件 UUID。");
        if (values.TryGetValue("--fingerprints-json", out string? json)) {
            if (!values.TryGetValue("--revision", out string? revision)) throw new ArgumentException("請指定目前 --revision。");
            // Decoding into a hash set collapses duplicate fingerprints before the selection is
            // stored under the given revision.
            projects.SetWorkingSelection(projectId, Json.Decode<string[]>(json).ToHashSet(), revision);
        } else if (values.ContainsKey("--revision")) throw new ArgumentException("修改範圍須同時提供 --fingerprints-json 與 --revision。");
        // Single throws if the snapshot holds no project with this id, or more than one.
        CaseProject project = projects.Snapshot().Single(p => p.Id == projectId);
        _ = project.SelectedWorkingDocuments(); // 若目前範圍覆蓋度無效則會明確拒絕
        // Fingerprint lists are sorted ordinally for stable output, while documents keep the
        // project's own order.
        Console.WriteLine(Json.Encode(new {
            project = projectId,
            workingRevision = Projects.WorkingSelectionRevision(project),
            documentCount = project.Documents.Count,
            selectedFingerprints = project.SelectedWorkingFingerprints.Order(StringComparer.Ordinal).ToArray(),
            suggestedFingerprints = project.SuggestedWorkingFingerprints().Order(StringComparer.Ordinal).ToArray(),
            documents = project.Documents.Select(hash => new {
                fingerprint = hash,
                selected = project.SelectedWorkingFingerprints.Contains(hash)
            }).ToArray()
        }));
    }
}
