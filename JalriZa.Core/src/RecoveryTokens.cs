using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace JalriZa.Core;

/// <summary>A project-scoped recovery entry stored separately from the shareable encoding map.</summary>
/// <param name="Id">Stable local entry id.</param>
/// <param name="Archive">Archive reference of the entry.</param>
/// <param name="ProjectId">Locked project id.</param>
/// <param name="Label">Project label.</param>
/// <param name="Tokens">All distinct tokens encoded from this source.</param>
/// <param name="ArchiveHash">Hash of the source snapshot used for recovery.</param>
/// <param name="OutputHash">Hash of the encoded output.</param>
/// <param name="Encrypted">Whether the local recovery package includes original values.</param>
/// <param name="CreatedAt">Encoding creation time.</param>
public record RecoveryRecord(
    string Id,
    string Archive,
    string ProjectId,
    string Label,
    string[] Tokens,
    string ArchiveHash,
    string OutputHash,
    bool Encrypted,
    DateTimeOffset CreatedAt);

/// <summary>A matching record and how many encodable tokens it accounts for.</summary>
/// <param name="Record">The local recovery record.</param>
/// <param name="Matched">Number of identifiable tokens found in the pasted text.</param>
/// <param name="Total">Total identifiable tokens for the record.</param>
public record RecoveryCandidate(
    RecoveryRecord Record,
    int Matched,
    int Total,
    bool Available,
    bool Exact)
{
    /// <summary>Record id.</summary>
    public string Id => Record.Id;

    /// <summary>Set when the record's archive is a container held inside the archive searched, to be opened in turn.</summary>
    public bool Nested { get; init; }

    /// <summary>Whether every identifiable token was found.</summary>
    public bool Complete => Available && Total > 0 && Matched == Total;

    /// <summary>A short reason suitable for the record picker.</summary>
    public string Reason =>
        !Available ? "檔案已移動或更改，請重新加入" :
        Exact ? "與當時編碼輸出完全相同" :
        !Complete ? Matched > 0 ? $"僅符合 {Matched}／{Total} 個代號" : "尚無符合代號，可手動選擇" :
        Record.Tokens.Any(ReadableIdentities.Contains) ? $"符合 {Total} 個短代號；請確認所屬案件" :
        $"完整符合 {Total} 個代號";
}

/// <summary>The redaction token format shared by every version (v0.8 and later).</summary>
public static class RecoveryTokens
{
    /// <summary>Matches the bracketed 〔LR-…〕 and 〔R…〕 token forms.</summary>
    public const string Pattern = "〔(?:LR-[A-Fa-f0-9]{8}-[0-9]+|R[A-Za-z0-9]{8})〕";
    /// <summary>Matches both rich 〔LR...〕 tokens and the compact symbol/number codes.</summary>
    public const string AllPattern = "(?:〔(?:LR-[A-Fa-f0-9]{8}-[0-9]+|R[A-Za-z0-9]{8})〕|[\\u3400-\\u4DBF\\u4E00-\\u9FFF\\uF900-\\uFAFF]○(?:[\\u3400-\\u4DBF\\u4E00-\\u9FFF\\uF900-\\uFAFF](?:[1-9][0-9]*)?|[1-9][0-9]*)(?![A-Za-z0-9]))";
    /// <summary>Matches only tokens being recovered or backfilled; unrelated readable codes stay untouched.</summary>
    public static string MatchingPattern(IEnumerable<string> tokens) =>
        tokens.Any(ReadableIdentities.Contains) ? AllPattern : Pattern;

    /// <summary>Rejects text in which a line break or tab character splits a token.</summary>
    public static void ValidateTextBoundaries(string text)
    {
        // The range '\t' through '\r' covers tab, line feed, vertical tab, form feed and carriage
        // return.
        static bool Control(char c) => c is >= '\t' and <= '\r';
        // Without any such character no token can be split, so the regex scan is skipped.
        if (!text.Any(Control)) return;
        var stripped = new StringBuilder(text.Length);
        var boundaries = new List<int>();
        // Each boundary is recorded as the stripped-text index of the next kept character, so the
        // list is ascending and breaks are located in the rejoined text.
        foreach (var character in text)
            if (Control(character)) boundaries.Add(stripped.Length);
            else stripped.Append(character);
        var expression = new Regex(AllPattern, RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));
        int indexCursor = 0;
        foreach (Match match in expression.Matches(stripped.ToString()))
        {
            while (indexCursor < boundaries.Count && boundaries[indexCursor] <= match.Index) indexCursor++;
            // A break strictly inside the match throws. For "〔R1234\n5678〕" the boundary is 6,
            // inside the match at 0 with length 11.
            if (indexCursor < boundaries.Count && boundaries[indexCursor] < match.Index + match.Length)
                throw new InvalidDataException("代號可能被換行或定位字元切開，請核對完整代號後再還原；未產生部分還原文件。");
        }
    }

    /// <summary>Stable display token derived from a hash of scope and identity.</summary>
    public static string Make(string scope, string identity)
    {
        // The first 8 hash bytes are read big-endian and reduced modulo 62^8 (about 2.18e14), so
        // the value always fills exactly eight base-62 digits and a given scope and identity
        // always give the same token.
        ulong value = BinaryPrimitives.ReadUInt64BigEndian(
                SHA256.HashData(Encoding.UTF8.GetBytes(scope + "\0" + identity))) % (62UL * 62 * 62 * 62 * 62 * 62 * 62 * 62);
        const string alphabet = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz";
        var chars = new char[8];
        // Digits are filled from the right, so the least significant base-62 digit is last; a
        // value of 63 gives "00000011".
        for (int i = 7; i >= 0; i--) { chars[i] = alphabet[(int)(value % 62)]; value /= 62; }
        return "〔R" + new string(chars) + "〕";
    }

    public static bool ContainsReservedPrefix(string text)
    {
        // FormKC folds fullwidth letters and brackets into their ASCII forms, and upper-casing
        // also catches lowercase variants.
        string normalized = text.Normalize(NormalizationForm.FormKC).ToUpperInvariant();
        return normalized.Contains("LR-") || normalized.Contains("〔LR") ||
            normalized.Contains("〔R") || normalized.Contains("[R") ||
            Regex.IsMatch(normalized, @"R[A-Z0-9]{8}〕");
    }
}

