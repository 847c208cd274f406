/*
 * Runs the agent-facing commands of the CLI, chosen by args[0], and prints one JSON object to
 * standard output for each. agent-export writes the redacted document to a new folder under
 * AgentShare and saves a receipt that ties the output path and content hash to the job and its
 * export signature. agent-check later accepts only a file whose path and current hash match a
 * receipt, and whose job still passes the same checks. agent-recommend and agent-restore go
 * through the recovery index, and agent-analyze and agent-status report review progress for a
 * document.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace JalriZa.Cli;

/// <summary>
/// Stored as receipts/{Id}.json: Hash is the exported file's fingerprint, Fingerprint identifies
/// the job, Signature is the export signature checked again later, and Output is the exported path
/// looked up by agent-check.
/// </summary>
internal record AgentReceipt(string Id, string Hash, string Fingerprint, string Signature, string Source, string Output, bool Restorable);
internal static class AgentCommands
{
    static void Emit(object value) => Console.WriteLine(JalriZa.Core.Json.Encode(value));
    /// <summary>
    /// Reports awaiting_review whenever the handoff still needs human review, otherwise ready;
    /// readable is always false here.
    /// </summary>
    static void Status(JalriZa.Core.Job job, JalriZa.Core.LocalStore store)
    {
        var handoff = JalriZa.Engine.AgentHandoff.Status(job, store);
        Emit(new
        {
            status = handoff.RequiresHumanReview ? "awaiting_review" : "ready",
            requiresHumanReview = handoff.RequiresHumanReview,
            readable = false,
            units = handoff.Units,
            retainedUnits = handoff.RetainedUnits,
            reviewedUnits = handoff.ReviewedUnits,
            blankUnits = handoff.BlankUnits,
            pendingIssues = handoff.PendingIssues,
            pendingIdentities = handoff.PendingIdentities
        });
    }
    public static async Task Run(string[] args, JalriZa.Core.LocalStore store,
        JalriZa.Core.Workflow workflow, CancellationToken token)
    {
        var command = args[0];
        // Normalized to a full path because agent-check compares it directly with a receipt's
        // Output.
        var source = Path.GetFullPath(args[1]);
        // Holds one GUID-named folder per export plus the shared receipts folder.
        var root = Path.Combine(store.Root, "AgentShare");
        if (command == "agent-recommend")
        {
            var recommended = new JalriZa.Engine.RecoveryIndex(store).Candidates(source);
            Emit(new { status = "candidates",
                recommendedId = new JalriZa.Engine.RecoveryIndex(store).AutomaticCandidate(source),
                candidates = recommended.Select(c => new { id = c.Id, matched = c.Matched,
                    total = c.Total, complete = c.Complete, available = c.Available,
                    encrypted = c.Record.Encrypted }) });
            return;
        }
        if (command == "agent-restore")
        {
            // Expected form: agent-restore <source> --candidate <id>.
            if (args.Length != 4 || args[2] != "--candidate") throw new ArgumentException();
            var output = Directory.CreateDirectory(Path.Combine(store.Root, "RestoredDocuments"));
            // A reparse point is refused so the restored file, which contains personal data, is
            // not written through a link to some other location.
            if (output.Attributes.HasFlag(FileAttributes.ReparsePoint))
                throw new IOException("還原目錄無法使用。");
            var path = JalriZa.Engine.Documents.OutputName(source, "_已還原含個資",
                folder: output.FullName);
            var restored = await new JalriZa.Engine.RecoveryIndex(store)
                .RestoreDetailed(source, args[3], null, token: token, destination: path);
            Emit(new { status = "restored", output = restored.Path, readable = false,
                containsPersonalData = true, restorable = true, archive = restored.Archive });
            return;
        }
        // Every remaining command takes only the document path.
        if (args.Length != 2) throw new ArgumentException();
        string hash;
        if (command == "agent-check")
        {
            var folder = Path.Combine(root, "receipts");
            hash = await JalriZa.Core.LocalStore.Fingerprint(source, token);
            // A missing receipts folder gives an empty sequence, so the lookup below fails with
            // "unverified".
            var values = Directory.Exists(folder) ? Directory.GetFiles(folder, "*.json").Select(p =>
                JalriZa.Core.Json.Decode<AgentReceipt>(File.ReadAllText(p))) : [];
            // Both path and current content must match: a file edited after export hashes
            // differently and is rejected.
            var receipt = values.FirstOrDefault(r => r.Output == source && r.Hash == hash)
                ?? throw new InvalidOperationException("unverified");
            using var verification = store.BeginWork(receipt.Fingerprint);
            var job = verification.Store.Load(receipt.Fingerprint) ?? throw new InvalidOperationException("missing");
            await JalriZa.Core.LocalStore.ValidateSource(job, token);
            // Checks run in order: source, handoff proof, export signature, job currency. The file
            // is then hashed again to catch a change made while they ran.
            var verificationProof = JalriZa.Engine.AgentHandoff.Require(job, store, token);
            if (!JalriZa.Core.ExportProof.Matches(job, receipt.Signature, store))
                throw new InvalidOperationException("stale");
            verification.Store.RequireCurrent(job);
            if (receipt.Hash != await JalriZa.Core.LocalStore.Fingerprint(source, token)) throw new InvalidOperationException("changed");
            verificationProof.ValidateCurrent(token);
            Emit(new { status = "verified", verified = true, readable = true,
                restorable = receipt.Restorable, path = source, sha256 = hash });
        }
        else
        {
            var job = await workflow.Open(source, token: token);
            using var documentWork = store.BeginWork(job.Fingerprint);
            documentWork.Store.RequireCurrent(job);
            if (command == "agent-analyze")
            {
                // Analyzes every page (0 to Pages.Count-1) under the work lease, with a progress
                // callback that does nothing, then prints the status summary.
                job.AnalysisSettings = await new JalriZa.Core.Models(store)
                    .Prepare(null, token, job.AnalysisSettings);
                await workflow.Analyze(job, Enumerable.Range(0, job.Pages.Count), (_,_) => { }, token, lease: documentWork.Lease);
                Status(job, store); return;
            }
            if (command == "agent-status") { Status(job, store); return; }
            if (command != "agent-export") throw new ArgumentException();
            // The handoff proof taken here is validated again after the export.
            var handoff = JalriZa.Engine.AgentHandoff.Require(job, store, token);
            var id = Guid.NewGuid().ToString();
            var folder = Path.Combine(root, id);
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, "document" + Path.GetExtension(source));
            var exported = await JalriZa.Engine.Documents.Export(job, path, null, token);
            await workflow.RecordExport(job, exported.Path, token, documentWork.Lease, exported.Proof);
            // Marked restorable only when the source type is supported by TextDocument and the job
            // uses reversible redaction.
            var reversible = JalriZa.Engine.TextDocument.Supports(source) && job.UsesReversible;
            var digest = await JalriZa.Core.LocalStore.Fingerprint(exported.Path, token);
            // The job, source, handoff and signature are all checked again after exporting. The
            // receipt is written only if they pass, so an export that went stale leaves no receipt
            // and agent-check cannot verify it.
            documentWork.Store.RequireCurrent(job);
            await JalriZa.Core.LocalStore.ValidateSource(job, token);
            handoff.ValidateCurrent(token);
            if (!JalriZa.Core.ExportProof.Matches(job, job.ExportSignature, store))
                throw new InvalidOperationException("stale");
            var receipt = new AgentReceipt(id, digest, job.Fingerprint, job.ExportSignature,
                source, exported.Path, reversible);
            Directory.CreateDirectory(Path.Combine(root, "receipts"));
            JalriZa.Core.LocalStore.Write(Path.Combine(root, "receipts", $"{id}.json"), receipt);
            Emit(new { status = "exported", artifactId = id, path = exported.Path, sha256 = digest,
                readable = true, restorable = reversible });
        }
    }
}
