/*
 * Keeps a table of contents per document: validates its entries, remaps them when pages are kept
 * or reordered, proposes entries from page text, and stores each outline as a JSON file. Page
 * scans one page's lines with regular expressions for court and filing titles, exhibit labels and
 * numbered sections. DocumentOutlineStore.Load checks a stored record against the opened document,
 * or falls back to an older archive record. Save reloads the stored outline under a lock file,
 * compares Revision, and writes the outline back with Revision plus one, so callers must pass the
 * outline that Save last returned.
 */
using System.Linq;
using System.Text.Json.Serialization;

namespace JalriZa.Core;

#nullable enable

/// <summary>目錄項目。Id 由目錄編輯視圖指定；<see cref="Level"/> 由 1 起算。</summary>
public record OutlineItem(string Id, string Title, int Page, int Level = 1);

/// <summary>單一文件的目錄。</summary>
public record DocumentOutline(string Fingerprint, int PageCount, int Version = 1, int Revision = 0,
    OutlineItem[]? Items = null)
{
    /// <summary>序列化欄名為 Items；程式內使用 <see cref="Entries"/>，未設定時為空陣列。</summary>
    [JsonIgnore] public OutlineItem[] Entries => Items ?? Array.Empty<OutlineItem>();
    public void Validate()
    {
        // The fingerprint must be exactly 64 hex digits, and Ids must be distinct (ordinal
        // comparison).
        if (Version != 1 || Revision < 0 || PageCount < 1 || PageCount > 100000 ||
            Entries.Length > 2000 || Fingerprint.Length != 64 ||
            !Fingerprint.All(Uri.IsHexDigit) || Entries.Select(i => i.Id).Distinct().Count() != Entries.Length)
            throw new InvalidDataException("文件目錄格式無效。");
        // Because previous starts at 0, the first entry must be level 1; each entry may go at most
        // one level deeper than the one before. Example: levels 1, 2, 4 fail at 4.
        int previous = 0;
        foreach (var item in Entries)
        {
            // Id must be a hyphenated GUID, and Page is 0-based, so it lies in 0..PageCount-1.
            if (!Guid.TryParseExact(item.Id, "D", out _) || item.Page < 0 || item.Page >= PageCount || item.Level is < 1 or > 6 ||
                item.Level > previous + 1 || string.IsNullOrWhiteSpace(item.Title) ||
                item.Title.Length > 200 || item.Title.Any(char.IsControl))
                throw new InvalidDataException("目錄標題、頁碼或層級無效；第一筆須為第一層，往下不可跳級。");
            previous = item.Level;
        }
    }
    /// <summary>
    /// pages[i] is the old page index that becomes new page i. Items on pages that are not listed
    /// are dropped.
    /// </summary>
    public DocumentOutline Remapped(int[] pages, string fingerprint)
    {
        Validate();
        // Pages must be distinct and within the old range, so the map below is one-to-one.
        if (pages.Length == 0 || pages.Distinct().Count() != pages.Length ||
            pages.Any(p => p < 0 || p >= PageCount)) throw new InvalidDataException("目錄目的頁對應無效。");
        // Maps each old page to its new index.
        var map = pages.Select((page, index) => (page, index)).ToDictionary(x => x.page, x => x.index);
        var result = new List<OutlineItem>();
        // 來源頁落在未保留頁之後時，目錄不可跳級：沿用上一個可保留項目的
        // 新層級再往下一層。堆疊保存仍留存的階層。
        var stack = new List<(int Source, int? Mapped)>();
        foreach (var item in Entries)
        {
            while (stack.Count > 0 && stack[^1].Source >= item.Level) stack.RemoveAt(stack.Count - 1);
            // A dropped item is still pushed with a null mapped level, so its children are popped
            // at the same point as if it had been kept.
            if (!map.TryGetValue(item.Page, out var target))
            {
                stack.Add((item.Level, null));
                continue;
            }
            // Takes the nearest kept ancestor's new level plus one, or 1 if there is none.
            // Example: levels 1 (kept), 2 (dropped), 3 (kept) give stack [(1,1),(2,null)], so the
            // level-3 item becomes level 2.
            int level = stack.LastOrDefault(a => a.Mapped.HasValue).Mapped.GetValueOrDefault() + 1;
            result.Add(item with { Page = target, Level = level });
            stack.Add((item.Level, level));
        }
        // The remapped outline starts again at Revision 0 under the new fingerprint.
        var next = new DocumentOutline(fingerprint, pages.Length, 1, 0, result.ToArray());
        next.Validate();
        return next;
    }
}

