/*
 * Gives markup annotations that lack a normal appearance one generated by Pdfium, so the rest of
 * the flatten step has a stream to draw. Prepare scans each page's /Annots and skips conversation
 * members, unsupported subtypes, flagged or optional-content annotations, and any that already
 * have /AP /N. It validates the geometry of the rest and records their page and index. Pdfium then
 * writes a copy with appearances to the scratch path, and each generated /N stream is imported
 * into the live document after its subtype and rectangle are checked. The scratch file is deleted
 * whether or not this succeeds.
 */
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using JalriZa.Core;

namespace JalriZa.Engine;

internal static class PdfFlattenAppearances
{
    /// <summary>
    /// Compared against the /Subtype name as returned, including the leading slash.
    /// </summary>
    static readonly HashSet<string> Supported = [
        "/Square", "/Circle", "/Ink", "/Highlight", "/Underline", "/StrikeOut",
        "/Squiggly"
    ];

    /// <summary>
    /// Non-numeric entries become NaN so the finite check rejects them; width and height must be
    /// strictly positive, so [0 0 10 5] passes and [10 0 0 5] throws.
    /// </summary>
    static double[] Rect(PdfDictionary dictionary)
    {
        PdfArray? array = dictionary.Elements.GetArray("/Rect");
        if (array?.Elements.Count != 4)
        {
            throw new InvalidDataException("批註外觀範圍無效。");
        }
        double[] rect = array.Elements.Select(v => v switch
        {
            PdfInteger n => n.Value,
            PdfReal n => n.Value,
            _ => double.NaN
        }).ToArray();
        if (rect.Any(n => !double.IsFinite(n)) || rect[2] <= rect[0] || rect[3] <= rect[1])
        {
            throw new InvalidDataException("批註外觀範圍無效。");
        }
        return rect;
    }

    /// <summary>
    /// For Ink, each of 1 to 10000 paths needs an even count of at least 4 numbers; for text
    /// markup, /QuadPoints must hold whole groups of 8.
    /// </summary>
    static void ValidateGeometry(PdfDictionary annotation)
    {
        Rect(annotation);
        var subtype = annotation.Elements.GetName("/Subtype");
        if (subtype == "/Ink")
        {
            PdfArray? ink = annotation.Elements.GetArray("/InkList");
            if (ink == null || ink.Elements.Count == 0 || ink.Elements.Count > 10000)
            {
                throw new InvalidDataException("手寫批註路徑無效。");
            }
            for (int index = 0; index < ink.Elements.Count; index++)
            {
                // A missing or non-array path reaches ValidateFiniteCoordinates as null and
                // throws.
                ValidateFiniteCoordinates(ink.Elements.GetArray(index), 2, 4);
            }
        }
        else if (subtype is "/Highlight" or "/Underline" or "/StrikeOut" or "/Squiggly")
        {
            ValidateFiniteCoordinates(annotation.Elements.GetArray("/QuadPoints"), 8, 8);
        }
    }

