using PdfSharp.Pdf;

namespace JalriZa.Engine;

internal static class PdfVisualSignature
{
    /// <summary>
    /// Rejects a PDF that carries a digital signature: signature flags or permission signatures in
    /// the catalog, or a signature field holding a value. Changing such a file would break the
    /// signature, so only an unsigned copy may be edited.
    /// </summary>
    public static void RequireUnsignedDocument(PdfDocument document, CancellationToken token)
    {
        PdfDictionary catalog = document.Internals.Catalog;
        PdfDictionary? form = catalog.Elements.GetDictionary("/AcroForm");
        if (catalog.Elements.ContainsKey("/Perms") || ((form?.Elements.GetInteger("/SigFlags") ?? 0) & 1) != 0)
            throw Signed();
        var seen = new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance);
        var pending = new Stack<(PdfDictionary Field, int Depth, bool Signature)>();
        PdfArray? fields = form?.Elements.GetArray("/Fields");
        for (int i = 0; i < (fields?.Elements.Count ?? 0); i++)
            if (fields!.Elements.GetDictionary(i) is { } field) pending.Push((field, 0, false));
        while (pending.TryPop(out var item))
        {
            token.ThrowIfCancellationRequested();
            // Depth and node caps match the form scans; a node seen twice is visited once.
            if (item.Depth > 64 || seen.Count > 100000) throw new InvalidDataException("欄位樹過深或超過上限。");
            if (!seen.Add(item.Field)) continue;
            // /FT is inherited, so a widget below a signature field counts as part of it.
            bool signature = item.Signature || item.Field.Elements.GetName("/FT") == "/Sig";
            if (signature && item.Field.Elements.ContainsKey("/V")) throw Signed();
            PdfArray? kids = item.Field.Elements.GetArray("/Kids");
            for (int i = 0; i < (kids?.Elements.Count ?? 0); i++)
                if (kids!.Elements.GetDictionary(i) is { } kid) pending.Push((kid, item.Depth + 1, signature));
        }
    }

    private static InvalidDataException Signed() => new("這份 PDF 已簽章，請使用未簽署的副本。");
}