/// <summary>由頁首啟發式產生的待套用候選項。只有使用者在目錄編輯視圖確認後才會成為目錄。</summary>
public record OutlineCandidate(OutlineItem Item, string Reason);

public static class OutlineSuggestions
{
    private const string Institution =
        @"(?:(?:[臺台]灣|福建)[\p{IsCJKUnifiedIdeographs}]{2,20}(?:法院|檢察署)(?:[\p{IsCJKUnifiedIdeographs}]{2,4}分(?:院|署))?|最高(?:行政法院|法院|檢察署)|智慧財產及商業法院|(?:[臺台]北|[臺台]中|高雄)高等行政法院)";
    // 裁判與訴訟文書的名稱。
    private const string Kind = @"(?:(?:檢察官)?(?:起訴書|不起訴處分書|緩起訴處分書|聲請簡易判決處刑書)|民事起訴狀|刑事告訴狀|" +
        @"民事準備書狀|刑事答辯狀|答辯狀|準備書狀|起訴狀|民事判決|刑事判決|行政判決|判決|民事裁定|刑事裁定|裁定|" +
        @"訊問筆錄|詢問筆錄|調查筆錄|警詢筆錄|偵訊筆錄|勘驗筆錄|搜索扣押筆錄|準備程序筆錄|言詞辯論筆錄|筆錄|" +
        @"鑑定報告書|鑑定報告|鑑定書|調解筆錄|和解筆錄|陳報狀|上訴狀|抗告狀)";
    /// <summary>
    /// Matches a line that holds only an issuing court or prosecutor's office, which may then
    /// prefix the next line.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex IssuerLine =
        new("^" + Institution + "(?:檢察官)?$");
    private static readonly System.Text.RegularExpressions.Regex BareTitle =
        new("^" + Kind + "$");
    private static readonly System.Text.RegularExpressions.Regex Titles = new("^" + Institution + "?" + Kind + "$");
    /// <summary>
    /// Accepts ASCII digits, full-width digits or CJK numerals, plus an optional caption of up to
    /// 50 characters after a separator.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex Evidence = new("^(?:原證|被證|告證|證物|附件|附表)(?:第)?[0-9０-９一二三四五六七八九十百]+(?:號)?(?:[：:、.．-].{1,50})?$");
    private static readonly System.Text.RegularExpressions.Regex Section = new("^[壹貳參肆伍陸柒捌玖拾一二三四五六七八九十]+[、．.].{1,40}$");

