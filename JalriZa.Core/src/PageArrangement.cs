/*
 * Keeps an undoable history of page-arrangement plans for each document fingerprint and stores it
 * as JSON in the local store. PageArrangementState checks that its undo and redo chains link edit
 * by edit to the current plan. Replacing and Stepping return new states, or the same instance when
 * nothing changes. The store's Save and Step both go through Change. Change takes a document work
 * scope, confirms the source still has the fingerprint, loads the saved state, checks the expected
 * revision, applies the change, raises the revision and writes the file. Load returns an identity
 * plan when no file exists.
 */
using System.Linq;
using System.Text;
using System.Text.Json;

namespace JalriZa.Core;

/// <summary>頁面整理可逆歷史。</summary>
public record PageArrangementState(
    PdfPageArrangement Plan,
    PageArrangementEdit[] Undo,
    PageArrangementEdit[] Redo,
    int Version = 1,
    int Revision = 0)
{
    public void Validate()
    {
        // The format version must be exactly 1, and undo and redo together may hold at most 200
        // edits. Null edits or null sides are rejected before any later step reads them.
        if (Plan is null || Undo is null || Redo is null ||
            Version != 1 ||
            Revision < 0 || Undo.Length + Redo.Length > 200 ||
            Undo.Concat(Redo).Any(e => e is null || e.Before is null || e.After is null))
        {
            throw new InvalidDataException("頁面整理歷史格式無效。");
        }
        Plan.Validate();
        // The sum is taken as long so large arrays cannot overflow. It counts page items on both
        // sides of every edit.
        long total = Undo.Concat(Redo).Sum(e => (long)e.Before.Length + e.After.Length);
        if (total > 200_000L)
        {
            throw new InvalidDataException("頁面整理歷史過大。");
        }
        // 復原歷史必須從目前方案逐步連到初始方案；否則會出現狀態已被替換但無法退回的死區。
        foreach ((bool redo, PageArrangementEdit[] steps) in new[] { (false, Undo), (true, Redo) })
        {
            // Undo is walked newest first. For example, with Undo [A→B, B→C] and plan C, the last
            // edit's After must equal C, then B becomes the expected value for the previous edit's
            // After. Redo compares Before instead, because stepping back leaves the current plan
            // equal to the last redo edit's Before.
            PdfPageArrangementItem[] expected = Plan.Pages;
            foreach (PageArrangementEdit edit in steps.Reverse())
            {
                PdfPageArrangementItem[] actual = redo ? edit.Before : edit.After;
                // Copied pages with null masks or issues are rejected before comparison, because
                // element equality may read them.
                if (actual.Any(p => p?.Copied is { } c && (c.Masks is null || c.Issues is null)))
                {
                    throw new InvalidDataException("頁面整理歷史含損壞的複製頁面。");
                }
                bool matches;
                // Exceptions thrown by element equality on malformed data are turned into
                // InvalidDataException.
                try { matches = actual.SequenceEqual(expected); }
                catch (Exception ex) when (ex is ArgumentException or NullReferenceException)
                { throw new InvalidDataException("頁面整理歷史含損壞的複製頁面。", ex); }
                if (!matches)
                {
                    throw new InvalidDataException("頁面整理復原紀錄與目前方案不符。");
                }
                // Every plan along the chain must itself pass validation, not only the current
                // one.
                expected = redo ? edit.After : edit.Before;
                (Plan with { Pages = expected }).Validate();
            }
        }
    }

    /// <summary>建立可復原的新狀態；同一個方案則不增加歷史。</summary>
    public PageArrangementState Replacing(PdfPageArrangement next)
    {
        Validate();
        next.Validate();
        // 同一方案在磁碟上單調遞增；不信任下一個視窗傳入較舊的修訂內容。
        next = next with { Version = Math.Max(Plan.Version, next.Version) };
        // A plan may only replace one for the same source and page count.
        if (next.Fingerprint != Plan.Fingerprint || next.PageCount != Plan.PageCount)
        {
            throw new InvalidDataException("頁面安排與來源不符。");
        }
        // Returning this same instance is what lets Change see a no-op by reference and skip the
        // write.
        if (next.Pages.SequenceEqual(Plan.Pages) && next.Version == Plan.Version)
        {
            return this;
        }
        // Oldest edits are dropped first until the history fits 200 edits and 200,000 items.
        // Dropping from the old end keeps the chain valid, because validation starts from the
        // newest edit.
        var undo = Undo.Append(new PageArrangementEdit(Plan.Pages, next.Pages)).ToList();
        // 復原歷史需要足以描述目前操作，但不能成為大型頁面資料的隱藏副本。
        while (undo.Count > 200 ||
            undo.Sum(e => (long)e.Before.Length + e.After.Length) > 200_000L)
        { undo.RemoveAt(0); }
        // A new edit always clears redo.
        PageArrangementState state = this with { Plan = next, Undo = undo.ToArray(), Redo = [] };
        state.Validate();
        return state;
    }

    /// <summary>向前或向後替換目前方案。</summary>
    public PageArrangementState Stepping(bool forward)
    {
        Validate();
        PageArrangementEdit[] steps = forward ? Redo : Undo;
        // With an empty stack the same instance comes back, so Change writes nothing.
        if (steps.Length == 0) { return this; }
        PageArrangementEdit edit = steps[^1];
        // Example: Undo [e1], Redo [e2], forward gives Plan = e2.After, Undo [e1, e2], Redo [].
        PageArrangementState result = this with
        {
            Plan = Plan with { Pages = forward ? edit.After : edit.Before },
            Undo = forward ? [.. Undo, edit] : Undo[..^1],
            Redo = forward ? Redo[..^1] : [.. Redo, edit]
        };
        result.Validate();
        return result;
    }
}

