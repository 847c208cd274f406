/*
 * Keeps the file paths named by jobs, settings and worker requests inside one canonical workspace
 * root. The constructor canonicalizes the root, then rejects a drive root, a missing directory or
 * any overlap with the shared path, and checks that the state path lies inside the root. Canonical
 * rejects relative, dot-segment, control-character and (on Windows) reserved-name paths before
 * resolving them. RequirePath then demands containment and refuses reparse points along the path.
 * ValidateJob and ValidateRequest apply these checks to a job's or request's path fields, choosing
 * per operation whether Source is a project id or a path.
 */
using System.IO.Compression;
using System.Security.Cryptography;

namespace JalriZa.Core;

public sealed class PrivateWorkspace
{
    public string Root { get; }
    /// <summary>
    /// Windows paths compare case-insensitively and other systems compare ordinally, and every
    /// containment and root-equality test uses this.
    /// </summary>
    static StringComparison Comparison => OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
    public PrivateWorkspace(string root, string state, string shared)
    {
        Root = Canonical(root);
        // A root equal to its own path root, such as C:\, is refused, so the workspace can never
        // be a whole drive.
        if (Root == Path.GetPathRoot(Root) || !Directory.Exists(Root)) throw Invalid();
        RequirePath(state);
        // Both directions are checked, so with root C:\work a shared path of C:\work\pub or C:\ is
        // refused.
        if (Inside(Root, Canonical(shared)) || Inside(Canonical(shared), Root)) throw Invalid();
    }
    static IOException Invalid() => new("案件工作路徑不在指定保管範圍，或目錄已失效；未執行操作。");
    /// <summary>
    /// The appended separator stops C:\work from matching C:\workshop.
    /// </summary>
    static bool Inside(string root, string path) => path.Equals(root, Comparison) || path.StartsWith(root + Path.DirectorySeparatorChar, Comparison);
    static string Canonical(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path) || path.Any(char.IsControl)) throw Invalid();
        // Dot segments are refused before GetFullPath runs, so resolution cannot climb out of the
        // root.
        if (path.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries).Any(p => p is "." or "..")) throw Invalid();
        if (OperatingSystem.IsWindows())
        {
            string normalized = path.Replace('/', '\\');
            // Only the drive-letter form X:\ is accepted on Windows, which rules out UNC paths
            // such as \\server\share.
            if (normalized.Length < 3 || !char.IsAsciiLetter(normalized[0]) || normalized[1] != ':' || normalized[2] != '\\') throw Invalid();
            foreach (string part in normalized[3..].Split('\\', StringSplitOptions.RemoveEmptyEntries))
            {
                // The stem is the text before the first dot, so "nul.txt" has stem NUL and is
                // refused.
                string stem = part.Split('.')[0].ToUpperInvariant();
                bool invalid = part.EndsWith(' ') || part.EndsWith('.') || part.IndexOfAny([':', '*', '?', '"', '<', '>', '|']) >= 0 ||
                    stem is "CON" or "PRN" or "AUX" or "NUL" ||
                    (stem.Length == 4 && (stem.StartsWith("COM") || stem.StartsWith("LPT")) && "123456789¹²³".Contains(stem[3]));
                if (invalid) throw Invalid();
            }
        }
        // Dropping a trailing separator keeps comparisons consistent, so C:\work\ becomes C:\work.
        return Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
    }
    public void RequirePath(string path, bool allowRoot = false)
    {
        string canonical = Canonical(path);
        // The root's existence is checked again on each call, because the directory may vanish
        // after construction.
        if (!Inside(Root, canonical) || (!allowRoot && canonical.Equals(Root, Comparison)) || !Directory.Exists(Root)) throw Invalid();
        string anchor = Path.GetPathRoot(canonical)!;
        // Each prefix is built from the drive root down, so components above the workspace root
        // are also checked. Components that do not exist yet are skipped by the catches, which
        // lets paths for outputs that have not been created yet pass.
        foreach (string part in canonical[anchor.Length..].Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries))
        {
            anchor = Path.Combine(anchor, part);
            try { if ((File.GetAttributes(anchor) & FileAttributes.ReparsePoint) != 0) throw Invalid(); }
            catch (FileNotFoundException) { }
            catch (DirectoryNotFoundException) { }
        }
    }
    /// <summary>
    /// Null means the field is absent and is accepted.
    /// </summary>
    void Optional(string? path) { if (path != null) RequirePath(path); }
    /// <summary>
    /// An output directory may be the workspace root itself.
    /// </summary>
    public void ValidateSettings(Settings? settings)
    { if (settings?.OutputDirectory is { } directory) RequirePath(directory, allowRoot: true); }
    public void ValidateJob(Job job)
    {
        RequirePath(job.Source); foreach (string source in job.Sources) RequirePath(source);
        Optional(job.LastOutput); foreach (HistoryEvent evt in job.Events) Optional(evt.Output);
        ValidateSettings(job.AnalysisSettings);
    }
    public void ValidateRequest(WorkerRequest request, LocalStore store)
    {
        if (!Directory.Exists(store.Root)) throw Invalid();
        // The store must exist and sit strictly below the root.
        RequirePath(store.Root);
        void Project(string projectId)
        {
            // Only the hyphenated 36-character "D" form is accepted, and anything else is refused
            // before the store is read.
            if (!Guid.TryParseExact(projectId, "D", out _)) throw Invalid();
            CaseProject project = new Projects(store).Snapshot().SingleOrDefault(p => p.Id == projectId) ?? throw Invalid();
            foreach (string source in project.SourcePaths.Values) RequirePath(source);
            foreach (string folder in project.Folders) RequirePath(folder, allowRoot: true);
            // Documents for which Load returns null are skipped.
            foreach (string documentId in project.Documents)
            {
                Job? job = store.Load(documentId);
                if (job != null) ValidateJob(job);
            }
        }
        // For these operations Source holds a project id, not a path.
        bool searches = request.Operation is "case-references" or "index-case" or "search-case" or "bundle" or "bundle-folder";
        // These operations may leave Source empty, but a non-empty Source is still checked.
        bool projectlessSource = request.Operation.StartsWith("table-session-", StringComparison.Ordinal) ||
            request.Operation.StartsWith("comparison-session-", StringComparison.Ordinal) ||
            request.Operation is "recovery-list" or "images-to-pdf" or "merge" or "agent-handoff-statuses" ||
            (request.Operation == "signature-art" && request.Artwork?.Mode is "typed" or "ink");
        if (searches) Project(request.Source);
        else if (!projectlessSource || !string.IsNullOrEmpty(request.Source)) RequirePath(request.Source, allowRoot: request.Operation == "recovery-scan");
        if (request.Operation is "recovery-restore" or "recovery-approval-snapshot" or "recovery-approval-confirm")
        {
            // Exactly one candidate is required.
            if (request.Sources is not { Length: 1 }) throw Invalid();
            string candidate = request.Sources[0];
            // A confirmation must name the same candidate as its RestoreSelection.
            if (request.Operation == "recovery-approval-confirm" && (request.RestoreSelection == null || request.RestoreSelection.CandidateId != candidate)) throw Invalid();
            // "project:" and "archive:" are both 8 characters long, so candidate[8..] is the id or
            // hash that follows.
            if (candidate.StartsWith("project:", StringComparison.Ordinal)) Project(candidate[8..]);
            else if (!candidate.Equals("auto", StringComparison.Ordinal) && !(candidate.StartsWith("archive:", StringComparison.Ordinal) && PageTransferSnapshot.HashValid(candidate[8..]))) throw Invalid();
        }
        else if (request.Operation == "restore-project")
        {
            if (request.Sources is not { Length: 1 }) throw Invalid();
            Project(request.Sources[0]);
        }
        else if (request.Operation == "agent-handoff-statuses")
            foreach (string bundleId in request.Sources ?? [])
            {
                // Bundle ids must pass HashValid before they are used as store keys.
                if (!PageTransferSnapshot.HashValid(bundleId)) throw Invalid();
                Job? job = store.Load(bundleId); if (job != null) ValidateJob(job);
            }
        else foreach (string source in request.Sources ?? []) RequirePath(source);
        // Optional paths are checked only when they are present.
        Optional(request.Output); Optional(request.RecoveryOutput); Optional(request.ProgressFile); Optional(request.LocatedSource);
        if (request.Content?.Change is { } change) { Optional(change.ImagePath); Optional(change.FontPath); }
        if (request.Job != null) ValidateJob(request.Job);
        if (request.CaseHit != null) RequirePath(request.CaseHit.Source);
        foreach (ComparisonSource source in request.ComparisonInputs ?? []) { RequirePath(source.Original); RequirePath(source.Pdf); }
        ValidateSettings(request.Settings);
        // Nested objects apply their own validation.
        request.TransferBundle?.Validate();
        request.Arrangement?.Validate();
        request.RestoreSelection?.Validate();
    }
}
