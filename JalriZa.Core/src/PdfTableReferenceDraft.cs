/*
 * Validates requests and identifiers for native PDF table selection, and stores per-file picker
 * drafts as size-capped JSON under the local store root. Draft reads and saves run inside the
 * state store's per-fingerprint access. A draft is returned only when its generation matches the
 * current one. Saves compare the caller's last-seen revision with the stored one under a work
 * lease, then write a temp file and move it over the target. Search entries hold one page each,
 * and a null result marks a failed page.
 */
using System;
using System.IO;
using System.Text;
using System.Text.Json.Serialization;

namespace JalriZa.Core;

/// <summary>Immutable request for one visible PDF snapshot.</summary>
public sealed record PdfTablePreviewPage(
    string Fingerprint, int Page, int PageCount, Raster? Image)
{
    public void Validate(NativePdfTableSelection selection)
    {
        selection.Validate();
        // Page is zero-based, so it must be below PageCount. The raster is at most 1201 pixels per
        // side with four BGRA bytes per pixel, so a 100x50 image needs exactly 20000 bytes.
        if (Fingerprint != selection.Fingerprint || Page != selection.Page ||
            PageCount < 1 || PageCount > 5000 || Page >= PageCount ||
            Image == null ||
            Image.Width is < 1 or > 1201 ||
            Image.Height is < 1 or > 1201 ||
            Image.Bgra == null ||
            Image.Bgra.Length != Image.Width * Image.Height * 4)
            throw new InvalidDataException("PDF預覽與所選來源不符。");
    }
}

/// <summary>Identifies one table, and optionally one cell, of a native PDF snapshot.</summary>
public sealed record PdfTableReference(
    string Session, string SnapshotFingerprint, string Fingerprint,
    int Table, int? Cell = null, int Version = 1)
{
    public void Validate()
    {
        // Cell is optional: null passes, and only a set value must lie in 0..99999.
        if (Version != 1 || !PageTransferSnapshot.HashValid(Session) ||
            !PageTransferSnapshot.HashValid(SnapshotFingerprint) ||
            !PageTransferSnapshot.HashValid(Fingerprint) ||
            Table is < 0 or >= 1000 ||
            Cell is { } validCell && validCell is < 0 or >= 100000)
            throw new InvalidDataException("PDF表格引用識別無效，未推測來源。");
    }
}

public sealed record PdfTableReferenceSource(
    PdfTableReference Reference, CaseSearchHit Hit, string Text, bool IsOCR);