    public static void Prepare(PdfDocument document, string source, string scratch,
        PdfFlattenOptions options, CancellationToken token)
    {
        if (!options.Annotations)
        {
            return;
        }
        HashSet<PdfDictionary> conversations = PdfFlatten.Conversations(document, token);
        var pending = new List<(int Page, int Index)>();
        for (int page = 0; page < document.PageCount; page++)
        {
            token.ThrowIfCancellationRequested();
            PdfArray? annots = document.Pages[page].Elements.GetArray("/Annots");
            if (annots == null)
            {
                continue;
            }
            for (int index = 0; index < annots.Elements.Count; index++)
            {
                PdfDictionary? annotation = annots.Elements.GetDictionary(index);
                // 59 is 1+2+8+16+32, so any of those /F bits skips the annotation; an /F of 4 or 0
                // passes, 6 is skipped.
                if (annotation == null || conversations.Contains(annotation) ||
                    !Supported.Contains(annotation.Elements.GetName("/Subtype")) ||
                    (annotation.Elements.GetInteger("/F") & 59) != 0 ||
                    annotation.Elements.ContainsKey("/OC") ||
                    annotation.Elements.GetDictionary("/AP")?.Elements.ContainsKey("/N") == true)
                {
                    continue;
                }
                // A bad annotation throws here for the whole document, before Pdfium runs.
                ValidateGeometry(annotation);
                pending.Add((page, index));
            }
        }
        if (pending.Count == 0)
        {
            return;
        }
        try
        {
            // Pdfium reads the source file, not the in-memory document, and entries are paired by
            // page and annotation index alone; only page count and subtype confirm the pairing.
            Pdfium.GenerateAnnotationAppearances(source, scratch,
                pending.Select(t => t.Page).Distinct().ToArray(), token, false);
            using PdfDocument generated = PdfReader.Open(scratch, PdfDocumentOpenMode.Import);
            if (generated.PageCount != document.PageCount)
            {
                throw new InvalidDataException("批註外觀頁數不符。");
            }
            var importer = new PdfAppearanceImporter(document, token);
            foreach (var (page, index) in pending)
            {
                token.ThrowIfCancellationRequested();
                // Non-null because this exact page and index held a dictionary during the scan.
                PdfDictionary original = document.Pages[page].Elements.GetArray("/Annots")!
                    .Elements.GetDictionary(index)!;
                PdfDictionary? replacement = generated.Pages[page].Elements.GetArray("/Annots")?
                    .Elements.GetDictionary(index);
                if (replacement == null ||
                    replacement.Elements.GetName("/Subtype") != original.Elements.GetName("/Subtype"))
                {
                    throw new InvalidDataException("批註外觀類型不符。");
                }
                double[] before = Rect(original);
                double[] after = Rect(replacement);
                var subtype = original.Elements.GetName("/Subtype");
                if (subtype == "/Ink")
                {
                    // Pdfium may widen an Ink rectangle by the same margin on every side; before
                    // [10 20 50 60] and after [8 18 52 62] give shift 2 with zero residuals, so
                    // the widened rectangle is adopted.
                    double shift = before[0] - after[0];
                    if (!double.IsFinite(shift) || shift < 0 || shift > 10000 ||
                        new[] {
                            after[2] - before[2] - shift,
                            before[1] - after[1] - shift,
                            after[3] - before[3] - shift
                        }.Any(n => Math.Abs(n) > 0.001))
                    {
                        throw new InvalidDataException("手寫批註外觀範圍不符。");
                    }
                    original.Elements["/Rect"] = importer.Import(replacement.Elements["/Rect"], 0);
                }
                else if (new[] { before[0] - after[0], before[1] - after[1],
                                 before[2] - after[2], before[3] - after[3] }
                         .Any(n => Math.Abs(n) > 0.001))
                {
                    throw new InvalidDataException("批註外觀位置不符。");
                }
                PdfDictionary? normal = replacement.Elements.GetDictionary("/AP")?.Elements.GetDictionary("/N");
                if (normal?.Stream == null)
                {
                    throw new InvalidDataException("無法產生批註外觀，請在原編輯器儲存後重試。");
                }
                // The new /AP holds only /N and replaces any existing /AP entry.
                var appearance = new PdfDictionary(document);
                appearance.Elements["/N"] = importer.ImportStream(normal);
                original.Elements["/AP"] = appearance;
                // Text markup takes the appearance's /BBox as its rectangle, so rectangle and
                // drawing agree.
                if (subtype is "/Highlight" or "/Underline" or "/StrikeOut" or "/Squiggly")
                {
                    original.Elements["/Rect"] = importer.Import(
                        normal.Elements["/BBox"] ?? throw new InvalidDataException("批註外觀缺少範圍。"), 0);
                }
            }
        }
        finally
        {
            // Runs on success, on any throw and on cancellation.
            if (File.Exists(scratch))
            {
                File.Delete(scratch);
            }
        }
    }

    /// <summary>
    /// Count must be at least minimum, a multiple of group and at most 100000; every value must be
    /// numeric, finite and within 1e9. For quads, (0,0,10,0,0,5,10,5) spans 10 by 5 and passes,
    /// while equal y values throw.
    /// </summary>
    internal static void ValidateFiniteCoordinates(PdfArray? array, int group, int minimum)
    {
        if (array == null || array.Elements.Count < minimum || array.Elements.Count % group != 0 ||
            array.Elements.Count > 100000)
        {
            throw new InvalidDataException("批註路徑或文字範圍無效。");
        }
        double[] values = array.Elements.Select(v => v switch
        {
            PdfInteger n => n.Value,
            PdfReal n => n.Value,
            _ => double.NaN
        }).ToArray();
        if (values.Any(n => !double.IsFinite(n) || Math.Abs(n) > 1e9))
        {
            throw new InvalidDataException("批註座標無效。");
        }
        if (group == 8)
        {
            for (int i = 0; i < values.Length; i += 8)
            {
                double[] x = [values[i], values[i + 2], values[i + 4], values[i + 6]];
                double[] y = [values[i + 1], values[i + 3], values[i + 5], values[i + 7]];
                if (x.Max() <= x.Min() || y.Max() <= y.Min())
                {
                    throw new InvalidDataException("批註文字範圍為空。");
                }
            }
        }
    }
}
