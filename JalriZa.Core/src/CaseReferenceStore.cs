/*
 * Defines validated records for links between quoted spans of case sources, and rebuilds the
 * current set of links by replaying an edit journal. Each anchor checks its own fields, and each
 * reference checks its id, label and note before checking both anchors. References checks the
 * journal header, then applies the edits in order, and each edit's Before must equal the current
 * state for its id. It returns the sorted state as it stood after the first Cursor edits, but
 * edits past the cursor are still validated.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
namespace JalriZa.Core;
public sealed record CaseReferenceAnchor(string Fingerprint, string Kind, string SourceName, string Location, int Position, int Offset, int Length, string Quote, string UnitDigest, string? SourceKey = null, PdfTableReference? PdfTable = null, TextExtractionVersion ExtractionVersion = TextExtractionVersion.Legacy) {
    [JsonConstructor] public CaseReferenceAnchor() : this("", "", "", "", 0, 0, 0, "", "", null) { }
    /// <summary>
    /// Kind and ExtractionVersion are stored together as one "kind" JSON value, and the init setter
    /// splits the decoded value back into both. Because of JsonRequired, a missing "kind" fails
    /// deserialization.
    /// </summary>
    [JsonRequired, JsonPropertyName("kind")] public JsonElement StoredKind { get => TextCoordinateConfiguration.Encode(Kind, ExtractionVersion); init { var decoded = TextCoordinateConfiguration.Decode(value); Kind = decoded.Kind; ExtractionVersion = decoded.Version; } }
    [JsonIgnore] public string Kind { get; init; } = Kind; [JsonIgnore] public TextExtractionVersion ExtractionVersion { get; init; } = ExtractionVersion;
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? SourceKey { get; init; } = SourceKey;
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public PdfTableReference? PdfTable { get; init; } = PdfTable;

    /// <summary>
    /// Only exactly 64 lowercase hex characters pass, so uppercase digests are rejected.
    /// </summary>
    public static bool Hash(string? value) => value is not null && value.Length == 64 && value.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');
    /// <summary>
    /// The string must equal the GUID's own "D" formatting, which is lowercase and hyphenated, so
    /// braces or uppercase fail.
    /// </summary>
    internal static bool ID(string? value) => value is not null && Guid.TryParseExact(value, "D", out var parsed) && parsed.ToString() == value;
    public void Validate() {
        // A non-Legacy version is accepted only on a text anchor with no table, and only if that
        // version supports the source file's extension. A SourceKey is allowed only with
        // PowerPointFieldsV1.
        if (!Enum.IsDefined(ExtractionVersion) || (ExtractionVersion != TextExtractionVersion.Legacy && !(Kind == "text" && TextExtractionVersions.Supports(ExtractionVersion, Path.GetExtension(SourceName)) && (SourceKey is null || ExtractionVersion == TextExtractionVersion.PowerPointFieldsV1) && PdfTable is null))) throw new InvalidDataException("引用的文字版本與來源格式不符。");
        // A table anchor must carry a table with the same fingerprint and a Position below 5000.
        if (Kind == "pdf-table") { if (PdfTable is null || PdfTable.Fingerprint != Fingerprint || Position >= 5000 || SourceKey is not null) throw new InvalidDataException("PDF表格引用缺少可核對的來源。"); PdfTable.Validate(); }
        else if (PdfTable is not null) throw new InvalidDataException("文字引用不可混用表格範圍。");
        // A valid key looks like "ppt/slides/slide3.xml#p:12": a ppt/ XML path plus a positive
        // paragraph number of at most nine digits with no leading zero.
        if (SourceKey is not null && (Kind != "text" || SourceKey.Length > 512 || !Regex.IsMatch(SourceKey, @"\Appt/[A-Za-z0-9/_-]+\.xml#p:[1-9][0-9]{0,8}\z")))
            throw new InvalidDataException("引用的原始段落識別無效。");
        // The check Offset > int.MaxValue - Length keeps Offset + Length from overflowing. Quote
        // must be exactly Length UTF-16 units long.
        if (!Hash(Fingerprint) || !Hash(UnitDigest) || Kind is not ("text" or "pdf" or "image" or "pdf-table") || Position is < 0 or int.MaxValue || Offset < 0 || Length is < 1 or > 4000 || Offset > int.MaxValue - Length || Quote?.Length != Length || string.IsNullOrWhiteSpace(Quote) || SourceName is not { Length: > 0 and <= 1024 } || Location is not { Length: <= 4096 }) throw new InvalidDataException("引用位置紀錄無效，未推測原文位置。");
        // The strict encoder throws on an unpaired surrogate, which catches a quote cut in the
        // middle of a surrogate pair.
        try { new UTF8Encoding(false, true).GetByteCount(Quote); } catch (EncoderFallbackException) { throw new InvalidDataException("引用文字不可切斷字元。"); }
    }
}
/// <summary>
/// Note may be empty but not null.
/// </summary>
public sealed record CaseReference(string Id, string Label, string Note, CaseReferenceAnchor From, CaseReferenceAnchor To) { public void Validate() { if (!CaseReferenceAnchor.ID(Id) || string.IsNullOrWhiteSpace(Label) || Label.Length > 160 || Note is null || Note.Length > 2000 || From is null || To is null) throw new InvalidDataException("引用名稱或說明無效。"); From.Validate(); To.Validate(); } }
public sealed record CaseReferenceEdit(CaseReference? Before, CaseReference? After);
public sealed record CaseReferenceJournal(int Version, string Project, int Revision, int Cursor, CaseReferenceEdit[] Edits) {
    public static CaseReferenceJournal Empty(string project) => new(1, project, 0, 0, []);
    public CaseReference[] References() {
        // Cursor may range from 0 to the number of edits, and Revision must be at least the edit
        // count.
        if (Version is not (1 or 2 or 3) || !CaseReferenceAnchor.ID(Project) || Edits is null || Edits.Length > 10000 || Revision < Edits.Length || Revision == int.MaxValue || Cursor < 0 || Cursor > Edits.Length) throw new InvalidDataException("案件引用歷程無效，未覆寫紀錄。");
        Dictionary<string, CaseReference> state = []; CaseReference[] result = [];
        for (int i = 0; i < Edits.Length; i++) {
            var edit = Edits[i] ?? throw new InvalidDataException("案件引用歷程無效。"); edit.Before?.Validate(); edit.After?.Validate();
            if (Version == 1 && new[] { edit.Before, edit.After }.Any(r => r?.From.PdfTable is not null || r?.To.PdfTable is not null)) throw new InvalidDataException("PDF表格引用需要新版案件引用歷程，未誤讀為頁文字。");
            if (Version < 3 && new[] { edit.Before, edit.After }.Any(r => r is not null && (r.From.ExtractionVersion != TextExtractionVersion.Legacy || r.To.ExtractionVersion != TextExtractionVersion.Legacy))) throw new InvalidDataException("新版文字引用需要相容的案件引用歷程。");
            var id = edit.Before?.Id ?? edit.After?.Id;
            // Comparison uses record value equality, so an edit is rejected if it changes nothing,
            // switches id, or has a Before that differs from the current state. An insert needs a
            // null Before and an absent id.
            if (id is null || edit.Before == edit.After || (edit.Before is not null && edit.After is not null && edit.Before.Id != edit.After.Id) || state.GetValueOrDefault(id) != edit.Before) throw new InvalidDataException("案件引用歷程前後不符。");
            // The 5000 cap is checked only when a new id is added, not when an existing one is
            // replaced.
            if (edit.After is null) state.Remove(id); else if (!state.ContainsKey(id) && state.Count >= 5000) throw new InvalidDataException("案件引用超過五千筆，請分案整理。"); else state[id] = edit.After;
            // With Cursor 0 the empty array is returned. With Cursor 2 the result is the state
            // after the first two edits.
            if (i + 1 == Cursor) result = state.Values.OrderBy(v => v.Id, StringComparer.Ordinal).ToArray();
        }
        return result;
    }
}