/// <summary>Confirmed restore source for one document.</summary>
public sealed record RestoreApproval(
    string SourceHash,
    string Format,
    string CandidateId,
    string BindingHash,
    int Version = 1,
    bool Revoked = false)
{
    /// <summary>
    /// The ordinal sort by token makes the binding hash independent of the order of project
    /// identities.
    /// </summary>
    public static string ProjectBinding(CaseProject project) => Recovery.Hash(Encoding.UTF8.GetBytes(
        Json.Encode(project.Identities
            .Select(i => new RecoveryEntry(i.Token, i.Original))
            .OrderBy(e => e.Token, StringComparer.Ordinal).ToArray())));

    public void Validate()
    {
        static bool Hash(string? s) => s is { Length: 64 } && s.All(
            c => c is >= '0' and <= '9' or >= 'a' and <= 'f');
        // Both prefixes are 8 characters long, so id[8..] is the hash or GUID part.
        bool candidate = CandidateId is
            { } id && ((id.StartsWith("archive:", StringComparison.Ordinal) && Hash(id[8..]))
                || (id.StartsWith("project:", StringComparison.Ordinal)
                    && Guid.TryParse(id[8..], out _)));
        // The Format null test comes before SupportsText and the length and character checks, so
        // those checks never see null; only lowercase ASCII letters and digits pass.
        if (Version != 1 || !Hash(SourceHash) || !Hash(BindingHash) || !candidate ||
            Format is null || !FolderDiscovery.SupportsText("document." + Format) || Format is not
            { Length: >= 1 and <= 12 } || !Format.All(c => c is >= 'a' and <= 'z' or >= '0' and <= '9'))
            throw new InvalidDataException("還原來源確認紀錄無效，請重新確認。");
    }
}

public sealed class RestoreApprovalStore
{
    private readonly string directory;
    public RestoreApprovalStore(string directory) => this.directory = directory;
    /// <summary>
    /// The format is lowercased, so one source gets a single approval file whatever the case of the
    /// format.
    /// </summary>
    private string FilePath(string hash, string format) => Path.Combine(directory,
        Recovery.Hash(Encoding.UTF8.GetBytes(hash + "|" + format.ToLowerInvariant())) + ".json");

    public void Save(RestoreApproval approval)
    {
        approval.Validate();
        Directory.CreateDirectory(directory);
        // The reparse-point check runs after the directory is created, so a directory that already
        // exists is checked too.
        if (File.GetAttributes(directory).HasFlag(FileAttributes.ReparsePoint))
            throw new IOException("還原確認目錄無法使用。");
        LocalStore.Write(FilePath(approval.SourceHash, approval.Format), approval);
    }

    public RestoreApproval? Load(string sourceHash, string format)
    {
        string path = FilePath(sourceHash, format);
        if (!File.Exists(path)) return null;
        // Files over 4096 bytes, or reached through a reparse point, are refused before any
        // parsing.
        if (File.GetAttributes(directory).HasFlag(FileAttributes.ReparsePoint) ||
            File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint) ||
            new FileInfo(path).Length > 4096)
            throw new IOException("還原確認紀錄無法讀取。");
        var approval = Json.Decode<RestoreApproval>(File.ReadAllText(path))!;
        approval.Validate();
        // The file name is only a hash, so the stored hash and format must also equal the request.
        if (approval.SourceHash != sourceHash || approval.Format != format.ToLowerInvariant())
            throw new InvalidDataException("還原確認與文件不符。");
        // A revoked approval reads as absent, just like a missing file.
        return approval.Revoked ? null : approval;
    }

    public void Revoke(string sourceHash, string format)
    {
        // Revoke does nothing when there is no approval or it is already revoked; otherwise the
        // same file is rewritten with Revoked set.
        if (Load(sourceHash, format) is { } existing) Save(existing with { Revoked = true });
    }
}