/// <summary>把頁面安排寫到本機儲存區。</summary>
public sealed class PageArrangementStore(LocalStore store)
{
    /// <summary>
    /// The file is named with the lowercased fingerprint, so fingerprints that differ only in case
    /// map to the same file.
    /// </summary>
    private string FilePath(string fingerprint)
    {
        string root = Path.Combine(store.Root, "PageArrangements");
        // 先檢查儲存區本身：否則不同指紋共用的父連結會把偏好設定導出本機目錄之外。
        if (new DirectoryInfo(root).LinkTarget is not null ||
            (Directory.Exists(root) && File.GetAttributes(root).HasFlag(FileAttributes.ReparsePoint)))
        {
            throw new IOException("頁面整理資料夾不可使用連結。");
        }
        return Path.Combine(root, fingerprint.ToLowerInvariant() + ".json");
    }

    /// <summary>不存在則為恆等方案；支援 1 至 10 萬頁。</summary>
    public PageArrangementState Load(string fingerprint, int pageCount)
    {
        // The range is checked before the identity array is allocated.
        if (pageCount is < 1 or > 100_000)
        {
            throw new InvalidDataException("頁數無效。");
        }
        // The identity plan places source page p at position p.
        var state = new PageArrangementState(
            new PdfPageArrangement(fingerprint, pageCount,
                Enumerable.Range(0, pageCount).Select(p => new PdfPageArrangementItem(p)).ToArray()),
            [], []);
        state.Validate();
        string file = FilePath(fingerprint);
        // The link check comes before the existence check, so a link is refused even if its target
        // is missing.
        if (new FileInfo(file).LinkTarget is not null)
        {
            throw new IOException("頁面整理紀錄不可使用連結。");
        }
        if (!File.Exists(file)) { return state; }
        using FileStream source = new(file, FileMode.Open, FileAccess.Read, FileShare.Read);
        // The 32 MiB limit matches the encoded-size check in Change.
        if (source.Length > 33_554_432L)
        {
            throw new InvalidDataException("頁面整理紀錄過大。");
        }
        byte[] bytes = new byte[source.Length];
        source.ReadExactly(bytes);
        // 開啟後新增長度會讓同一檔案描述非確定的兩個版本。
        if (source.ReadByte() != -1) { throw new IOException("頁面整理紀錄已變更。"); }
        // This encoder throws on invalid UTF-8 bytes instead of replacing them.
        state = Json.Decode<PageArrangementState>(new UTF8Encoding(false, true).GetString(bytes));
        state.Validate();
        // A file that validates but belongs to another source or page count is refused.
        if (state.Plan.Fingerprint != fingerprint || state.Plan.PageCount != pageCount)
        {
            throw new InvalidDataException("頁面整理紀錄與來源不符。");
        }
        return state;
    }

