using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace JalriZa.Core;

public record BatchSource(string Fingerprint, string Source, Settings? Settings = null);
public sealed record BatchItem
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public required string Fingerprint { get; init; }
    public required string Source { get; set; }
    // Whether this file is outside the project's active selection. Stored
    // rather than computed so it can be applied to a snapshot directly.
    public bool? ExcludedByScope { get; set; }
    [JsonIgnore] public bool IsExcluded => ExcludedByScope ?? false;
    public bool? AutoExport { get; set; }
    // Ordinary queue items leave both fields null; they are only written
    // when set.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? Conversion { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? ConversionPhase { get; set; }
    /// <summary>
    /// Cancelling is allowed only while the item is still waiting or running and no conversion
    /// phase has been recorded.
    /// </summary>
    [JsonIgnore] public bool CanCancelConversion => Conversion is not null
        && ConversionPhase is null
        && State is "queued" or "paused" or "running";
    public string? Output { get; set; }
    public string? ExportError { get; set; }
    public Settings Settings { get; init; } = new();
    public string State { get; set; } = "queued";
    public Guid? Attempt { get; set; }
    public int Attempts { get; set; }
    public double Fraction { get; set; }
    public string? Message { get; set; } = "等待辨識";
    public double ElapsedSeconds { get; set; }
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;
}
public sealed class BatchSnapshot
{
    public int Version { get; set; } = 1;
    public Guid ProjectId { get; set; }
    public List<BatchItem> Items { get; set; } = [];
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;
    // Null means the project never chose this option.
    public bool? AutoExport { get; set; }
    public string? LastReportScopeSignature { get; set; }
    public bool PauseRequested { get; set; }
    public bool VerifiedForAI => false;
    /// <summary>
    /// Returns a new snapshot and does not modify this one. Each item is copied with its exclusion
    /// recomputed: an item is excluded exactly when its fingerprint is absent from the selected
    /// set. An empty set excludes every item.
    /// </summary>
    public BatchSnapshot ApplyingSelection(HashSet<string> selected) => new()
    {
        Version = 3,
        ProjectId = ProjectId,
        LastReportScopeSignature = LastReportScopeSignature,
        AutoExport = AutoExport,
        PauseRequested = PauseRequested,
        UpdatedAt = UpdatedAt,
        Items = Items.Select(i => i with { ExcludedByScope = !selected.Contains(i.Fingerprint) }).ToList()
    };
}
public record BatchOutcome(
    bool NeedsAttention = false,
    string Message = "辨識完成，可開啟檢查或匯出",
    string? Output = null,
    string? ExportError = null);
