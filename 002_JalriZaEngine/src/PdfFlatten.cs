using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;

namespace JalriZa.Engine;

internal static class PdfFlatten
{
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
                    (annotation.Elements["/IRT"] is PdfReference reference ? reference.Value : annotation.Elements["/IRT"])
                        is not PdfDictionary target || ReferenceEquals(target, annotation))
                    continue;
                result.Add(annotation);
                result.Add(target);
            }
        }
        return result;
    }
}