    public Task<PageArrangementState> Save(
        string source, PdfPageArrangement plan, int expectedRevision,
        CancellationToken token = default, DocumentWorkLease? lease = null)
    {
        // The plan is validated before any work scope is taken.
        plan.Validate();
        return Change(source, plan.Fingerprint, plan.PageCount, expectedRevision,
            state => state.Replacing(plan), token, lease);
    }

    public Task<PageArrangementState> Step(
        string source, string fingerprint, int pageCount, int expectedRevision, bool forward,
        CancellationToken token = default, DocumentWorkLease? lease = null) =>
        Change(source, fingerprint, pageCount, expectedRevision,
            state => state.Stepping(forward), token, lease);

    /// <summary>取得文件工作租約後，才讀取可能改變的狀態。</summary>
    private async Task<PageArrangementState> Change(
        string source, string fingerprint, int pageCount, int expectedRevision,
        Func<PageArrangementState, PageArrangementState> mutation,
        CancellationToken token, DocumentWorkLease? lease)
    {
        using DocumentWorkScope scope = store.BeginWork(fingerprint, lease);
        token.ThrowIfCancellationRequested();
        // 來源可能已變更；磁碟上的來源必須仍是此文件才寫入。
        if (await LocalStore.Fingerprint(source, token) != fingerprint)
        {
            throw new InvalidDataException("來源已變更，未儲存頁面安排。");
        }
        // The state is read only inside the work scope, so the revision check and the write see
        // the same scope.
        PageArrangementState persisted = Load(fingerprint, pageCount);
        // The caller's revision must match the saved one, or the change is refused.
        if (persisted.Revision != expectedRevision)
        {
            throw new IOException("頁面安排已由另一個視窗修改，請重新載入。");
        }
        PageArrangementState next = mutation(persisted);
        // A no-op neither raises the revision nor writes.
        if (ReferenceEquals(next, persisted)) { return persisted; }
        if (persisted.Revision == int.MaxValue)
        {
            throw new InvalidDataException("頁面整理修訂已達上限。");
        }
        next = next with { Revision = persisted.Revision + 1 };
        next.Validate();
        // Oversized output is refused here so that Load can read the file back.
        if (Encoding.UTF8.GetByteCount(Json.Encode(next)) > 33_554_432)
        {
            throw new InvalidDataException("頁面整理紀錄過大。");
        }
        token.ThrowIfCancellationRequested();
        // The fingerprint is checked again right before writing, because the source may change
        // during the awaits.
        if (await LocalStore.Fingerprint(source, token) != fingerprint)
        {
            throw new InvalidDataException("來源已變更，未儲存頁面安排。");
        }
        scope.Lease.Access(store.Root, fingerprint, () =>
        {
            string file = FilePath(fingerprint);
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            // 私人設定目錄不可讓群組或其他使用者讀取或替換。
            if (!OperatingSystem.IsWindows())
            {
                // On non-Windows systems, the directory is set to owner read, write and execute
                // only.
                File.SetUnixFileMode(Path.GetDirectoryName(file)!,
                    UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            }
            LocalStore.Write(file, next);
            return true;
        });
        // The returned state carries the new revision, which the caller passes as expectedRevision
        // next time.
        return next;
    }
}
