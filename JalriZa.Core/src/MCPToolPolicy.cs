/*
 * Maps MCP tool names to operations, turns tool input into command-style arguments, and checks the
 * JSON a tool execution returns before any of it reaches the client. Sanitize parses the payload
 * and hands it to Filter. Filter requires fields for each operation, checks that they agree, and
 * builds a new object from only the known fields, so extra fields are dropped. Export and Check
 * results also go through Artifact, which confirms on disk that the file sits in a GUID folder
 * directly under the share directory and that its fingerprint matches. Any missing field, wrong
 * type or inconsistency becomes the same InvalidDataException.
 */
using System.IO.Compression;
using System.Text.Json;
namespace JalriZa.Core;
/// <summary>
/// Agent 工具政策與主機輸出製作。MCP 不保存結果；只有 export 可取得目前 AgentShare 內檔案路徑。
/// </summary>
public static class MCPToolPolicy
{
    public enum Operation { Analyze, Status, Export, Check, Recommend, Restore }
    static InvalidDataException Invalid() => new("工具結果無法安全提供，請在 JalriZa 本機介面檢查。");
    public static Operation Parse(string name) => name switch
    {
        "jalriza_analyze" => Operation.Analyze,
        "jalriza_status" => Operation.Status,
        "jalriza_export" => Operation.Export,
        "jalriza_check" => Operation.Check,
        "jalriza_recommend" => Operation.Recommend,
        "jalriza_restore" => Operation.Restore,
        _ => throw Invalid()
    };
    public static string[] Arguments(string name, JsonElement input)
    {
        var operation = Parse(name);
        // Input must be an object with exactly one property, a string named file; the same length,
        // control-character and full-path limits as MCPInputScope.Normalize apply.
        if (input.ValueKind != JsonValueKind.Object || input.EnumerateObject().Count() != 1 ||
            !input.TryGetProperty("file", out var fileValue) || fileValue.ValueKind != JsonValueKind.String)
            throw Invalid();
        var file = fileValue.GetString()!;
        if (!Path.IsPathFullyQualified(file) || System.Text.Encoding.UTF8.GetByteCount(file) > 16384 || file.Any(char.IsControl)) throw Invalid();
        // MCP 不接受任何產生自由路徑或實體變動的旗標；版面偏好為本機自動判斷。
        var command = "agent-" + operation.ToString().ToLowerInvariant();
        // For example, jalriza_export with "C:\docs\a.pdf" gives ["agent-export",
        // "C:\docs\a.pdf"], and restore adds "--candidate", "auto". The file always stays at index
        // 1, which MCPServer overwrites with the authorized path.
        return operation == Operation.Restore ? new[] { command, file, "--candidate", "auto" } : new[] { command, file };
    }
    public static async Task<string> Sanitize(string payload, Operation operation, string shareDirectory, CancellationToken token = default)
    {
        try
        {
            token.ThrowIfCancellationRequested();
            // Payloads over 1 MiB of UTF-8 are refused before parsing; cancellation is rethrown
            // unchanged so the server can tell it apart from a failure.
            if (System.Text.Encoding.UTF8.GetByteCount(payload) > 1_048_576) throw Invalid();
            using var document = JsonDocument.Parse(payload);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object) throw Invalid();
            return Json.Encode(await Filter(root, operation, shareDirectory, token));
        }
        catch (OperationCanceledException) { throw; }
        catch { throw Invalid(); }
    }
    /// <summary>
    /// GetProperty throws on a missing key and GetString throws on a non-string; Sanitize turns
    /// both into Invalid.
    /// </summary>
    static string Text(JsonElement value, string key) => value.GetProperty(key).GetString() ?? throw Invalid();
    static bool Flag(JsonElement value, string key) => value.GetProperty(key).GetBoolean();
    static int Count(JsonElement value, string key)
    {
        // Counts must be integers from 0 to 1,000,000.
        if (!value.GetProperty(key).TryGetInt32(out var result) || result is < 0 or > 1_000_000) throw Invalid();
        return result;
    }
    /// <summary>
    /// Exactly 64 hex characters of either case; callers lowercase the value before comparing or
    /// returning it.
    /// </summary>
    static bool Hex(string value) => value.Length == 64 && value.All(char.IsAsciiHexDigit);
    /// <summary>
    /// Valid IDs are "archive:" plus 64 hex characters, or "project:" plus a D-format GUID.
    /// </summary>
    static bool CandidateID(string value) => value.StartsWith("archive:", StringComparison.Ordinal)
        ? Hex(value[8..]) : value.StartsWith("project:", StringComparison.Ordinal) && Guid.TryParseExact(value[8..], "D", out _);
    static async Task<object> Artifact(JsonElement value, string shareDirectory, bool exported, CancellationToken token)
    {
        var path = Text(value, "path");
        var hash = Text(value, "sha256");
        if (!Flag(value, "readable") || !Hex(hash) || !Path.IsPathFullyQualified(path) || path.Any(char.IsControl)) throw Invalid();
        var file = Path.GetFullPath(path);
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(shareDirectory));
        var folder = Directory.GetParent(file) ?? throw Invalid();
        // The file's folder must sit directly under the share directory, its name must be a GUID
        // and the file's base name must be "document", as in "<share>/<guid>/document.docx".
        if (!string.Equals(folder.Parent?.FullName, root, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal) ||
            !Guid.TryParseExact(folder.Name, "D", out _) || Path.GetFileNameWithoutExtension(file) != "document" ||
            // 只承認 ExportArtifact 可能產生、且由 CharacterExtractor 匯出的格式，避免文字原檔以習慣名稱混入。
            !new[] { ".pdf", ".jpg", ".jpeg", ".png", ".docx", ".xlsx", ".pptx", ".odt", ".txt", ".md" }.Contains(Path.GetExtension(file).ToLowerInvariant())) throw Invalid();
        // 型別驗證之後立刻拒絕 symlink/junction；這是 MCP 對外回傳前的可檢查邊界。
        foreach (var entry in (string[])[root, folder.FullName, file])
        {
            var attributes = File.GetAttributes(entry);
            // The root and folder must be directories and the file must not be one, so a directory
            // named document.pdf fails.
            if (attributes.HasFlag(FileAttributes.ReparsePoint) || attributes.HasFlag(FileAttributes.Directory) == (entry == file)) throw Invalid();
        }
        // For an export whose artifactId differs from the folder name, observed is left null so
        // the comparison below fails; otherwise the file on disk is fingerprinted and compared
        // with the lowercased hash.
        var observed = (exported && !string.Equals(Text(value, "artifactId"), folder.Name, StringComparison.OrdinalIgnoreCase)) ? null : await LocalStore.Fingerprint(file, token);
        if (observed != hash.ToLowerInvariant()) throw Invalid();
        return new { status = exported ? "exported" : "verified", artifactId = folder.Name, path = file, sha256 = hash.ToLowerInvariant(), readable = true, restorable = Flag(value, "restorable") };
    }
    static async Task<object> Filter(JsonElement value, Operation operation, string shareDirectory, CancellationToken token)
    {
        var status = Text(value, "status");
        switch (operation)
        {
            case Operation.Analyze or Operation.Status:
                var review = Flag(value, "requiresHumanReview");
                // The status must be "awaiting_review" when review is required and "ready"
                // otherwise, and the result must never be readable.
                if (status != (review ? "awaiting_review" : "ready") || Flag(value, "readable")) throw Invalid();
                var units = Count(value, "units"); var retained = Count(value, "retainedUnits");
                var reviewed = Count(value, "reviewedUnits"); var blank = Count(value, "blankUnits");
                var issues = Count(value, "pendingIssues"); var identities = Count(value, "pendingIdentities");
                // Counts must nest: retained ≤ units and reviewed + blank ≤ retained. Without
                // review, everything retained must be accounted for and nothing may be pending;
                // units 10, retained 8, reviewed 6, blank 2 with no issues passes, while retained
                // 0 fails.
                if (retained > units || reviewed + blank > retained || (!review && (retained == 0 || reviewed + blank != retained || issues != 0 || identities != 0))) throw Invalid();
                return new { status, requiresHumanReview = review, readable = false, units, retainedUnits = retained, reviewedUnits = reviewed, blankUnits = blank, pendingIssues = issues, pendingIdentities = identities };
            case Operation.Export:
                if (status != "exported") throw Invalid();
                return await Artifact(value, shareDirectory, true, token);
            case Operation.Check:
                if (status != "verified") throw Invalid();
                return await Artifact(value, shareDirectory, false, token);
            case Operation.Restore:
                // Restore must report personal data and no readability; only fixed flags are
                // passed on, never a location or content.
                if (status != "restored" || Flag(value, "readable") || !Flag(value, "containsPersonalData")) throw Invalid();
                return new { status, readable = false, containsPersonalData = true, nextAction = "open_gui" };
            case Operation.Recommend:
                // At most 500 candidates are accepted.
                if (status != "candidates" || value.GetProperty("candidates").ValueKind != JsonValueKind.Array || value.GetProperty("candidates").GetArrayLength() > 500) throw Invalid();
                var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var candidates = value.GetProperty("candidates").EnumerateArray().Select(row =>
                {
                    var id = Text(row, "id"); var count = Count(row, "matched"); var total = Count(row, "total");
                    var complete = Flag(row, "complete"); var restorable = Flag(row, "available"); var protectedArchive = Flag(row, "encrypted");
                    // IDs must be unique ignoring case and matched ≤ total. complete must equal
                    // available && total > 0 && matched == total, so an available candidate with 5
                    // of 5 is complete, while 0 of 0 is not.
                    if (!CandidateID(id) || !ids.Add(id) || count > total || complete != (restorable && total > 0 && count == total)) throw Invalid();
                    return new { id, matched = count, total, complete, available = restorable, encrypted = protectedArchive };
                }).ToArray();
                var recommended = value.GetProperty("recommendedId").ValueKind == JsonValueKind.Null ? null : value.GetProperty("recommendedId").GetString();
                // A non-null recommendation must exactly equal the id of a candidate that is
                // complete and not encrypted.
                if (recommended is not null && !candidates.Any(c => c.id == recommended && c.complete && !c.encrypted)) throw Invalid();
                return new { status, readable = false, recommendedId = recommended, candidates };
            default: throw Invalid();
        }
    }
}
