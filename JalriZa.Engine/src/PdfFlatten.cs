using System.Globalization;
using System.Text;
using JalriZa.Core;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace JalriZa.Engine;

internal static class PdfFlatten
{
    /// <summary>
    /// Draws form widgets and/or annotations into their pages and removes them, in a copy at
    /// output. Annotations without an appearance get one first (PdfFlattenAppearances); comment
    /// conversations, hidden items, pop-ups, links and items still without an appearance are
    /// retained. The form dictionary goes once no widget is left.
    /// </summary>
    public static async Task<PdfFlattenResult> Run(string source, PdfFlattenOptions options, string output, CancellationToken token)
    {
        options.Validate();
        var hash = await LocalStore.Fingerprint(source, token);
        new Licensing(new LocalStore()).Require(Pdfium.Info(source));
        int forms = 0, annotations = 0, retained = 0, widgetsLeft = 0, drawn = 0;
        using var document = PdfReader.Open(source, PdfDocumentOpenMode.Modify);
        PdfFlattenAppearances.Prepare(document, source, Path.Combine(Environment.GetEnvironmentVariable("JALRIZA_JOB_TEMP") ?? Path.GetTempPath(),
            "flatten-" + Guid.NewGuid().ToString("N") + ".pdf"), options, token);
        var conversations = Conversations(document, token);
        foreach (var page in document.Pages)
        {
            var annots = page.Elements.GetArray("/Annots"); var draw = new StringBuilder();
            for (var i = (annots?.Elements.Count ?? 0) - 1; i >= 0; i--)
            {
                token.ThrowIfCancellationRequested();
                if (annots!.Elements.GetDictionary(i) is not { } annotation) continue;
                var subtype = annotation.Elements.GetName("/Subtype"); var widget = subtype == "/Widget";
                if (!(widget ? options.Forms : options.Annotations) || subtype is "/Popup" or "/Link") { if (widget) widgetsLeft++; continue; }
                var normal = annotation.Elements.GetDictionary("/AP")?.Elements.GetDictionary("/N");
                if (normal?.Stream is null && annotation.Elements.GetName("/AS") is { Length: > 0 } state) normal = normal?.Elements.GetDictionary(state);
                if (conversations.Contains(annotation) || (annotation.Elements.GetInteger("/F") & 2) != 0 || normal?.Stream is null)
                { retained++; if (widget) widgetsLeft++; continue; }
                if (normal.Reference is null) document.Internals.AddObject(normal);
                normal.Elements["/Type"] = new PdfName("/XObject"); normal.Elements["/Subtype"] = new PdfName("/Form");
                var resources = page.Resources.Elements.GetDictionary("/XObject");
                if (resources is null) page.Resources.Elements["/XObject"] = resources = new PdfDictionary(document);
                var name = $"/JalriZaFlat{++drawn}";
                resources.Elements[name] = normal.Reference;
                draw.Append(Placement(annotation.Elements.GetRectangle("/Rect"), normal)).Append(' ').Append(name).Append(" Do Q\n");
                annots.Elements.RemoveAt(i);
                if (widget) forms++; else annotations++;
            }
            if (draw.Length == 0) continue;
            // The page's own content is wrapped so a graphics state it leaves open cannot move the
            // drawn appearances.
            page.Contents.PrependContent().CreateStream("q\n"u8.ToArray());
            page.Contents.AppendContent().CreateStream(Encoding.ASCII.GetBytes("Q\n" + draw));
        }
        if (options.Forms && widgetsLeft == 0) document.Internals.Catalog.Elements.Remove("/AcroForm");
        if (await LocalStore.Fingerprint(source, token) != hash) throw new IOException("固定期間文件已變更，未保存。");
        var pages = document.PageCount;
        document.Save(output);
        return new(output, new(pages, forms, annotations, retained));
    }

    /// <summary>
    /// "q a b c d e f cm": maps the appearance's box, after its own /Matrix, onto the annotation
    /// rectangle, as a viewer does when it draws the appearance.
    /// </summary>
    static string Placement(PdfRectangle rect, PdfDictionary appearance)
    {
        var box = appearance.Elements.GetArray("/BBox") ?? throw new InvalidDataException("批註外觀缺少範圍。");
        var m = appearance.Elements.GetArray("/Matrix") is { Elements.Count: 6 } matrix ? Enumerable.Range(0, 6).Select(matrix.Elements.GetReal).ToArray() : [1d, 0, 0, 1, 0, 0];
        var corners = new[] { (0, 1), (2, 1), (0, 3), (2, 3) }.Select(c => (X: box.Elements.GetReal(c.Item1), Y: box.Elements.GetReal(c.Item2)))
            .Select(p => (X: m[0] * p.X + m[2] * p.Y + m[4], Y: m[1] * p.X + m[3] * p.Y + m[5])).ToArray();
        double left = corners.Min(p => p.X), bottom = corners.Min(p => p.Y), width = corners.Max(p => p.X) - left, height = corners.Max(p => p.Y) - bottom;
        if (width <= 0 || height <= 0) throw new InvalidDataException("批註外觀範圍無效。");
        double sx = rect.Width / width, sy = rect.Height / height;
        return string.Create(CultureInfo.InvariantCulture, $"q {sx:0.######} 0 0 {sy:0.######} {rect.X1 - sx * left:0.######} {rect.Y1 - sy * bottom:0.######} cm");
    }

    /// <summary>
    /// Returns the annotations that take part in a comment conversation: every annotation whose
    /// /IRT points at another annotation (a reply or a group member) and every annotation that is
    /// pointed at that way. They stay comments and are never drawn into the page.
    /// </summary>
    public static HashSet<PdfDictionary> Conversations(PdfDocument document, CancellationToken token)
    {
        var result = new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance);
        for (int page = 0; page < document.PageCount; page++)
        {
            PdfArray? annots = document.Pages[page].Elements.GetArray("/Annots");
            for (int index = 0; index < (annots?.Elements.Count ?? 0); index++)
            {
                token.ThrowIfCancellationRequested();
                if (annots!.Elements.GetDictionary(index) is not { } annotation ||
                    Pdfium.Resolve(annotation.Elements["/IRT"]) is not PdfDictionary target || ReferenceEquals(target, annotation))
                    continue;
                result.Add(annotation);
                result.Add(target);
            }
        }
        return result;
    }
}
