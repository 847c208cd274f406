/*
 * Declares three immutable records that carry slide data, and each one repeats the same Version,
 * SourceFingerprint and SlideIndex trio. Each record has a constructor that takes every property
 * in declaration order and a matching Deconstruct, so callers can build and unpack them
 * positionally. Equality comes from the record type, so two instances are equal only when every
 * property compares equal.
 */
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;

namespace JalriZa.Engine;

/// <summary>
/// A plan for one slide, holding its Part, its Width and Height, and two arrays. Because every
/// property is init-only, a `with` expression can derive a changed copy without mutating the
/// original.
/// </summary>
internal sealed record OfficeHybridPlanData
{
    public int Version { get; init; }

    public string SourceFingerprint { get; init; }

    public int SlideIndex { get; init; }

    public string Part { get; init; }

    public double Width { get; init; }

    public double Height { get; init; }

    /// <summary>
    /// Record equality compares arrays by reference, so two plans whose paragraph or layer arrays
    /// hold identical elements are still unequal unless they share the same array instances.
    /// </summary>
    public PowerPointPreviewParagraph[] Paragraphs { get; init; }

    public OfficeHybridLayerDescriptor[] Layers { get; init; }

    public OfficeHybridPlanData(
        int Version,
        string SourceFingerprint,
        int SlideIndex,
        string Part,
        double Width,
        double Height,
        PowerPointPreviewParagraph[] Paragraphs,
        OfficeHybridLayerDescriptor[] Layers)
    {
        this.Version = Version;
        this.SourceFingerprint = SourceFingerprint;
        this.SlideIndex = SlideIndex;
        this.Part = Part;
        this.Width = Width;
        this.Height = Height;
        this.Paragraphs = Paragraphs;
        this.Layers = Layers;
    }

    /// <summary>
    /// The out parameters follow constructor order, so `var (v, f, s, p, w, h, ps, ls) = plan`
    /// binds Version first and Layers last. Any property added later needs matching entries here
    /// and in the constructor, or positional unpacking will silently skip it.
    /// </summary>
    public void Deconstruct(
        out int Version,
        out string SourceFingerprint,
        out int SlideIndex,
        out string Part,
        out double Width,
        out double Height,
        out PowerPointPreviewParagraph[] Paragraphs,
        out OfficeHybridLayerDescriptor[] Layers)
    {
        Version = this.Version;
        SourceFingerprint = this.SourceFingerprint;
        SlideIndex = this.SlideIndex;
        Part = this.Part;
        Width = this.Width;
        Height = this.Height;
        Paragraphs = this.Paragraphs;
        Layers = this.Layers;
    }
}

/// <summary>
/// Index sets one layer apart from the others that share a source fingerprint and slide index. Its
/// three reference-typed parts travel together as a single value.
/// </summary>
internal sealed record OfficeHybridPreparedLayer
{
    public int Version { get; init; }

    public string SourceFingerprint { get; init; }

    public int SlideIndex { get; init; }

    public int Index { get; init; }

    public PowerPointIsolatedPreview Layer { get; init; }

    public PowerPointParagraphProofData ParagraphProof { get; init; }

    public PowerPointCellProofData CellProof { get; init; }

    /// <summary>
    /// Assigns each argument straight to its property with no checks, so null arguments are stored
    /// as given.
    /// </summary>
    public OfficeHybridPreparedLayer(
        int Version,
        string SourceFingerprint,
        int SlideIndex,
        int Index,
        PowerPointIsolatedPreview Layer,
        PowerPointParagraphProofData ParagraphProof,
        PowerPointCellProofData CellProof)
    {
        this.Version = Version;
        this.SourceFingerprint = SourceFingerprint;
        this.SlideIndex = SlideIndex;
        this.Index = Index;
        this.Layer = Layer;
        this.ParagraphProof = ParagraphProof;
        this.CellProof = CellProof;
    }

    public void Deconstruct(
        out int Version,
        out string SourceFingerprint,
        out int SlideIndex,
        out int Index,
        out PowerPointIsolatedPreview Layer,
        out PowerPointParagraphProofData ParagraphProof,
        out PowerPointCellProofData CellProof)
    {
        Version = this.Version;
        SourceFingerprint = this.SourceFingerprint;
        SlideIndex = this.SlideIndex;
        Index = this.Index;
        Layer = this.Layer;
        ParagraphProof = this.ParagraphProof;
        CellProof = this.CellProof;
    }
}

/// <summary>
/// A layer carrying raw bytes along with several fingerprint strings. Equality and `with` copies
/// treat its two byte arrays as shared references, not as contents.
/// </summary>
internal sealed record OfficeHybridResolvedLayer
{
    public int Version { get; init; }

    public string SourceFingerprint { get; init; }

    public int SlideIndex { get; init; }

    public int Index { get; init; }

    public string LayerFingerprint { get; init; }

    /// <summary>
    /// Data and MarkedData are stored as given and never copied, so changing a caller's array
    /// afterward also changes what this record exposes.
    /// </summary>
    public byte[] Data { get; init; }

    public string Fingerprint { get; init; }

    public byte[] MarkedData { get; init; }

    public string ProofFingerprint { get; init; }

    public OfficeHybridResolvedLayer(
        int Version,
        string SourceFingerprint,
        int SlideIndex,
        int Index,
        string LayerFingerprint,
        byte[] Data,
        string Fingerprint,
        byte[] MarkedData,
        string ProofFingerprint)
    {
        this.Version = Version;
        this.SourceFingerprint = SourceFingerprint;
        this.SlideIndex = SlideIndex;
        this.Index = Index;
        this.LayerFingerprint = LayerFingerprint;
        this.Data = Data;
        this.Fingerprint = Fingerprint;
        this.MarkedData = MarkedData;
        this.ProofFingerprint = ProofFingerprint;
    }

    /// <summary>
    /// Nine out parameters mirror the constructor's order; swapping Data and MarkedData here would
    /// compile but hand callers the wrong bytes.
    /// </summary>
    public void Deconstruct(
        out int Version,
        out string SourceFingerprint,
        out int SlideIndex,
        out int Index,
        out string LayerFingerprint,
        out byte[] Data,
        out string Fingerprint,
        out byte[] MarkedData,
        out string ProofFingerprint)
    {
        Version = this.Version;
        SourceFingerprint = this.SourceFingerprint;
        SlideIndex = this.SlideIndex;
        Index = this.Index;
        LayerFingerprint = this.LayerFingerprint;
        Data = this.Data;
        Fingerprint = this.Fingerprint;
        MarkedData = this.MarkedData;
        ProofFingerprint = this.ProofFingerprint;
    }
}
