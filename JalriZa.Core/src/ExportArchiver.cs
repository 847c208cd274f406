/*
 * Publishes an archive record as a side effect after an export has been written, and classifies
 * whether its pages are reviewed. Finish queues the record in Pending, publishes it to Archive,
 * and only then removes the pending copy. It reports "disabled", "archived", "pending" or
 * "unrecorded" instead of throwing. Retry later walks the pending records, checks each output copy
 * through ExportArchiveLocations and moves each one into Archive independently.
 */
namespace JalriZa.Core;

using System.Security.Cryptography;

/// <summary>已驗證寫出並完成所有 review 的文件；發布歸檔紀錄是完成匯出寫出後的副作用。</summary>
public sealed record ExportArchiveCompletion(string Status, string? RecordId = null, string? Warning = null);

public sealed record ExportArchiveRetry(ExportArchiveCompletion[] Results, string[] InvalidRecords);

public sealed class ExportArchiver
{
    readonly string root;
    /// <summary>
    /// Archive and Pending are separate subfolders of root, so queued entries never mix with
    /// archived ones.
    /// </summary>
    public ExportArchiver(string root) { this.root = root; Archive = new(Path.Combine(root, "ExportArchive")); Pending = new(Path.Combine(root, "ExportArchivePending")); }
    public ExportArchiveStore Archive { get; }
    /// <summary>待補登紀錄與可用歸檔分開，避免破壞已驗證的歸檔事實檔。</summary>
    public ExportArchiveStore Pending { get; }
    /// <summary>只依已驗證記錄分類 review。</summary>
    public static string ReviewStatus(Job job, LocalStore store) =>
        ReviewStatus(job, OutputPageSelection.Resolve(job, store, null, null, null));
    /// <summary>
    /// An empty list is "pending". Each item must be blank, or a reviewed copy with no issue left
    /// "pending", or an in-range source page that is analyzed, reviewed and not Review.Pending.
    /// Source index 5 in a 5-page job fails the range check.
    /// </summary>
    public static string ReviewStatus(Job job, PdfPageArrangementItem[] pages) =>
        pages.Length != 0 && pages.All(item => item.Blank != null || (item.Copied is { } copied
            ? copied.Reviewed && copied.Issues.All(i => i.Resolution != "pending")
            : item.SourcePage is >= 0 and var source && source < job.Pages.Count && job.Pages[source] is { Analyzed: true, Reviewed: true } page && !Review.Pending(page)))
            ? "reviewed" : "pending";
    /// <summary>據已驗證寫出的文件發布歸檔；不影響該文件的寫出成功。</summary>
    public async Task<ExportArchiveCompletion> Finish(
        bool enabled, Func<Task<ExportArchiveRecord>> record)
    {
        if (!enabled) return new("disabled");
        try
        {
            var receipt = await record();
            receipt.Validate();
            // A failed queue write is swallowed so the Archive publish is still tried; queued
            // records whether a pending copy exists.
            var queued = false;
            try { await Pending.Publish(receipt); queued = true; }
            catch { }
            // The pending copy is never removed before a final publish is proven. Thus the export
            // itself and its already validated outcome remain usable when archiving stops here.
            try
            {
                await Archive.Publish(receipt);
                // A failed removal is ignored; the entry stays in Pending while the export still
                // counts as archived.
                if (queued) { try { Pending.RemovePending(receipt); } catch { } }
                return new("archived", receipt.Id);
            }
            catch
            {
                return new(queued ? "pending" : "unrecorded", queued ? receipt.Id : null,
                    queued ? "已儲存文件；歸檔尚未完成，待補登紀錄已保留。" : "已儲存文件，但無法保存歸檔紀錄。請保留此輸出路徑。");
            }
        }
        catch { return new("unrecorded", Warning: "已儲存文件，但無法保存歸檔紀錄。請保留此輸出路徑。"); }
    }
    public async Task<ExportArchiveCompletion> FinishConfigured(
        LocalStore store, Func<Task<ExportArchiveRecord>> record)
    {
        // A settings or archive-store fault must not hide that the already written PDF is usable.
        try { return await Finish(store.LoadSettings().ArchiveExports != false, record); }
        catch { return new("unrecorded", Warning: "已儲存文件，但無法讀取歸檔設定。請保留此輸出路徑。"); }
    }
    /// <summary>只把已驗證寫出的補登匯出發布到正式 ExportArchive，並逐筆保留結果。</summary>
    public async Task<ExportArchiveRetry> Retry(CancellationToken token = default)
    {
        var listing = Pending.List(null, null);
        var results = new List<ExportArchiveCompletion>();
        foreach (var record in listing.Records)
        {
            token.ThrowIfCancellationRequested();
            try
            {
                // The output path comes from a relocated pointer when one exists, and it must
                // still match before saving.
                var (path, availability) = await new ExportArchiveLocations(root).Inspect(record, token);
                if (availability != "available") throw new IOException("副本內容不符。");
                await Archive.Save(record, token, path);
                Pending.RemovePending(record);
                results.Add(new("archived", record.Id));
            }
            catch (OperationCanceledException) { throw; }
            catch { results.Add(new("pending", record.Id, "尚未補登；請確認原輸出檔仍存在且未變更，以及歸檔位置可寫入。")); }
        }
        // Records that the pending listing could not read are passed through next to the
        // per-record results.
        return new(results.ToArray(), listing.InvalidRecords);
    }
}