/// <summary>Same-source picker draft store. A draft is only returned for its exact file and current generation.</summary>
public sealed class PdfTablePickDraftStore
{
    private readonly LocalStore _local;
    public PdfTablePickDraftStore(LocalStore local) => _local = local;
    /// <summary>
    /// Walks from the full path up to the filesystem root and rejects any component that is a link
    /// or reparse point. The only exceptions are the macOS /tmp and /var system links into
    /// /private. After the walk it applies the workspace rule and requires the store root to exist.
    /// </summary>
    private void Safe(string path)
    {
        for (string? current = Path.GetFullPath(path); current != null; current = Path.GetDirectoryName(current))
        {
            var info = new FileInfo(current);
            var link = info.LinkTarget;
            if (link != null && !(OperatingSystem.IsMacOS() &&
                ((current == "/tmp" && (link == "/private/tmp" || link == "private/tmp")) ||
                 (current == "/var" && (link == "/private/var" || link == "private/var")))))
                throw new IOException("PDF草稿不可使用連結。");
            // Also catches reparse points that report no link target.
            if (link == null && info.Exists && info.Attributes.HasFlag(FileAttributes.ReparsePoint)) throw new IOException("PDF草稿不可使用連結。");
        }
        _local.Workspace?.RequirePath(path, false);
        if (!Directory.Exists(_local.Root)) throw new IOException("工作目錄不可用，未建立替代草稿。");
    }
    private string FilePath(string hash)
    {
        if (!PageTransferSnapshot.HashValid(hash)) throw new InvalidDataException("PDF草稿識別無效。");
        // The file name is the fingerprint itself, so the HashValid check above keeps the name a
        // plain hash inside the drafts folder.
        string path = Path.Combine(_local.Root, "PDFTableDrafts", hash + ".json");
        Safe(path); return path;
    }
    /// <summary>
    /// Each use builds a new state store over the same LocalStore, so locking and generation state
    /// must live in that shared store.
    /// </summary>
    public PdfTableStateStore State => new(_local);
    public PdfTablePickDraft? Read(string fingerprint) =>
        State.Access(fingerprint, () => ReadUnlocked(fingerprint));
    private PdfTablePickDraft? ReadUnlocked(string fingerprint)
    {
        string path = FilePath(fingerprint);
        if (!File.Exists(path)) return null;
        using var input = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.Read | FileShare.Delete);
        if (input.Length > 1048576L) throw new InvalidDataException("PDF框選草稿過大。");
        // The buffer is one byte larger than the cap. A file that grows after the Length check
        // then reads more than 1048576 bytes and is rejected.
        byte[] bytes = new byte[1048577]; int count = 0, bytesRead;
        while (count < bytes.Length && (bytesRead = input.Read(bytes, count, bytes.Length - count)) > 0) count += bytesRead;
        if (count > 1048576) throw new InvalidDataException("PDF框選草稿過大。");
        var draft = Json.Decode<PdfTablePickDraft>(Encoding.UTF8.GetString(bytes, 0, count));
        draft.Validate();
        if (draft.Fingerprint != fingerprint) throw new InvalidDataException("PDF草稿與原件不符。");
        // A draft from an older generation is treated as absent rather than as an error.
        return draft.Generation == State.GenerationUnlocked(fingerprint) ? draft : null;
    }

    public PdfTablePickDraft Save(PdfTablePickDraft value, int? expectedRevision) =>
        State.Access(value.Fingerprint, () => SaveUnlocked(value, expectedRevision));
    private PdfTablePickDraft SaveUnlocked(PdfTablePickDraft value, int? expectedRevision)
    {
        State.RequireUnlocked(value.Fingerprint, value.Generation);
        value.Validate(); string path = FilePath(value.Fingerprint);
        // A lease keyed by a hash of the fingerprint makes the revision comparison and overwrite atomic.
        using var writeLease = new DocumentWorkLease(_local.Root,
            Recovery.Hash(Encoding.UTF8.GetBytes("pdf-table-draft-" + value.Fingerprint)));
        var current = ReadUnlocked(value.Fingerprint);
        // A null expectedRevision means the caller expects no stored draft, and the new value must
        // then carry revision 0. For example, stored revision 3 with expected 3 and value revision
        // 3 saves as 4. A first save goes from -1 + 1 to revision 0. An existing draft's page
        // count may not change.
        if (current?.Revision != expectedRevision || value.Revision != (expectedRevision ?? 0) ||
            (current != null && current.PageCount != value.PageCount))
            throw new IOException("PDF框選草稿已在另一個視窗更新，請重新開啟；未覆寫。");
        // Stops the increment below from overflowing.
        if (current?.Revision >= int.MaxValue - 1) throw new IOException("草稿版本超過上限。");
        var versioned = value with { Revision = (current?.Revision ?? -1) + 1 };
        versioned.Validate();
        string json = Json.Encode(versioned);
        if (Encoding.UTF8.GetByteCount(json) > 1048576) throw new InvalidDataException("PDF框選草稿過大。");
        // Safe runs again right before writing, in case a link appeared since FilePath checked.
        Safe(path); Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        string temp = Path.Combine(Path.GetDirectoryName(path)!, ".draft-" + Guid.NewGuid());
        try
        {
            using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                // Restricts the temp file to owner read and write before any content is written.
                if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(temp, UnixFileMode.UserWrite | UnixFileMode.UserRead);
                output.Write(Encoding.UTF8.GetBytes(json)); output.Flush(true);
            }
            // Overwrite is requested only when the target exists. If the move fails, the finally
            // block removes the leftover temp file.
            File.Move(temp, path, File.Exists(path));
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
        return versioned;
    }
}

/// <summary>Stored per page, including failed pages.</summary>
public sealed record PdfTableSearchEntry(
    string Fingerprint, int Page, int PageCount, PdfTableCandidatePage? Result, int Version = 2,
    string? Generation = null)
{
    [JsonIgnore] public bool Failed => Result == null;
    public void Validate(NativePdfTableSelection request, int count)
    {
        request.Validate();
        // The generation must pass the state store's format check, and only version 2 entries are
        // accepted.
        if (!PdfTableStateStore.Valid(Generation) || Version != 2 ||
            Fingerprint != request.Fingerprint || Page != request.Page || PageCount != count ||
            count is < 1 or > 5000 || Page >= count)
            throw new InvalidDataException("表格搜尋紀錄與原件不符，未覆寫紀錄。");
        if (Result != null)
        {
            Result.Validate(request);
            // The stored result must agree with the entry about the document's page count.
            if (Result.PageCount != count) throw new InvalidDataException("表格搜尋頁數不符。");
        }
    }
}
