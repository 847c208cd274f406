/*
 * Keeps a per-project JSON ledger of issued Bates number ranges so numbering continues across
 * documents without reuse. Read loads and checks the ledger file and treats a missing file as an
 * empty version-1 state. Suggestion proposes the next numbering from the last entry. Callers take
 * the exclusive lock file with Lock and pass it to Prepare, which fixes the range, checks it
 * against other prefix/suffix series and returns the numbering plus a Commit action. Commit writes
 * the updated state through a temporary file and a replacing move, so the lock stream must stay
 * open until it runs.
 */
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace JalriZa.Core;
/// <summary>Serializes unique document identifiers for each case project.</summary>
public sealed class ProjectBatesLedger(string root, Guid project)
{
    /// <summary>
    /// The lowercase "D" form keeps the directory name the same for a given project.
    /// </summary>
    string DirectoryPath => Path.Combine(root, "BatesNumbers", project.ToString("D").ToLowerInvariant());
    string FilePath => Path.Combine(DirectoryPath, "numbers.json");
    State Read()
    {
        try
        {
            // Sharing Delete lets other handles delete or replace the file while it is being read.
            using var stream = new FileStream(FilePath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
            // 33554432 bytes is 32 MiB, and the same cap applies when writing.
            if (stream.Length > 33554432 || File.GetAttributes(FilePath).HasFlag(FileAttributes.ReparsePoint))
                throw new InvalidDataException("案件卷證紀錄異常。");
            using var reader = new StreamReader(stream);
            State state = Json.Decode<State>(reader.ReadToEnd());
            // Starting at -1 lets a first range begin at 0. After that, ranges must rise and never
            // overlap: [1..10] followed by [11..20] passes, but [10..20] fails.
            int previous = -1;
            if (state.Version != 1 || state.Entries == null) throw new InvalidDataException("案件卷證紀錄版本無效。");
            foreach (Entry entry in state.Entries)
            {
                // A Last of at most 999999999 fits the 1 to 9 digit limit.
                if (entry == null || entry.First <= previous || entry.Last < entry.First || entry.Last > 999999999 ||
                    entry.Digits is < 1 or > 9 || entry.Prefix == null || entry.Suffix == null)
                    throw new InvalidDataException("卷證編號紀錄異常，請檢查案件。");
                previous = entry.Last;
            }
            return state;
        }
        catch (FileNotFoundException) { return new State(1, []); }
        catch (DirectoryNotFoundException) { return new State(1, []); }
    }
    public BatesNumbering Suggestion()
    {
        // The next numbering continues the last entry's prefix, suffix and width. An empty ledger
        // starts at 1 with 4 digits.
        Entry? last = Read().Entries.LastOrDefault();
        return last == null
            ? new("證-", "", 1, 4, "", "bottomRight", "sans", 12, true)
            : new(last.Prefix, last.Suffix, last.Last + 1, last.Digits, "", "bottomRight", "sans", 12, true);
    }
    public async Task<FileStream> Lock(CancellationToken token)
    {
        Directory.CreateDirectory(DirectoryPath);
        string path = Path.Combine(DirectoryPath, ".lock");
        // Only the listed low-word HResult codes are retried, every 50 ms. Other IOExceptions
        // propagate, and cancellation ends the wait by throwing.
        while (true)
        {
            token.ThrowIfCancellationRequested();
            // FileShare.None makes the open handle itself the lock, and disposing the returned
            // stream releases it.
            try { return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException exception) when ((exception.HResult & 0xFFFF) is 11 or 32 or 33 or 35)
            { await Task.Delay(50, token); }
        }
    }
    public (BatesNumbering Numbering, Action Commit) Prepare(FileStream held, BatesNumbering options, int count, string fingerprint)
    {
        // The passed stream must be this ledger's own lock file and still be open.
        if (held.SafeFileHandle.IsClosed || held.Name != Path.Combine(DirectoryPath, ".lock")) throw new InvalidOperationException("案件編號鎖無效。");
        State state = Read();
        Entry? last = state.Entries.LastOrDefault();
        // With AutomaticStart and a last range ending at 120, the start becomes 121.
        int start = options.AutomaticStart ? (last == null ? 1 : last.Last + 1) : options.Start;
        // Numbers rise across all series, not just within the same prefix and suffix.
        if (last != null && start <= last.Last) throw new InvalidDataException($"案件已使用至第 {last.Last} 號；請留白接續，或輸入更大的起號。");
        var actual = options with { Start = start };
        (int from, int to) = actual.Resolve(count);
        // The end is the start plus the width of the resolved span.
        int end = start + (to - from);
        // Prefixes and suffixes are compared after Unicode normalization, so composed and
        // decomposed forms count as equal.
        Entry[] otherSeries = state.Entries
            .Where(e => e.Prefix.Normalize() != actual.Prefix.Normalize() || e.Suffix.Normalize() != actual.Suffix.Normalize())
            .ToArray();
        if (otherSeries.Length > 0)
        {
            // Each new label is parsed against every other series, so a different prefix or suffix
            // cannot produce text that an earlier entry already covers.
            for (int offset = 0; offset <= end - start; offset++)
            {
                string label = actual.Label(offset);
                if (otherSeries.Any(e => e.Contains(label))) throw new InvalidDataException("此格式會與案件既有卷證編號重複，請調整前後綴。");
            }
        }
        // The state changes only in memory here, and nothing is written until Commit runs.
        state.Entries.Add(new Entry(fingerprint, start, end, actual.Digits, actual.Prefix, actual.Suffix));
        var (value, persist) = (actual, new Action(() =>
        {
            if (held.SafeFileHandle.IsClosed) throw new InvalidOperationException("案件編號鎖已失效。");
            byte[] bytes = Encoding.UTF8.GetBytes(Json.Encode(state));
            if (bytes.Length > 33554432) throw new InvalidDataException("案件卷證紀錄超過容量。");
            // The temporary file sits in the same directory. The move overwrites the ledger, and
            // the finally block removes the leftover file if the move did not happen.
            string partial = Path.Combine(DirectoryPath, Guid.NewGuid().ToString("N") + ".partial");
            try
            {
                // Flush(true) pushes the bytes to disk before the move makes them visible.
                using (var output = new FileStream(partial, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { output.Write(bytes); output.Flush(true); }
                File.Move(partial, FilePath, true);
            }
            finally { File.Delete(partial); }
        }));
        return (value, persist);
    }

    sealed record Entry(
        [property: JsonRequired] string Fingerprint,
        [property: JsonRequired] int First,
        [property: JsonRequired] int Last,
        [property: JsonRequired] int Digits,
        [property: JsonRequired] string Prefix,
        [property: JsonRequired] string Suffix)
    {
        /// <summary>
        /// The label must carry this entry's prefix and suffix around 1 to 9 plain digits inside
        /// the range, padded to Digits. With Digits 4 and a range of 1..50, "A-0012" matches, while
        /// "A-012" fails because its width is 3.
        /// </summary>
        internal bool Contains(string label)
        {
            string prefix = Prefix.Normalize();
            string suffix = Suffix.Normalize();
            label = label.Normalize();
            if (!label.StartsWith(prefix, StringComparison.Ordinal) || !label.EndsWith(suffix, StringComparison.Ordinal)) return false;
            int length = label.Length - prefix.Length - suffix.Length;
            return length > 0 && length <= 9 &&
                int.TryParse(label.AsSpan(prefix.Length, length), NumberStyles.None, CultureInfo.InvariantCulture, out int number) &&
                number >= First && number <= Last &&
                length == Math.Max(Digits, number.ToString(CultureInfo.InvariantCulture).Length);
        }
    }
    /// <summary>
    /// Read accepts only Version 1.
    /// </summary>
    sealed record State([property: JsonRequired] int Version, [property: JsonRequired] List<Entry> Entries);
}
