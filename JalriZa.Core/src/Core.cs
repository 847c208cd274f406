/*
 * Holds three independent helpers. The first coordinates a shutdown: it freezes every registered
 * participant, awaits each participant's prepare callback in turn under a timeout, then finishes
 * every participant with one shared verdict. The second is a paged viewer that switches between an
 * original page list and an output page list and loads one page image at a time, dropping stale
 * loads through a generation counter. The third checks that a page selection still matches the
 * current arrangement, then splits its pages into selected and remaining arrays.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace JalriZa.Core;

public sealed class PendingWorkShutdown
{
    readonly object gate = new();
    readonly Dictionary<Guid, Entry> entries = new();
    /// <summary>
    /// Bumped whenever the participant set changes; Resolve compares it with the attempt's
    /// snapshot, so any change during an attempt turns approval into false.
    /// </summary>
    long version;
    Attempt? active;
    public bool HasParticipants { get { lock (gate) return entries.Count > 0; } }
    public bool IsPreparing { get { lock (gate) return active is not null; } }
    public Guid Register(Action freeze, Func<Task<bool>> prepare, Action<bool> finish)
    {
        lock (gate)
        {
            var id = Guid.NewGuid();
            var entry = new Entry(freeze, prepare, finish);
            entries[id] = entry;
            version++;
            // A participant added mid-attempt is frozen at once but is not in the attempt's
            // snapshot, so its prepare is never awaited; Resolve still finishes it because it
            // merges current entries.
            if (active is not null) entry.Freeze();
            return id;
        }
    }
    public void Unregister(Guid id)
    {
        lock (gate)
            if (entries.Remove(id)) version++;
    }
    public Task<bool> Prepare(TimeSpan? timeout = null)
    {
        lock (gate)
        {
            // Concurrent callers share the in-flight attempt's result.
            if (active is not null) return active.Done.Task;
            var duration = timeout ?? TimeSpan.FromSeconds(30);
            // Only timeouts in (0, 2 minutes] start an attempt; for example,
            // TimeSpan.FromMinutes(3) yields false without freezing anyone.
            if (duration <= TimeSpan.Zero || duration > TimeSpan.FromMinutes(2)) return Task.FromResult(false);
            var attempt = new Attempt(version, new(entries));
            active = attempt;
            // If one freeze throws, Resolve(false) still finishes every snapshot entry, including
            // those already frozen.
            try { foreach (var entry in attempt.Entries.Values) entry.Freeze(); }
            catch { Resolve(attempt, false); return attempt.Done.Task; }
            // Drain and Timeout race; whichever reaches Resolve first wins, and the later call
            // returns because active no longer matches.
            _ = Drain(attempt); _ = Timeout(attempt, duration);
            return attempt.Done.Task;
        }
    }
    async Task Drain(Attempt attempt)
    {
        bool approved = true;
        foreach (var entry in attempt.Entries.Values)
        {
            // Stops awaiting further participants once the attempt was resolved elsewhere, such as
            // by the timer.
            lock (gate) if (!ReferenceEquals(active, attempt)) return;
            try { if (!await entry.Prepare()) approved = false; }
            catch { approved = false; }
        }
        Resolve(attempt, approved);
    }
    async Task Timeout(Attempt attempt, TimeSpan duration)
    {
        try { await Task.Delay(duration, attempt.Timer.Token); Resolve(attempt, false); }
        catch (OperationCanceledException) { } finally { attempt.Timer.Dispose(); }
    }
    void Resolve(Attempt attempt, bool approved)
    {
        lock (gate)
        {
            if (!ReferenceEquals(active, attempt)) return;
            // Example: snapshot version 4, one Unregister during prepare makes version 5, so the
            // verdict becomes false.
            approved = approved && version == attempt.Version;
            active = null; attempt.Timer.Cancel();
            // Merging snapshot and current entries finishes participants removed during the
            // attempt as well as those added; an id in both is finished once.
            var completion = new Dictionary<Guid, Entry>(attempt.Entries);
            foreach (var item in entries) completion[item.Key] = item.Value;
            foreach (var entry in completion.Values)
            {
                // A throwing finish turns the verdict false, yet the remaining participants are
                // still finished.
                try { entry.Finish(approved); }
                catch { approved = false; }
            }
            attempt.Done.TrySetResult(approved);
        }
    }
    sealed record Entry(Action Freeze, Func<Task<bool>> Prepare, Action<bool> Finish);
    sealed class Attempt
    {
        public readonly long Version;
        public readonly Dictionary<Guid, Entry> Entries;
        /// <summary>
        /// Continuations run asynchronously so awaiters do not execute while Resolve still holds
        /// the lock.
        /// </summary>
        public readonly TaskCompletionSource<bool> Done = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public readonly CancellationTokenSource Timer = new();
        public Attempt(long version, Dictionary<Guid, Entry> entries)
        { Version = version; Entries = entries; }
    }
}

public sealed class PresentationReading<T> : IDisposable where T : class
{
    readonly int[] originalPages, outputPages;
    readonly Func<int, bool, CancellationToken, Task<T?>> loader;
    CancellationTokenSource? work;
    /// <summary>
    /// Incremented by each Load and by Dispose; a load publishes its image, error or loading state
    /// only while its captured value is still current.
    /// </summary>
    long generation;
    bool closed;
    public PresentationReading(int[] original, int[] output, int initial, bool showOutput, Func<int, bool, CancellationToken, Task<T?>> loader)
    {
        originalPages = original.ToArray(); outputPages = output.ToArray();
        this.loader = loader; Output = showOutput && HasOutput;
        // An initial page missing from the list gives IndexOf −1, which becomes index 0.
        Index = Math.Max(0, Array.IndexOf(Output ? outputPages : originalPages, initial));
    }
    public bool Output { get; private set; }
    public int Index { get; private set; }
    public IReadOnlyList<int> Pages => Output ? outputPages : originalPages;
    public bool HasOutput => outputPages.Length != 0;
    public T? Image { get; private set; }
    public bool Loading { get; private set; }
    public string? Error { get; private set; }
    public string StateLabel => Output ? "遮蔽預覽 · 仍可能有漏遮，非安全交付確認" : "原始文件 · 可能包含個資";
    public event Action? Changed;
    public Task ChangeMode(bool output)
    {
        if (closed || output && !HasOutput || Output == output) return Task.CompletedTask;
        // Keeps the same page number across lists; example: original [1,2,3], output [1,3],
        // showing page 2 then switching to output lands on index 0 (page 1).
        int page = Pages.Count > 0 ? Pages[Index] : -1;
        Output = output;
        Index = Math.Max(0, Array.IndexOf(Output ? outputPages : originalPages, page));
        return Load();
    }
    public Task Move(int offset) => Go(Index + offset);
    public Task Go(int target)
    {
        if (closed || Pages.Count == 0) return Task.CompletedTask;
        // Example: five pages, Move(3) from index 3 targets 6, clamped to 4.
        int clamped = Math.Clamp(target, 0, Pages.Count - 1);
        if (clamped == Index) return Task.CompletedTask;
        Index = clamped;
        return Load();
    }
    public async Task Load()
    {
        if (closed) return;
        // Cancelling the previous token makes the earlier load end silently through its
        // OperationCanceledException handler.
        work?.Cancel(); work?.Dispose(); work = new(); var token = work.Token; var attempt = ++generation;
        Image = null; Error = null; Loading = Pages.Count > 0; Changed?.Invoke();
        if (Pages.Count == 0) { Error = "沒有可顯示的保留頁面。"; Changed?.Invoke(); return; }
        int page = Pages[Index]; bool output = Output;
        try
        {
            // A short delay lets rapid page moves cancel before the loader is even called.
            await Task.Delay(60, token);
            // Checks the token again in case the loader returned without observing cancellation.
            var loaded = await loader(page, output, token); token.ThrowIfCancellationRequested();
            if (!closed && generation == attempt) Image = loaded;
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { if (!closed && generation == attempt) Error = ex.Message; }
        finally { if (!closed && generation == attempt) { Loading = false; Changed?.Invoke(); } }
    }
    public void Dispose()
    {
        if (closed) return;
        // Bumping the generation makes any in-flight load discard its outcome.
        closed = true; generation++; work?.Cancel(); work?.Dispose(); work = null; Image = null; Loading = false; Changed?.Invoke();
    }
}
public sealed record PDFWorkspaceSelection(string Fingerprint, int Revision, int[] PageIDs)
{
    public PartitionResult Partition(PageArrangementState state, IReadOnlySet<int>? removed = null)
        => Partition(state, removed, false);

    public PartitionResult PartitionForWork(PageArrangementState state)
        => Partition(state, null, true);

    PartitionResult Partition(PageArrangementState state, IReadOnlySet<int>? removed, bool preserveRemoved)
    {
        state.Validate();
        if (Fingerprint != state.Plan.Fingerprint ||
            Revision != state.Revision)
            throw new InvalidDataException("頁面選取已過期，請重新選取後匯出。");
        removed ??= new HashSet<int>();
        var ids = PageIDs?.ToHashSet();
        // Rejects missing or empty ids, duplicates (set smaller than the array), ids absent from
        // the plan, and removed indices outside [0, PageCount).
        if (ids == null ||
            ids.Count == 0 ||
            ids.Count != PageIDs!.Length ||
            !ids.IsSubsetOf(state.Plan.Pages.Select(p => p.SourcePage)) ||
            removed.Any(p => p < 0 || p >= state.Plan.PageCount))
            throw new InvalidDataException("選取的頁面與目前文件不符。");
        // Drops pages removed by the caller or marked removed in their copy, unless
        // preserveRemoved keeps every page for work.
        var pages = state.Plan.Pages.Where(p =>
            preserveRemoved ||
            (!removed.Contains(p.SourcePage) &&
             p.Copied?.Removed != true)).ToArray();
        var selected = pages.Where(p => ids.Contains(p.SourcePage)).ToArray();
        // Throws when all selected pages were filtered out as removed.
        if (selected.Length == 0)
            throw new InvalidOperationException("選取範圍沒有可匯出的頁面。");
        // Both arrays keep the plan's page order.
        return new(
            selected,
            [.. pages.Where(p => !ids.Contains(p.SourcePage))]);
    }

    public sealed record PartitionResult(PdfPageArrangementItem[] Selected, PdfPageArrangementItem[] Remaining);
}
