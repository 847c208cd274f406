/*
 * Keeps one JSON revision draft per document fingerprint in the store root's WritingDrafts folder
 * and refuses links at both the folder and the file. Load returns an empty draft when no file
 * exists. Snapshot reads, size-checks, strictly decodes and validates the file. Save works inside
 * the document lease and writes only when the extraction version matches and the new revision is
 * exactly one past the expected one.
 */
using System.Text;

namespace JalriZa.Core;

/// <summary>Access-controlled local revision drafts; imported originals remain unchanged.</summary>
public sealed class RevisionDraftStore(LocalStore store)
{
    private string FilePath(string fingerprint)
    {
        if (!RevisionDraft.ValidHash(fingerprint))
            throw new InvalidDataException("文件識別碼無效。");
        var directory = Path.Combine(store.Root, "WritingDrafts");
        var path = Path.Combine(directory, fingerprint + ".json");
        // Each path is tested by LinkTarget and by the reparse-point attribute; the Exists guards
        // keep GetAttributes from throwing on a missing path.
        if (new DirectoryInfo(directory).LinkTarget != null || Directory.Exists(directory) &&
                (File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0 ||
                new FileInfo(path).LinkTarget != null || File.Exists(path) &&
                (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
            throw new IOException("改稿草稿不可使用連結。");
        return path;
    }

    public RevisionDraft Load(string fingerprint, TextExtractionVersion defaultVersion =
        TextExtractionVersion.Legacy) => Snapshot(fingerprint) ??
        RevisionDraft.Empty(fingerprint, defaultVersion);

    public RevisionDraft? Snapshot(string fingerprint)
    {
        var path = FilePath(fingerprint);
        if (!File.Exists(path)) return null;
        using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // 33,554,432 bytes is 32 MiB, the same cap that Save applies to the encoded JSON.
        if (input.Length > 33_554_432) throw new InvalidDataException("改稿紀錄過大。");
        var bytes = new byte[(int)input.Length];
        input.ReadExactly(bytes);
        // Any byte beyond the first Length bytes means the file grew while it was being read.
        if (input.ReadByte() != -1) throw new IOException("改稿紀錄已變更。");
        // This decoder throws on invalid UTF-8 instead of replacing bad bytes.
        var state = Json.Decode<RevisionDraft>(new UTF8Encoding(false, true)
            .GetString(bytes));
        state.Validate();
        if (state.Fingerprint != fingerprint) throw new InvalidDataException("草稿不屬於此文件。");
        return state;
    }

    public void Save(RevisionDraft state, int expectedRevision, DocumentWorkLease lease)
    {
        state.Validate();
        lease.Access(store.Root, state.Fingerprint, () =>
        {
            var current = Load(state.Fingerprint, state.ExtractionVersion);
            if (current.ExtractionVersion != state.ExtractionVersion)
                throw new IOException("草稿文字版本已變更，未覆寫原紀錄。");
            // If expectedRevision is 4, the stored draft must be at 4 and the new state at 5.
            // int.MaxValue is rejected because adding one would overflow.
            if (expectedRevision == int.MaxValue || current.Revision != expectedRevision ||
                    state.Revision != expectedRevision + 1)
                throw new IOException("草稿已由另一個視窗修改，請重新載入。");
            // The size check runs before anything is written, so an oversized draft leaves the
            // stored file untouched.
            if (Encoding.UTF8.GetByteCount(Json.Encode(state)) > 33_554_432)
                throw new InvalidDataException("改稿紀錄已達容量上限；尚未採用本次變更，既有復原紀錄均保留。");
            var path = FilePath(state.Fingerprint);
            var directory = Path.GetDirectoryName(path)!;
            Directory.CreateDirectory(directory);
            // Outside Windows, the folder is limited to its owner.
            if (!OperatingSystem.IsWindows())
                File.SetUnixFileMode(directory, UnixFileMode.UserRead | UnixFileMode.UserWrite |
                    UnixFileMode.UserExecute);
            LocalStore.Write(path, state);
            return true;
        });
    }
}
