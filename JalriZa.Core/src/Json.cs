/*
 * Holds the shared JSON settings and the geometry records used to locate text: boxes in
 * page-relative coordinates, glyph spans within a line, and text lines that carry both.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Unicode;
using System.Text.Json.Serialization;

namespace JalriZa.Core;

public static class Json
{
    /// <summary>
    /// Property names are camel-case and output is unindented. Every Unicode range is allowed, so
    /// non-ASCII text is written as-is instead of being escaped.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = false,
        Encoder = JavaScriptEncoder.Create(UnicodeRanges.All),
    };

    public static string Encode<T>(T value) => JsonSerializer.Serialize(value, Options);
    /// <summary>
    /// A JSON null literal deserializes to null, which is reported as InvalidDataException.
    /// </summary>
    public static T Decode<T>(string text) => JsonSerializer.Deserialize<T>(text, Options) ?? throw new InvalidDataException("資料格式錯誤。");
}

public record Box(double X, double Y, double Width, double Height)
{
    /// <summary>
    /// A valid box lies inside the unit square, with 1e-5 slack on the far edges, and has a
    /// positive width and height.
    /// </summary>
    public bool Valid => new[] { X, Y, Width, Height }.All(double.IsFinite)
        && X >= 0 && Y >= 0 && Width > 0 && Height > 0
        && X + Width <= 1 + 1e-5 && Y + Height <= 1 + 1e-5;
    public bool Contains(Box other) => other.X >= X && other.Y >= Y
        && other.X + other.Width <= X + Width && other.Y + other.Height <= Y + Height;
    /// <summary>
    /// Returns the bounding box of all inputs; an empty sequence makes Min throw. The union of
    /// (0,0,0.2,0.1) and (0.5,0.2,0.1,0.1) is (0,0,0.6,0.3).
    /// </summary>
    public static Box Union(IEnumerable<Box> boxes) { var values = boxes.ToArray(); var x = values.Min(b => b.X); var y = values.Min(b => b.Y); return new(x, y, values.Max(b => b.X + b.Width) - x, values.Max(b => b.Y + b.Height) - y); }
}

public record Glyph(int Start, int Length, Box Bounds);

/// <summary>
/// Confidence is left out of written JSON when it is null.
/// </summary>
public record TextLine(
    string Id, string Text, Box Bounds, List<Glyph> Glyphs,
    bool Estimated = false, int Offset = 0, string FieldLabel = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] double? Confidence = null)
{
    /// <summary>
    /// A text unit as one line at offset 0 with one evenly spaced box per character, so masks keep
    /// exact text offsets.
    /// </summary>
    public static TextLine Unit(string id, string text) => new(id, text, new Box(0, 0, 1, 1), [.. Enumerable.Range(0, text.Length)
        .Select(i => new Glyph(i, 1, new Box((double)i / text.Length, 0, 1d / text.Length, 1)))]);
}