    /// <summary>該頁的候選；<paramref name="number"/> 為 0 起算的頁碼。</summary>
    public static OutlineCandidate[] Page(string text, int number, int limit = 100)
    {
        // A negative page or a limit below 1 yields no candidates.
        if (number < 0 || limit < 1) return Array.Empty<OutlineCandidate>();
        var result = new List<OutlineCandidate>();
        var titles = new HashSet<string>();
        string? issuer = null;
        foreach (var raw in text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
        {
            // The issuer carries only to the next line. Every line, including a blank or skipped
            // one, clears it.
            var previous = issuer;
            issuer = null;
            var line = raw.Trim();
            if (line.Length is 0 or > 200 || line.Any(char.IsControl)) continue;
            // Matching ignores whitespace, so headings with spaced-out characters still match. The
            // trimmed original line is kept as the title.
            var compact = string.Concat(line.Where(c => !char.IsWhiteSpace(c)));
            if (IssuerLine.IsMatch(compact)) { issuer = line; continue; }
            // The issuer is joined to a bare kind line only if the joined, whitespace-free text
            // still matches Titles.
            if (previous is not null && previous.Length + line.Length <= 200 &&
                BareTitle.IsMatch(compact))
            {
                var joined = string.Concat(string.Concat(previous.Where(c => !char.IsWhiteSpace(c))), compact);
                if (Titles.IsMatch(joined)) { line = previous + line; compact = joined; }
            }
            string reason;
            int level;
            if (Titles.IsMatch(compact)) { reason = "文件標題"; level = 1; }
            else if (Evidence.IsMatch(compact)) { reason = "證物／附件"; level = 2; }
            else if (Section.IsMatch(compact)) { reason = "章節"; level = 2; }
            else continue;
            // The same compact text appears only once per page.
            if (!titles.Add(compact)) continue;
            result.Add(new OutlineCandidate(new OutlineItem(Guid.NewGuid().ToString(), line, number, level), reason));
            // At most min(limit, 2001) candidates are returned.
            if (result.Count >= Math.Min(limit, 2001)) break;
        }
        return result.ToArray();
    }
}


public sealed class DocumentOutlineStore(string directory)
{
    private string Directory { get; } = directory;
    /// <summary>
    /// The file name is the lowercase hex SHA-256 of the UTF-8 fingerprint, so any fingerprint
    /// yields a fixed-length name.
    /// </summary>
    private string FilePath(string fingerprint) => Path.Combine(Directory, Convert.ToHexStringLower(
        System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(fingerprint))) + ".json");
    public DocumentOutline Load(string fingerprint, int pageCount)
    {
        var empty = new DocumentOutline(fingerprint, pageCount, 1, 0, Array.Empty<OutlineItem>());
        // Validating the empty outline first rejects a bad fingerprint or page count before any
        // file access.
        empty.Validate();
        var path = FilePath(fingerprint);
        // 新紀錄尚未保存且原檔來自舊版封存時，讀取側一次性帶入舊範圍鍵內的目錄。
        if (!File.Exists(path))
        {
            // The older record is read only when this directory is named Outlines; it comes
            // through LocalStore on the parent directory.
            var parent = System.IO.Directory.GetParent(Path.GetFullPath(Directory));
            if (parent is not null && Path.GetFileName(Path.TrimEndingDirectorySeparator(
                Directory)).Equals("Outlines", StringComparison.OrdinalIgnoreCase) && System.IO.Directory.Exists(parent.FullName))
            {
                var old = new LocalStore(parent.FullName).Load(fingerprint)?.InitialAssembly?.Outline;
                if (old is not null)
                {
                    old.Validate();
                    if (old.PageCount != pageCount) throw new InvalidDataException("目錄頁數不符。");
                    return old;
                }
            }
            return empty;
        }
        // Records over 2 MiB are rejected before they are read.
        if (new FileInfo(path).Length > 2097152) throw new InvalidDataException("目錄紀錄過大。");
        var value = Json.Decode<DocumentOutline>(File.ReadAllText(path))!;
        value.Validate();
        // 紀錄內的指紋與頁數必須與所開啟的文件相符。
        if (value.Fingerprint != fingerprint || value.PageCount != pageCount) throw new InvalidDataException("目錄與文件不符。");
        return value;
    }
    /// <summary>持鎖比對 Revision，保證同機兩個視窗不靜默覆蓋；成功後回傳新 Revision 的目錄。</summary>
    public DocumentOutline Save(DocumentOutline outline)
    {
        outline.Validate();
        System.IO.Directory.CreateDirectory(Directory);
        // On Unix-like systems, the directory is limited to owner read, write and execute.
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(Directory, UnixFileMode.UserExecute | UnixFileMode.UserWrite | UnixFileMode.UserRead);
        // The exclusive lock is held until Save returns, so the revision check and the write
        // cannot interleave with another process.
        using var gate = new FileStream(Path.Combine(Directory, ".lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        // Save fails if the stored Revision differs from the caller's. int.MaxValue is refused so
        // the increment cannot overflow.
        if (Load(outline.Fingerprint, outline.PageCount).Revision != outline.Revision || outline.Revision == int.MaxValue)
            throw new IOException("目錄已被另一個視窗修改，請重新開啟。");
        // Copying Entries into Items writes an empty array instead of null.
        var value = outline with { Revision = outline.Revision + 1, Items = outline.Entries };
        LocalStore.Write(FilePath(outline.Fingerprint), value);
        return value;
    }
}
public record OutlineScanResult(string Fingerprint, int PageCount, OutlineCandidate[] Candidates, int[] UnsearchablePages, bool Truncated);
