using System.Text.Json;

namespace JalriZa.Core;

/// <summary>A saved stamp: the stamp kind, its custom text, colour, opacity, line width and size.</summary>
public sealed record PdfStampPreset(
    string Id, string Name, string Stamp, string? StampText, double[] Color, double Opacity,
    double Width, double[] Size)
{
    private static readonly string[] Members = ["id", "name", "stamp", "stampText", "color", "opacity", "width", "size"];

    public static Exception Invalid() => new InvalidDataException("印章收藏資料無效。");

    /// <summary>What the stamp shows: its custom text, or the title of the stamp kind.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string Content => StampText ?? PdfReviewInteraction.StampTitle(Stamp);

    public PdfStampPreset Copy() => this with { Color = [.. Color], Size = [.. Size] };

    public bool Same(PdfStampPreset other) => other is not null && Id == other.Id && Name == other.Name &&
        Stamp == other.Stamp && StampText == other.StampText && Color.SequenceEqual(other.Color) &&
        Opacity.Equals(other.Opacity) && Width.Equals(other.Width) && Size.SequenceEqual(other.Size);

    /// <summary>Applies the rules a stamp annotation made from this preset must meet.</summary>
    public void Validate()
    {
        if (!Guid.TryParseExact(Id, "D", out _) || string.IsNullOrWhiteSpace(Name) || Name.Length > 80 ||
            Name.Any(char.IsControl) || Color is not { Length: 3 } || Size is not { Length: 2 } ||
            Size.Any(v => !double.IsFinite(v) || v > 2000) || Size[0] < 48 || Size[1] < 18)
            throw Invalid();
        try
        {
            new PdfMarkupItem(Guid.NewGuid().ToString(), 0, "stamp", [0, 0, Size[0], Size[1]], Color, Opacity,
                Width, Stamp: Stamp, StampText: StampText).Validate();
        }
        catch (InvalidDataException) { throw Invalid(); }
    }

    /// <summary>Checks a stored preset's raw JSON: an object with exactly the preset's members.</summary>
    public static void CheckObject(JsonElement item, bool partial)
    {
        if (item.ValueKind != JsonValueKind.Object) throw Invalid();
        var names = item.EnumerateObject().Select(p => p.Name).ToArray();
        if (names.Distinct(StringComparer.Ordinal).Count() != names.Length || names.Except(Members).Any() ||
            (!partial && names.Length != Members.Length))
            throw Invalid();
    }

    /// <summary>Decodes one preset; a partial object may leave out members, and one without an id gets a new one.</summary>
    public static PdfStampPreset Decode(string text, bool partial)
    {
        using (var document = JsonDocument.Parse(text)) CheckObject(document.RootElement, partial);
        var preset = Json.Decode<PdfStampPreset>(text);
        if (preset.Id is null && partial) preset = preset with { Id = Guid.NewGuid().ToString() };
        preset.Validate();
        return preset;
    }

    /// <summary>A stamp annotation from this preset centred on the page point, kept inside the page bounds.</summary>
    public PdfMarkupItem Place(int page, double[] point, double[] bounds) =>
        PdfReviewInteraction.Place("stamp", page, point, bounds, Color, Opacity, Width, null, null!, Stamp, StampText, Size);
}
