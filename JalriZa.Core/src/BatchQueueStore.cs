/*
 * Keeps a per-project batch queue as one JSON file in a private folder, and changes it only
 * through Transaction, which serializes writers and re-checks the queue's rules before and after
 * each change. A run works in order: a lease is taken, Prepare recovers items left mid-run, Claim
 * hands out one queued item at a time, Progress and Finish report on it, and Finish settles its
 * state. Conversions add a phase: CancelConversion marks "cancelling", BeginPublishing marks
 * "publishing", and Finish or Prepare settles either phase. PauseRequested is shared state: Claim,
 * Progress and BeginPublishing throw BatchPause while it is set, and only Prepare clears it.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using static JalriZa.Core.FolderDiscovery;

namespace JalriZa.Core;

public sealed class BatchQueueStore
{
    /// <summary>
    /// A fixed pool of 64 lock objects. Stores built for the same directory (compared
    /// case-insensitively) always pick the same object. Unrelated directories whose hashes land in
    /// the same slot also share one, which only adds waiting.
    /// </summary>
    static readonly object[] Gates = Enumerable.Range(0, 64).Select(_ => new object()).ToArray();
    readonly object gate;
    public string Directory { get; }
    public BatchQueueStore(string? directory = null)
    {
        // With no argument the queue lives under a BatchQueues folder in LocalStore's root;
        // GetFullPath makes Authorize's string comparison of directories independent of relative
        // spelling.
        Directory = Path.GetFullPath(directory ?? Path.Combine(new LocalStore().Root, "BatchQueues"));
        gate = Gates[(int)((uint)StringComparer.OrdinalIgnoreCase.GetHashCode(Directory) % Gates.Length)];
        System.IO.Directory.CreateDirectory(Directory);
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(Directory, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }
    public BatchRunLease Lease(Guid project) => new(Directory, project);
    /// <summary>
    /// The in-process lock does not cover other processes, so an exclusive FileShare.None handle on
    /// catalog.lock does. A sharing failure is retried every 20 ms while less than 2 seconds have
    /// passed; after that the IOException escapes to the caller.
    /// </summary>
    FileStream CatalogLock()
    {
        Stopwatch timer = Stopwatch.StartNew();
        while (true)
        {
            try { return new FileStream(Path.Combine(Directory, "catalog.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException) when (timer.Elapsed < TimeSpan.FromSeconds(2)) { Thread.Sleep(20); }
        }
    }
    /// <summary>
    /// Every read and write passes through here. The file is decoded, or a fresh snapshot is made
    /// when none exists, then validated, handed to action to mutate, validated again, and written.
    /// If action or either validation throws, nothing is written, so a rejected change leaves the
    /// stored file as it was.
    /// </summary>
    T Transaction<T>(Guid project, Func<BatchSnapshot, T> action)
    {
        lock (gate) using (CatalogLock())
        {
            string path = Path.Combine(Directory, project + ".json");
            const int maxQueue = 32 * 1024 * 1024;
            // The length is checked before reading, so a file over 32 MiB is never loaded into
            // memory.
            if (File.Exists(path) && new FileInfo(path).Length > maxQueue) throw new InvalidDataException("批次紀錄過大。");
            string? previous = File.Exists(path) ? File.ReadAllText(path) : null;
            BatchSnapshot value = previous is null ? new() { ProjectId = project } : Json.Decode<BatchSnapshot>(previous);
            Validate(value, project);
            T result = action(value);
            // A second validation catches a mutation that breaks an invariant, such as a
            // Conversion on a version-1 queue, before it can be saved.
            Validate(value, project);
            string encoded = Json.Encode(value);
            if (Encoding.UTF8.GetByteCount(encoded) > maxQueue) throw new InvalidDataException("批次紀錄過大，請分案處理。");
            // The write is skipped when the encoding equals the text just read. A missing file
            // compares against null, so even a plain Snapshot of a new project creates its file.
            if (encoded != previous) LocalStore.Write(path, value);
            return result;
        }
    }
    static void Validate(BatchSnapshot value, Guid project)
    {
        // A scope signature is only allowed in version 3, and only as 64 lowercase hex characters;
        // uppercase digits fail.
        bool signature = value.LastReportScopeSignature is not null && (
            value.Version != 3
            || value.LastReportScopeSignature.Length != 64
            || !value.LastReportScopeSignature.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f'));
        // The rules cover the following: at most 10,000 items, unique ids and fingerprints, at
        // most one running item, and an Attempt present exactly when an item is running.
        // Conversions need version 2 or later, and a phase is allowed only while running. Messages
        // and export errors are capped at 1000 characters. Callers truncate text to stay inside
        // these limits.
        if (signature || value.Version is not (1 or 2 or 3) || value.ProjectId != project ||
            value.Items.Count > 10_000 ||
            value.Items.Select(i => i.Id).Distinct().Count() != value.Items.Count ||
            value.Items.Select(i => i.Fingerprint).Distinct().Count() != value.Items.Count ||
            value.Items.Count(i => i.State == "running") > 1 ||
            value.Items.Any(i => i.Fingerprint.Length != 64 || !i.Fingerprint.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f') ||
                !Path.IsPathFullyQualified(i.Source) || i.Conversion is not null && (value.Version < 2 || !BatchConversionFormat.Parse(i.Conversion).Supports(i.Source)) ||
                value.Version < 3 && i.ExcludedByScope is not null ||
                i.State == "cancelled" && i.Conversion is null ||
                i.ConversionPhase is not null && (i.State != "running" || i.Conversion is null || i.ConversionPhase is not ("cancelling" or "publishing")) ||
                !new[] { "cancelled", "queued", "running", "paused", "completed", "attention", "failed" }.Contains(i.State) ||
                i.Attempts < 0 || i.Attempts >= 1_000_000 || !double.IsFinite(i.Fraction) || i.Fraction is < 0 or > 1 ||
                !double.IsFinite(i.ElapsedSeconds) || i.ElapsedSeconds < 0 ||
                i.Message.Length > 1000 || i.Output != null && !Path.IsPathFullyQualified(i.Output) ||
                i.ExportError?.Length > 1000 ||
                (i.State == "running") != i.Attempt.HasValue))
            throw new InvalidDataException("批次紀錄格式不符，未覆蓋原紀錄。");
        // Item settings run their own validation after the queue-level rules pass.
        foreach (BatchItem item in value.Items) item.Settings?.Validate();
    }
    internal void ApplySelection(Guid project, HashSet<string> selected, BatchRunLease lease)
    {
        Authorize(lease, project);
        Transaction(project, v =>
        {
            v.Version = 3;
            // Each item is in scope only if its fingerprint is in the selected set, so an empty
            // set excludes everything.
            foreach (BatchItem item in v.Items) item.ExcludedByScope = !selected.Contains(item.Fingerprint);
            return true;
        });
    }

    internal void RecordReportedScope(Guid project, string signature, BatchRunLease lease)
    {
        Authorize(lease, project);
        Transaction(project, value => { value.LastReportScopeSignature = signature; return true; });
    }
    /// <summary>
    /// The returned object is decoded fresh inside the transaction, so changes the caller makes to
    /// it never reach the file unless passed back through another method.
    /// </summary>
    public BatchSnapshot Snapshot(Guid project) => Transaction(project, v => v);
    public BatchSnapshot Enqueue(Guid project, IEnumerable<BatchSource> sources)
        => EnqueueWithAdditions(project, sources).Snapshot;

    /// <summary>
    /// A fingerprint already queued is updated rather than added. The second element lists only the
    /// ids appended in this call, which are the items after the original count.
    /// </summary>
    internal (BatchSnapshot Snapshot, Guid[] Added) EnqueueWithAdditions(Guid project, IEnumerable<BatchSource> sources)
    {
        return Transaction(project, value =>
        {
            int before = value.Items.Count;
            foreach (BatchSource source in sources)
            {
                if (!Supports(source.Source))
                    throw new InvalidDataException("批次文件格式不支援。");
                BatchItem? existing = value.Items.FirstOrDefault(i => i.Fingerprint == source.Fingerprint);
                if (existing is not null)
                {
                    // A source may only replace an existing one with the same extension family.
                    // For example, a.jpg replacing b.JPEG passes, but a.png replacing b.jpg
                    // throws, and because of the throw no source in the batch is saved.
                    if (JpegVariantKey(source.Source) != JpegVariantKey(existing.Source))
                        throw new InvalidDataException("同一內容副檔名不同，未變更批次。");
                    // A running item keeps its path, so the worker's file does not change under
                    // it.
                    if (existing.State != "running") existing.Source = Path.GetFullPath(source.Source);
                }
                else value.Items.Add(new()
                {
                    Fingerprint = source.Fingerprint, Source = Path.GetFullPath(source.Source), Settings = source.Settings
                });
            }
            value.UpdatedAt = DateTimeOffset.UtcNow;
            return (value, value.Items.Skip(before).Select(item => item.Id).ToArray());
        });
    }
    public void ScheduleConversion(Guid project, HashSet<Guid> ids, string key)
    {
        BatchConversionFormat format = BatchConversionFormat.Parse(key);
        Transaction(project, queue =>
        {
            BatchItem[] selected = queue.Items.Where(item => ids.Contains(item.Id)).ToArray();
            // Every id must exist, and none may be running or unsupported by the format. An empty
            // set is rejected.
            if (ids.Count == 0 || ids.Count != selected.Length ||
                selected.Any(item => item.State == "running" || !format.Supports(item.Source)))
                throw new InvalidOperationException($"請選取可轉為「{format.Title}」的文件，並等候已開始的工作完成。");
            // The version is raised to at least 2 because Validate rejects a Conversion below
            // version 2; a version-1 queue becomes 2, and a version-3 queue stays 3.
            queue.Version = Math.Max(2, queue.Version);
            queue.UpdatedAt = DateTimeOffset.UtcNow;
            foreach (BatchItem item in selected)
            {
                item.Conversion = key; item.State = "queued"; item.Fraction = 0;
                item.Message = "等待轉為" + format.Title; item.Output = null; item.ExportError = null;
                item.UpdatedAt = queue.UpdatedAt;
            }
            return true;
        });
    }
    public void CancelConversion(Guid project, HashSet<Guid> ids)
    {
        Transaction(project, queue =>
        {
            BatchItem[] selected = queue.Items.Where(item => ids.Contains(item.Id)).ToArray();
            if (ids.Count == 0 || selected.Length != ids.Count || selected.Any(item => !item.CanCancelConversion))
                throw new InvalidOperationException("請選取等待、暫停或處理中的轉檔。已進入儲存步驟的副本會完成寫入。");
            queue.UpdatedAt = DateTimeOffset.UtcNow;
            foreach (BatchItem item in selected)
            {
                // A running conversion cannot be stopped here. It is only marked, and Finish later
                // turns "cancelling" into "cancelled".
                if (item.State == "running")
                {
                    item.ConversionPhase = "cancelling";
                    item.Message = "正在取消轉檔";
                }
                else
                {
                    item.State = "cancelled"; item.Message = "已取消轉檔，可選取後重新排隊";
                }
                item.UpdatedAt = queue.UpdatedAt;
            }
            return true;
        });
    }
    public void BeginPublishing(BatchPublication ticket, string fingerprint, string format)
        => Transaction(ticket.Project, queue =>
        {
            // The item must match the ticket's attempt, fingerprint and format. A phase already
            // set, including "cancelling", means the cancel won.
            BatchItem? item = queue.Items.SingleOrDefault(i => i.Id == ticket.Item &&
                i.Attempt == ticket.Attempt && i.State == "running" && i.Fingerprint == fingerprint && i.Conversion == format);
            if (item is null || item.ConversionPhase is not null) throw new InvalidOperationException("轉檔已取消或工作已變更。");
            // The pause check comes before the phase is set, so a paused run never enters
            // publishing.
            if (queue.PauseRequested) throw new BatchPause();
            item.ConversionPhase = "publishing";
            item.Message = "正在儲存轉檔副本";
            item.UpdatedAt = queue.UpdatedAt = DateTimeOffset.UtcNow;
            return true;
        });
    public void Move(Guid project, HashSet<Guid> ids, BatchMove direction)
    {
        Transaction(project, value =>
        {
            // Only queued or paused items are reordered. They stay within the list slots they
            // already occupy, so running or finished items keep their indexes.
            int[] waitingIndexes = Enumerable.Range(0, value.Items.Count).Where(i => value.Items[i].State is "queued" or "paused").ToArray();
            BatchItem[] waiting = waitingIndexes.Select(i => value.Items[i]).ToArray();
            // Enum.IsDefined rejects integer values cast to BatchMove that are not named members.
            if (!Enum.IsDefined(direction) || ids.Count == 0 || !ids.IsSubsetOf(waiting.Select(i => i.Id)))
                throw new InvalidOperationException("只能調整等待或暫停的文件；請重新選取。");
            if (direction == BatchMove.First)
                waiting = waiting.Where(item => ids.Contains(item.Id)).Concat(waiting.Where(item => !ids.Contains(item.Id))).ToArray();
            else
            {
                int step = direction == BatchMove.Up ? -1 : 1;
                // Moving up walks from the front and moving down from the back, so a selected
                // block shifts as a unit. With waiting [A,B,C,D] and ids {C,D} moving Up: C swaps
                // with B giving [A,C,B,D], then D swaps with B giving [A,C,D,B].
                foreach (int index in step < 0 ? Enumerable.Range(0, waiting.Length) : Enumerable.Range(0, waiting.Length).Reverse())
                {
                    int target = index + step;
                    // A selected item whose target is also selected stays put. So {A,B} moving Up
                    // does nothing, because A is at the edge and B would land on A.
                    if (!ids.Contains(waiting[index].Id) || target < 0 || target >= waiting.Length || ids.Contains(waiting[target].Id)) continue;
                    (waiting[index], waiting[target]) = (waiting[target], waiting[index]);
                }
            }
            for (int i = 0; i < waitingIndexes.Length; i++) value.Items[waitingIndexes[i]] = waiting[i];
            value.UpdatedAt = DateTimeOffset.UtcNow;
            return true;
        });
    }
    public void SetAutoExport(Guid project, bool enabled, Func<HashSet<string>>? selection = null)
    {
        using BatchRunLease lease = Lease(project);
        // The scope selection is saved in its own transaction before the auto-export flag is
        // changed.
        if (selection is not null) ApplySelection(project, selection(), lease);
        Transaction(project, value =>
        {
            value.AutoExport = enabled;
            if (enabled)
                foreach (BatchItem item in value.Items.Where(i => !i.IsExcluded && i.State == "completed" && i.Output is null))
                {
                    item.State = "queued";
                    item.Message = "等待另存已辨識結果";
                }
            value.UpdatedAt = DateTimeOffset.UtcNow;
            return true;
        });
    }
    public void Pause(Guid project)
        => Transaction(project, v => { v.PauseRequested = true; v.UpdatedAt = DateTimeOffset.UtcNow; return true; });
    public void Retry(Guid project, HashSet<Guid> ids)
    {
        Transaction(project, v =>
        {
            // An empty id set passes both checks and only refreshes UpdatedAt. A retried item
            // keeps its Conversion, so a cancelled conversion resumes as a conversion.
            if (!ids.IsSubsetOf(v.Items.Select(i => i.Id)) || v.Items
                .Where(i => ids.Contains(i.Id)).Any(i => i.IsExcluded || i.State is not ("failed" or "attention" or "paused" or "cancelled")))
                throw new InvalidOperationException("只能重試範圍內已取消、失敗、待處理或暫停的文件；請先納入範圍。");
            foreach (BatchItem item in v.Items.Where(i => ids.Contains(i.Id)))
            { item.State = "queued"; item.Message = "等待接續辨識"; }
            v.UpdatedAt = DateTimeOffset.UtcNow;
            return true;
        });
    }
    void Authorize(BatchRunLease lease, Guid project)
    {
        // The directory is compared with ordinal string equality against this store's full path.
        if (lease.Closed || lease.Directory != Directory || lease.Project != project)
            throw new InvalidOperationException("批次執行權不符。");
    }
    public void Prepare(Guid project, BatchRunLease lease)
    {
        Authorize(lease, project);
        Transaction(project, v =>
        {
            // Items still marked running, or paused and in scope, were left by an earlier run.
            // Their phase decides the outcome: a pending cancel completes, an interrupted publish
            // needs checking, and anything else is queued again.
            foreach (BatchItem item in v.Items.Where(i =>
                         i.State == "running" || (!i.IsExcluded && i.State == "paused")))
            {
                (item.State, item.Message) = item.ConversionPhase switch
                {
                    "cancelling" => ("cancelled", "已取消轉檔"),
                    "publishing" => ("attention", "上次儲存副本時中斷，請核對輸出資料夾後再重試"),
                    _ => ("queued", "接續上次未完成的工作")
                };
                // Attempt is cleared because Validate only allows it on running items, and stale
                // Finish or Progress calls that carry the old attempt will then fail.
                item.Attempt = null;
                item.ConversionPhase = null;
            }
            v.PauseRequested = false;
            v.UpdatedAt = DateTimeOffset.UtcNow;
            return true;
        });
    }
    public BatchItem? Claim(Guid project, BatchRunLease lease, HashSet<string>? selected = null)
    {
        Authorize(lease, project);
        return Transaction(project, v =>
        {
            // The scope is applied inside the claim's own transaction. If the pause check below
            // throws, the new scope is not saved either.
            if (selected is not null)
            {
                v.Version = 3;
                foreach (BatchItem entry in v.Items) entry.ExcludedByScope = !selected.Contains(entry.Fingerprint);
            }
            if (v.PauseRequested) throw new BatchPause();
            if (v.Items.Any(i => i.State == "running"))
                throw new InvalidOperationException("已有文件正在處理。");
            // The first queued in-scope item in list order wins, so Move determines what is
            // claimed next.
            BatchItem? item = v.Items.FirstOrDefault(i => !i.IsExcluded && i.State == "queued");
            if (item is null) return null;
            item.AutoExport = v.AutoExport is true; item.Output = null; item.ExportError = null;
            // Attempt counts upward with each claim; Validate rejects a value of 1,000,000 or
            // more.
            item.State = "running"; item.Attempt = Guid.NewGuid(); item.Attempts++;
            item.Fraction = 0; item.Message = "準備辨識";
            item.UpdatedAt = DateTimeOffset.UtcNow;
            v.UpdatedAt = DateTimeOffset.UtcNow;
            // A shallow record copy is returned, whose Attempt and ElapsedSeconds the caller
            // passes back to Progress and Finish.
            return item with { };
        });
    }
    public void Progress(Guid project, BatchItem item, double fraction, string message, double elapsed, BatchRunLease lease)
    {
        Authorize(lease, project);
        Transaction(project, v =>
        {
            // Matching the Attempt as well as the Id rejects replies from a claim that Prepare or
            // Finish has already ended.
            BatchItem? current = v.Items.SingleOrDefault(i => i.Id == item.Id && i.State == "running" && i.Attempt == item.Attempt);
            if (current is null) throw new InvalidOperationException("批次回覆已過期。");
            if (v.PauseRequested) throw new BatchPause();
            if (!double.IsFinite(fraction) || fraction is < 0 or > 1 || !double.IsFinite(elapsed) || elapsed < 0)
                throw new InvalidDataException("批次進度無效。");
            current.Fraction = fraction;
            current.Message = message[..Math.Min(1000, message.Length)];
            // Elapsed time is added to the caller's copy, not to the stored value, so elapsed must
            // be the total since the claim. Claimed at 30 s, reports of 5 and then 8 give 35 and
            // then 38.
            current.ElapsedSeconds = item.ElapsedSeconds + elapsed;
            current.UpdatedAt = DateTimeOffset.UtcNow;
            v.UpdatedAt = DateTimeOffset.UtcNow;
            return true;
        });
    }
    public void Finish(Guid project, BatchItem item, string state, string message, double elapsed,
        BatchRunLease lease, string? output = null, string? exportError = null)
    {
        Authorize(lease, project);
        Transaction(project, v =>
        {
            // Only these four outcomes may be reported; "cancelled" comes only from the phase
            // override below.
            if (state is not ("paused" or "completed" or "attention" or "failed"))
                throw new InvalidOperationException("無效批次結果。");
            BatchItem? current = v.Items.SingleOrDefault(i => i.Id == item.Id && i.State == "running" && i.Attempt == item.Attempt)
                ?? throw new InvalidOperationException("批次回覆已過期。");
            // The stored phase overrides the reported state. A cancel wins, and so does a publish
            // that ended without an output. A conversion that stops with no output while a pause
            // is pending becomes paused.
            if (current.ConversionPhase == "cancelling")
            {
                state = "cancelled"; message = "已取消轉檔，可選取後重新排隊"; output = null; exportError = null;
            }
            else if (current.ConversionPhase == "publishing" && output is null)
            {
                state = "attention"; message = "儲存副本時中斷，請核對輸出資料夾後再重試";
            }
            else if (current.Conversion is not null && v.PauseRequested && output is null)
            {
                state = "paused"; message = "已暫停，稍後可繼續轉檔";
            }
            current.ConversionPhase = null;
            current.Output = output; current.ExportError = exportError?[..Math.Min(1000, exportError.Length)]; current.State = state;
            current.Attempt = null; current.Message = message[..Math.Min(1000, message.Length)];
            current.ElapsedSeconds = item.ElapsedSeconds + elapsed; current.UpdatedAt = DateTimeOffset.UtcNow;
            if (state == "completed") current.Fraction = 1;
            // A paused result sets the pause flag, so the next Claim throws BatchPause until
            // Prepare clears it.
            if (state == "paused") v.PauseRequested = true;
            v.UpdatedAt = DateTimeOffset.UtcNow;
            return true;
        });
    }
    // JPEG 與 JPG 是同一種檔案格式。
    internal static string JpegVariantKey(string path) =>
        Path.GetExtension(path).ToLowerInvariant() is ".jpg" ? ".jpeg" : Path.GetExtension(path).ToLowerInvariant();
}
