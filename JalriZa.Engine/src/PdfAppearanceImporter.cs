using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;

namespace JalriZa.Engine;

/// <summary>
/// Copies appearance objects read from another PDF into the target document. Each indirect source
/// object is copied once, so shared subtrees stay shared and reference cycles end. Depth is capped
/// at 64 and the total at 100000 items.
/// </summary>
internal sealed class PdfAppearanceImporter(PdfDocument document, CancellationToken token)
{
    private readonly Dictionary<PdfObject, PdfReference> copied = new(ReferenceEqualityComparer.Instance);
    private int nodes;

    public PdfItem? Import(PdfItem? item, int depth)
    {
        token.ThrowIfCancellationRequested();
        if (item is null) return null;
        if (depth > 64 || ++nodes > 100000) throw Invalid();
        PdfItem? value = item is PdfReference reference ? reference.Value : item;
        if (value is PdfObject source && copied.TryGetValue(source, out PdfReference? done)) return done;
        if (value is PdfDictionary dictionary)
        {
            var copy = new PdfDictionary(document);
            PdfItem result = Register(dictionary, copy);
            // /Length is written again by CreateStream from the copied bytes.
            foreach (string key in dictionary.Elements.Keys)
                if (dictionary.Stream is null || key != "/Length") copy.Elements[key] = Import(dictionary.Elements[key], depth + 1)!;
            // The encoded bytes are copied as they are, together with their /Filter entries.
            if (dictionary.Stream is { } stream) copy.CreateStream(stream.Value);
            return result;
        }
        if (value is PdfArray array)
        {
            var copy = new PdfArray(document);
            PdfItem result = Register(array, copy);
            foreach (PdfItem element in array.Elements) copy.Elements.Add(Import(element, depth + 1)!);
            return result;
        }
        // Indirect primitive objects become direct values of the same type.
        return value switch
        {
            PdfStringObject text => new PdfString(text.Value, text.Encoding),
            PdfNameObject name => new PdfName(name.Value),
            PdfIntegerObject integer => new PdfInteger(integer.Value),
            PdfRealObject real => new PdfReal(real.Value),
            PdfBooleanObject boolean => new PdfBoolean(boolean.Value),
            PdfString or PdfName or PdfInteger or PdfReal or PdfBoolean or PdfNull => value.Clone(),
            _ => throw Invalid()
        };
    }

    /// <summary>Imports an appearance stream and returns the reference to its copy.</summary>
    public PdfItem? ImportStream(PdfDictionary stream) =>
        stream.Stream is null ? throw Invalid() : Import(stream, 0);

    /// <summary>Indirect sources and every stream become indirect objects of the target.</summary>
    private PdfItem Register(PdfObject source, PdfObject copy)
    {
        if (!source.IsIndirect && source is not PdfDictionary { Stream: not null }) return copy;
        document.Internals.AddObject(copy);
        copied.Add(source, copy.Reference!);
        return copy.Reference!;
    }

    private static InvalidDataException Invalid() => new("無法複製批註外觀；原檔未變更。");
}
