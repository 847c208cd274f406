/*
 * Splits one slide into layers. Each PowerPointLayerSelection holds a set of object IDs and a
 * background flag. PowerPointSlideLayers keeps its own copy of a prepared preview together with
 * those selections. Layer passes one chosen selection to PowerPointIsolatedLayer.PrepareSelection.
 */
using System.IO.Compression;
using System.Security.Cryptography;

namespace JalriZa.Engine;

internal sealed record PowerPointIsolatedPreview(
    byte[] Data,
    string SourceFingerprint,
    string PreparedFingerprint,
    string LayerFingerprint,
    string Part,
    int SlideIndex,
    uint? ObjectID,
    uint[] GroupIDs,
    int[] ObjectPath,
    PowerPointPreviewParagraph[] Paragraphs,
    uint[] ObjectIDs,
    bool IncludesBackground)
{
    /// <summary>
    /// Yields 0 when the background is part of the layer and 1 otherwise.
    /// </summary>
    internal int GeneratedMatteVersion => IncludesBackground ? 0 : 1;
}

internal sealed class PowerPointLayerSelection
{
    internal IReadOnlyList<uint> ObjectIDs { get; }
    internal bool IncludesBackground { get; }

    internal PowerPointLayerSelection(IEnumerable<uint> ids, bool background)
    {
        // ToArray takes a snapshot, so later changes to the caller's collection are not seen, and
        // order and duplicates are kept.
        ObjectIDs = Array.AsReadOnly(ids.ToArray());
        IncludesBackground = background;
    }
}

internal sealed class PowerPointSlideLayers
{
    internal int SlideIndex { get; }
    internal string Part { get; }
    internal double Width { get; }
    internal double Height { get; }
    /// <summary>
    /// Each read wraps the private array in a new read-only view, so callers cannot change the
    /// stored IDs.
    /// </summary>
    internal IReadOnlyList<uint> ObjectIDs => Array.AsReadOnly(ids);
    internal IReadOnlyList<PowerPointLayerSelection> Selections { get; }
    internal int LayerCount => Selections.Count;
    internal string SourceFingerprint => prepared.SourceFingerprint;
    internal string PreparedFingerprint => prepared.PreparedFingerprint;
    private readonly PowerPointPreparedPreview prepared;
    private readonly uint[] ids;

    internal PowerPointSlideLayers(
        PowerPointPreparedPreview input,
        int index,
        string part,
        double width,
        double height,
        uint[] objects,
        IEnumerable<PowerPointLayerSelection> selections)
    {
        // The copy gets its own shallow clones of Data and Paragraphs, so later changes to the
        // caller's arrays do not reach later Layer calls.
        prepared = input with
        {
            Data = (byte[])input.Data.Clone(),
            Paragraphs = (PowerPointPreviewParagraph[])input.Paragraphs.Clone()
        };
        SlideIndex = index;
        Part = part;
        Width = width;
        Height = height;
        ids = (uint[])objects.Clone();
        Selections = Array.AsReadOnly(selections.ToArray());
    }

    internal PowerPointIsolatedPreview Layer(int index, CancellationToken token = default)
    {
        // Valid indexes run from 0 to LayerCount minus 1; with three selections, 3 or -1 throws.
        if (index is < 0 || index >= LayerCount)
            throw new InvalidDataException("簡報圖層索引無效。");
        return PowerPointIsolatedLayer.PrepareSelection(prepared, SlideIndex, Selections[index], token);
    }
}