public sealed class BatchPause : Exception;
// The fingerprint no longer matches (the file changed, or its path can no
// longer be read). Typed so ordinary engine/export exceptions stay distinct.
// The message is user-facing, not just a diagnostics name.
sealed class BatchSourceFailure : Exception
{
    public BatchSourceFailure(bool changed) : base(changed
        ? "原檔內容已改變，請更新案件資料夾後重新排隊"
        : "原檔遺失或無法讀取，請重新指定檔案後重試")
    {
    }
}
// Holding one exclusive lock file per project directory makes runners of the
// same project take turns.
public sealed class BatchRunLease : IDisposable
{
    internal readonly string Directory;
    internal readonly Guid Project;
    readonly FileStream held;
    internal bool Closed { get; private set; }
    internal BatchRunLease(string directory, Guid project)
    {
        Directory = directory; Project = project;
        // FileShare.None makes the open fail while another handle holds the file. The file is
        // never deleted, so only the open handle acts as the lock.
        held = new(Path.Combine(directory, "runner.lock"),
            FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
    }
    public void Dispose()
    {
        Closed = true;
        held.Dispose();
    }
}
public static class BatchQueueRunner
{
    /// <summary>
    /// A read or permission error means the source is missing or unreadable, and a different hash
    /// means it changed. Cancellation passes through unchanged so it becomes a pause rather than a
    /// failure.
    /// </summary>
    static async Task ValidateSource(BatchItem item, CancellationToken token)
    {
        string current;
        try { current = await LocalStore.Fingerprint(item.Source, token); }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
        catch (IOException) { throw new BatchSourceFailure(false); }
        catch (UnauthorizedAccessException) { throw new BatchSourceFailure(false); }
        if (current != item.Fingerprint) throw new BatchSourceFailure(true);
    }
    public static async Task<BatchSnapshot> Run(BatchQueueStore store, Guid project,
        Func<BatchItem, Action<double, string>, CancellationToken, Task<BatchOutcome>> execute,
        CancellationToken token = default, string? projectName = null,
        Func<HashSet<string>?>? selection = null)
    {
        token.ThrowIfCancellationRequested();
        // The lease is held for the whole run, including the report. A second runner for the same
        // project blocks here, or fails to open the lock file.
        using var lease = store.Lease(project);
        // Apply the current selection first, then prepare the queue under
        // the lease.
        if (selection is not null) store.ApplySelection(project, selection(), lease);
        store.Prepare(project, lease);
        var hadWork = false;
        while (!token.IsCancellationRequested)
        {
            BatchItem item;
            try
            {
                // The selection is re-read on every claim, so a file deselected while another runs
                // is not claimed next. A null return ends the loop normally.
                var current = store.Claim(project, lease, selection?.Invoke());
                if (current is null) break;
                item = current;
            }
            catch (BatchPause) { break; }
            hadWork = true;
            var timer = Stopwatch.StartNew();
            try
            {
                token.ThrowIfCancellationRequested();
                await ValidateSource(item, token);
                var result = await execute(item, (fraction, message) =>
                {
                    token.ThrowIfCancellationRequested();
                    // Checking the token inside the progress callback lets cancellation take
                    // effect at the next progress report, even if the engine ignores the token.
                    store.Progress(project, item, fraction, message, timer.Elapsed.TotalSeconds, lease);
                }, token);
                // A converted input that produced output skips the second
                // check; everything else is verified again before finishing.
                if (item.Conversion is null || result.Output is null)
                { token.ThrowIfCancellationRequested(); await ValidateSource(item, token); }
                // Outcomes map to exactly two states: "attention" when the runner flagged the
                // item, otherwise "completed". The output and export error are stored with the
                // state.
                store.Finish(project, item, result.NeedsAttention ? "attention" : "completed",
                    result.Message, timer.Elapsed.TotalSeconds, lease,
                    result.Output, result.ExportError);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                store.Finish(project, item, "paused", "已暫停；保留完成進度，可稍後接續",
                    timer.Elapsed.TotalSeconds, lease);
                break;
            }
            // A pause raised while an item runs is a clean pause too, not a
            // failed item.
            catch (BatchPause)
            {
                store.Finish(project, item, "paused", "已暫停；保留完成進度，可稍後接續",
                    timer.Elapsed.TotalSeconds, lease);
                break;
            }
            catch (Exception ex)
            {
                // Only source failures show their own message. Other exceptions get a generic
                // retry hint so engine or export details are not shown to the user.
                store.Finish(project, item, "failed",
                    ex is BatchSourceFailure ? ex.Message : "此文件未完成；請檢查辨識紀錄後重試",
                    timer.Elapsed.TotalSeconds, lease);
            }
        }
        // Re-select before reporting so a change made while a file ran is
        // reflected in the report.
        if (selection is not null) store.ApplySelection(project, selection(), lease);
        var final = store.Snapshot(project);
        var signature = BatchReport.ScopeSignature(final);
        // Changing the saved document set is itself report-worthy even when no
        // existing document ran; the signature makes ordinary reopening quiet.
        if ((hadWork || (selection is not null && final.LastReportScopeSignature != signature))
            && projectName is not null)
        {
            try
            {
                LocalStore.WriteAtomicText(BatchReport.LatestPath(store.Directory, project),
                    BatchReport.Html(final, projectName));
                // The reported scope is recorded only after the report was
                // written.
                if (selection is not null)
                {
                    // If this write fails after the report was saved, the exception propagates and
                    // the signature stays unrecorded, so the next run writes the report again.
                    store.RecordReportedScope(project, signature, lease);
                    // The returned snapshot reflects the recorded signature too.
                    final.LastReportScopeSignature = signature;
                }
            }
            // Completed file states stay saved even if the report cannot be
            // written.
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Only I/O and permission errors are wrapped. Other exceptions propagate as they
                // are.
                throw new IOException("文件處理狀態已保存，但工作報告寫入失敗。可在清單中另存處理報告。", ex);
            }
        }
        return final;
    }
}
