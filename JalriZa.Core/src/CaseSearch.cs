namespace JalriZa.Core;

using System.Globalization;
using System.Text.Json.Serialization;

public record CaseSearchHit(string Fingerprint, string Source, string Kind, string Location,
    string Context, int Position, int Offset, int Length,
    string? PageTextDigest = null, int? ContextOffset = null, int? Occurrence = null,
    double[]? TableBounds = null,
    TextExtractionVersion ExtractionVersion = TextExtractionVersion.Legacy)
{
    [JsonIgnore]
    public string Kind { get; init; } = Kind;
    [JsonRequired, JsonPropertyName("kind")]
    public System.Text.Json.JsonElement StoredKind
    {
        // Kind and ExtractionVersion are serialized together as one "kind" element, so older hits
        // that carry only a kind still load.
        get => TextCoordinateConfiguration.Encode(Kind, ExtractionVersion);
        init
        {
            var stored = TextCoordinateConfiguration.Decode(value);
            Kind = stored.Kind;
            ExtractionVersion = stored.Version;
        }
    }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double[]? TableBounds { get; init; } = TableBounds;
    [JsonIgnore]
    public TextExtractionVersion ExtractionVersion { get; init; } = ExtractionVersion;

    public bool MatchesText(string fingerprint, int position, string text)
    {
        // Bounds are checked by subtraction, as Offset > text.Length - Length, so a large Offset
        // plus Length cannot overflow.
        if (Fingerprint != fingerprint
            || Position != position
            || Offset < 0
            || Length <= 0
            || Length > text.Length
            || Offset > text.Length - Length
            || ContextOffset is not int index
            || index < 0
            || Length > Context.Length
            || index > Context.Length - Length)
            return false;
        // Reject a hit whose start or end falls inside a grapheme cluster.
        var marks = StringInfo.ParseCombiningCharacters(text).ToHashSet();
        // ParseCombiningCharacters lists only cluster starts; adding the text length lets a hit
        // that runs to the end of the text pass the end check.
        marks.Add(text.Length);
        return marks.Contains(Offset) && marks.Contains(Offset + Length)
            && text.AsSpan(Offset, Length).SequenceEqual(Context.AsSpan(index, Length))
            && (PageTextDigest is null || PageTextDigest == DocumentAssistanceProtocol.Digest(text));
    }

    /// The location, followed by the occurrence number when one is recorded.
    public string DisplayLocation() => Occurrence is int n ? $"{Location} · 第 {n} 處" : Location;

    /// The stored context plus marks around its exact target substring for
    /// UIs that have no in-place highlight primitive.
    public string MarkedContext()
    {
        // Bad or missing context coordinates fall back to the plain context rather than throwing.
        if (ContextOffset is not int index
            || index < 0
            || Length <= 0
            || index > Context.Length - Length)
            return Context;
        return Context[..index] + "【" + Context.Substring(index, Length) + "】"
            + Context[(index + Length)..];
    }

    public override string ToString() =>
        Path.GetFileName(Source) + " · " + DisplayLocation() + "\n" + MarkedContext();

    /// <summary>
    /// Serialization builds from empty strings and zero coordinates; with ContextOffset null,
    /// MatchesText then returns false.
    /// </summary>
    [JsonConstructor] public CaseSearchHit() : this("", "", "", "", "", 0, 0, 0) { }
}

public record CaseSearchCoverage(string Fingerprint, string Source, string Status,
    string Message, bool Reused, int SearchableUnits, int[] MissingPositions,
    int[] IncompletePositions);

/// A successful scan can be "empty" because every searchable unit is empty or
/// because half the file produced a focused diagnostic. Hits and coverage must
/// travel together to know whether a zero-hit result is decision-grade.
public record CaseSearchReply(string Project, CaseSearchHit[] Hits,
    CaseSearchCoverage[] Documents, bool Truncated);
