/*
 * Exports chosen tables from a reviewed Office document as a new XLSX file, with an optional
 * sealed recovery file when the output is reversible. Run checks the format, the paths and the
 * current state of the job, and captures a proof and a case signature. It builds the workbook
 * through ReviewedTableWorkbook.Prepare and writes it to a staging folder beside the output.
 * Before publishing, it checks the state again and re-hashes the staged files, then moves the
 * workbook into place. Recovery registration and archiving run after that move, and a finally
 * block removes the staging files and any unpublished recovery file.
 */
using System.Runtime.InteropServices;
using JalriZa.Core;

namespace JalriZa.Engine;

public static class ReviewedTableExport
{
    public static async Task<ReviewedTableExportCompletion> Run(
        Job job,
        LocalStore store,
        bool reversible,
        int[] selected,
        string output,
        CancellationToken token = default,
        Action<string>? beforePublish = null,
        string? expectedProof = null)
    {
        // The format comes from the source extension, lowercased and without its dot, so
        // unsupported formats are rejected before any path or file work.
        var format = Path.GetExtension(job.Source).TrimStart('.').ToLowerInvariant(); if (!OfficeTableExtraction.Supports(format)) throw new InvalidDataException("請先辨識Office文件，再另存遮蔽表格。");
        var paths = new TableExtractionWorkflow(store, null); paths.ValidatePath(store.Root); paths.ValidatePath(job.Source); paths.ValidatePath(output);
        // The output must end in .xlsx (in any case) and must not exist yet, so the later
        // File.Move never replaces a file.
        if (!Directory.Exists(store.Root) || Path.GetExtension(output).ToLowerInvariant() != ".xlsx" || Path.Exists(output)) throw new IOException("請指定尚未存在的XLSX檔名。");
        store.RequireCurrent(job); job.ValidateExport(false, store);
        var projects = new Projects(store);
        var caseSignature = Signature();
        var proof = ExportProof.Capture(job, store);
        bool archiveEnabled = store.LoadSettings().ArchiveExports ?? true;
        if (expectedProof is not null)
        {
            // The prefix ties the proof to the output mode, so a preview taken as "reversible:"
            // followed by the proof fails here if the caller switches to permanent or the
            // decisions changed since.
            if (expectedProof != (reversible ? "reversible:" : "permanent:") + proof)
                throw new IOException("遮蔽決定已變更，請重新預覽後另存。");
        }
        var bytes = Documents.ReadTextBytes(job.Source); var document = Documents.ReadText(bytes, job.Source, TextCoordinateContext.For(job));
        // Job decisions are indexed by page, so a document whose unit count differs from the job's
        // page count cannot be matched.
        if (document.Units.Count != job.Pages.Count) throw new InvalidDataException("文件與遮蔽工作範圍不符。"); paths.LicenseStatus().Require(document.Info);
        // The staging folder sits in the output's own directory with a unique name, so concurrent
        // exports do not collide.
        var stage = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(output))!, ".jalriza-reviewed-tables-" + Guid.NewGuid());
        // recovery and recoveryHash stay null until a recovery file is written, and the finally
        // block relies on that.
        var temporary = Path.Combine(stage, "tables.xlsx"); paths.ValidatePath(stage); Directory.CreateDirectory(stage); string? recovery = null, recoveryHash = null;
        RecoveryPayload? payload = null; bool committed = false;
        try
        {
            var prepared = ReviewedTableWorkbook.Prepare(bytes, format, job, store, reversible, selected, token);
            // This hash goes into the receipt and the recovery payload, and the staged file must
            // still match it before publishing.
            string hash = Recovery.Hash(prepared.Data);
            await using (var file = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { await file.WriteAsync(prepared.Data, token); file.Flush(true); }
            // Single throws if the job's project is missing from the snapshot or appears twice.
            var project = job.ProjectId is null ? null : projects.Snapshot().Single(p => p.Id == job.ProjectId);
            var receipt = new ExportArchiveRecord(
                5,
                Guid.NewGuid().ToString("D"),
                DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", System.Globalization.CultureInfo.InvariantCulture),
                Path.GetFullPath(job.Source),
                job.Fingerprint,
                project?.Id,
                project?.Name,
                Path.GetFullPath(output),
                hash,
                prepared.Data.Length,
                reversible ? "reversible" : "permanent",
                ExportArchiver.ReviewStatus(job, store),
                "reviewed-tables-v1:" + Recovery.Hash(System.Text.Encoding.UTF8.GetBytes(
                    proof + "\n" + reversible + "\n" + string.Join(',', selected))),
                [new ExportArchiveInput(Path.GetFullPath(job.Source), job.Fingerprint, 0)],
                null,
                prepared.Origins.Select(t => new ExportTableOrigin(0, t.Part, t.TableIndex, t.SourceIndex)).ToArray());
            // The receipt is validated before anything is published, so an invalid record stops
            // the export while only staging files exist.
            receipt.Validate();
            // A recovery file is written only for reversible output where at least one replacement
            // token appears in the selected tables.
            if (reversible && prepared.Entries.Length > 0)
            {
                var directory = Path.Combine(store.Root, "Recovery"); paths.ValidatePath(directory); Directory.CreateDirectory(directory); recovery = Path.Combine(directory, "JalriZa-tables-" + Guid.NewGuid() + ".lrrestore"); paths.ValidatePath(recovery);
                // The payload holds the original bytes, their hash and the exported workbook's
                // hash, which binds a restore to this particular output.
                payload = new RecoveryPayload(1, format, bytes, Recovery.Hash(bytes), hash, [.. prepared.Entries]);
                var sealed_ = Recovery.Seal(payload); recoveryHash = Recovery.Hash(sealed_);
                await using var file = new FileStream(recovery, FileMode.CreateNew, FileAccess.Write, FileShare.None); await file.WriteAsync(sealed_, token); file.Flush(true);
            }
            // beforePublish gets the staged path; after it returns, the source and the job are
            // checked again because the awaited writes left time for changes.
            beforePublish?.Invoke(temporary); token.ThrowIfCancellationRequested(); await LocalStore.ValidateSource(job, token); store.RequireCurrent(job);
            if (Signature() != caseSignature || ExportProof.Capture(job, store) != proof)
                throw new IOException("人工決定或案件人物已變更，未匯出。");
            paths.LicenseStatus().Require(document.Info); paths.ValidatePath(output); paths.ValidatePath(temporary);
            if (await LocalStore.Fingerprint(temporary, token) != hash) throw new IOException("表格暫存已變更，未匯出。");
            if (recovery is not null) { paths.ValidatePath(recovery); if (await LocalStore.Fingerprint(recovery, token) != recoveryHash) throw new IOException("還原檔已變更，未匯出。"); }
            // committed is set only after the move succeeds, which tells the finally block to keep
            // the recovery file.
            token.ThrowIfCancellationRequested(); File.Move(temporary, output); committed = true;
            string recoveryStatus = "notRequired"; string? warning = null;
            if (recovery is not null && payload is not null)
            {
                // A failed registration does not undo the published workbook; it is reported as
                // registrationPending with a warning instead.
                try
                { new RecoveryIndex(store).Register(recovery, payload, Path.GetFileName(job.Source), job.ProjectId); recoveryStatus = "registered"; }
                catch
                { recoveryStatus = "registrationPending"; warning = "表格與還原檔已保存；還原清單登記未完成，可手動選擇還原檔。"; }
            }
            var archive = await new ExportArchiver(store.Root).Finish(archiveEnabled, () => Task.FromResult(receipt));
            return new(
                Path.GetFullPath(output),
                recovery,
                recoveryStatus,
                reversible ? "reversible" : "permanent",
                selected.Length,
                true,
                false,
                archive,
                warning);
        }
        finally
        {
            if (!committed && recovery is not null)
            {
                // The recovery file is deleted only if its contents still hash to what was
                // written, so a file replaced in the meantime is left in place.
                try { if (Recovery.Hash(File.ReadAllBytes(recovery)) == recoveryHash) File.Delete(recovery); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
            try { Directory.Delete(stage, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }

        // Throws if the job's fingerprint belongs to a project other than job.ProjectId, and
        // SingleOrDefault also throws if more than one project lists it; returns null for a job
        // with no project.
        string? Signature()
        {
            var projectForJob = projects.Snapshot().SingleOrDefault(p => p.Documents.Contains(job.Fingerprint));
            if (projectForJob?.Id != job.ProjectId) throw new IOException("文件所屬案件已變更。");
            return projectForJob is null ? null : Projects.BundleSignature(projectForJob);
        }
    }
}
