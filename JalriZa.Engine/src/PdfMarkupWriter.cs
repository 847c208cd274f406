/*
 * Adds new markup annotations, and optionally replies and edits to existing ones, to a copy of a
 * PDF, then reopens the copy to check that every annotation was written as requested. Write runs
 * the whole job: it checks the source fingerprint, opens the file for modification, gathers
 * existing annotation names, resolves reply targets and applies source edits, and then uses
 * Annotation to build each new item. After saving to a staged file, it reopens the file read-only
 * and compares page counts, annotation counts, appearance streams, quads, rectangles and metadata
 * against the request. Only when the source fingerprint is unchanged does the staged file move to
 * a preview path or to the first free numbered output name.
 */
using System.Globalization;
using System.Text;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;
using JalriZa.Core;

namespace JalriZa.Engine;

/// <summary>
/// Holds no state; every member works on the PdfDocument and request passed to it.
/// </summary>
public static class PdfMarkupWriter
{
    /// <summary>
    /// Maps the request's stamp keyword to the /Name value written on stamp annotations;
    /// VerifyReviewMetadata uses the same mapping, so both sides agree. Any other keyword throws.
    /// </summary>
    internal static string StampName(string stamp) => stamp switch
    {
        "draft" => "/Draft",
        "approved" => "/Approved",
        "confidential" => "/Confidential",
        "review" => "/ForComment",
        "custom" => "/JalriZaCustom",
        _ => throw new InvalidDataException("印章無效。")
    };
    /// <summary>
    /// Builds the content-stream operators for the form XObject of ink, rectangle, note and stamp
    /// items. All coordinates are made relative to the lower-left corner of item.Rect, because the
    /// form's BBox starts at 0 0.
    /// </summary>
    private static string ReviewBody(PdfMarkupItem item)
    {
        string P(double x, double y) => N(x) + " " + N(y);
        string c = string.Join(" ", item.Color.Select(N));
        var (x, y, wd, ht) = (item.Rect[0], item.Rect[1], item.Rect[2] - item.Rect[0], item.Rect[3] - item.Rect[1]);
        double width = item.Width;
        // Clips to the form box, sets the same colour for stroke and fill, and sets the line width
        // with round caps and joins, so later strokes and dots share one style.
        StringBuilder drawing = new($"0 0 {N(wd)} {N(ht)} re W n {c} RG {c} rg {N(width)} w 1 J 1 j ");
        if (item.Kind == "ink")
        {
            foreach (double[] stroke in item.Strokes!)
            {
                // Each stroke is a flat x,y list in page space; subtracting the rect origin moves
                // it into form space.
                double sx = stroke[0] - x, sy = stroke[1] - y;
                // A stroke with only one point would draw nothing as a line, so it is drawn as a
                // filled dot instead.
                if (stroke.Length == 2)
                {
                    // Four cubic Béziers, each with control offset radius × 0.5522847498307936,
                    // approximate a circle of diameter equal to the line width. For a width of 4
                    // that gives a radius of 2 and kappa ≈ 1.105.
                    double radius = width / 2.0, kappa = radius * 0.5522847498307936;
                    drawing.Append($"{P(sx + radius, sy)} m {P(sx + radius, sy + kappa)} {P(sx + kappa, sy + radius)} {P(sx, sy + radius)} c {P(sx - kappa, sy + radius)} {P(sx - radius, sy + kappa)} {P(sx - radius, sy)} c {P(sx - radius, sy - kappa)} {P(sx - kappa, sy - radius)} {P(sx, sy - radius)} c {P(sx + kappa, sy - radius)} {P(sx + radius, sy - kappa)} {P(sx + radius, sy)} c f ");
                }
                else
                {
                    drawing.Append(P(sx, sy) + " m ");
                    // Reads the remaining coordinates in pairs; an odd-length stroke would read
                    // past the end at k + 1.
                    for (int k = 2; k < stroke.Length; k += 2)
                        drawing.Append(P(stroke[k] - x, stroke[k + 1] - y) + " l ");
                    drawing.Append("S ");
                }
            }
        }
        else if (item.Kind == "rectangle")
            drawing.Append($"{P(width / 2, width / 2)} {P(wd - width, ht - width)} re S ");
        else
        {
            // Caps the outline width at a sixth of the shorter side so it fits inside small boxes;
            // inset keeps half of that stroke inside the box.
            double size = Math.Min(width, Math.Min(wd, ht) / 6), inset = size / 2;
            drawing.Append(N(size) + " w ");
            if (item.Kind == "note")
            {
                // The folded corner takes a quarter of the shorter side. The outline cuts that
                // corner, the second path draws the fold, and three horizontal lines stand for
                // text.
                double fold = Math.Min(wd, ht) * .25;
                drawing.Append($"{P(inset, inset)} m {P(wd - inset, inset)} l {P(wd - inset, ht - fold)} l {P(wd - fold, ht - inset)} l {P(inset, ht - inset)} l h S ");
                drawing.Append($"{P(wd - fold, ht - inset)} m {P(wd - fold, ht - fold)} l {P(wd - inset, ht - fold)} l S ");
                foreach (double fraction in new[] { .28, .45, .62 })
                    drawing.Append($"{P(wd * .2, ht * fraction)} m {P(wd * .7, ht * fraction)} l S ");
            }
            else
            {
                drawing.Append($"{P(inset, inset)} {P(wd - size, ht - size)} re S ");
                // A custom stamp keeps only its border here; Annotation appends the appearance
                // returned by CustomStampAppearance.Attach.
                if (item.StampText != null) return drawing.ToString();
                string text = item.Stamp.ToUpperInvariant();
                // Sizes the Courier-Bold label, whose glyphs are 0.6 em wide, to fit both the
                // width and the height. Example: wd 200, ht 60, size 2 gives inner 5; for "DRAFT"
                // that is min(190/3, 50/0.8) = 62.5, never below 1.
                double inner = size + 3, stampSize = Math.Max(1, Math.Min((wd - 2 * inner) / (.6 * text.Length), (ht - 2 * inner) / .8));
                drawing.Append($"BT /FStamp {N(stampSize)} Tf 1 0 0 1 {P((wd - stampSize * .6 * text.Length) / 2, (ht - stampSize * .6) / 2)} Tm ({text}) Tj ET ");
            }
        }
        return drawing.ToString();
    }
    /// <summary>
    /// Writes the text and identity fields that VerifyReviewMetadata later reads back. Absent
    /// values are left out entirely, not written empty.
    /// </summary>
    private static void ReviewMetadata(PdfDocument doc, PdfDictionary annotation, PdfMarkupItem item)
    {
        if (item.StampText != null) annotation.Elements["/Subj"] = new PdfString(item.StampText, PdfStringEncoding.Unicode);
        if (item.Contents != null) annotation.Elements["/Contents"] = new PdfString(item.Contents, PdfStringEncoding.Unicode);
        if (item.Author != null) annotation.Elements["/T"] = new PdfString(item.Author, PdfStringEncoding.Unicode);
        if (item.Kind == "note") annotation.Elements.SetName("/Name", "/Note");
        if (item.Kind == "stamp") annotation.Elements.SetName("/Name", StampName(item.Stamp));
        if (item.Strokes != null)
        {
            PdfArray strokes = new(doc);
            foreach (double[] stroke in item.Strokes) strokes.Elements.Add(Array(doc, stroke));
            annotation.Elements["/InkList"] = strokes;
        }
    }
    /// <summary>
    /// Returns true only if the reread annotation matches the item exactly: each absent optional
    /// field must be missing, each present one must be equal, and /Name must be right for notes and
    /// stamps. Ink lists must match stroke by stroke within 0.00001.
    /// </summary>
    private static bool VerifyReviewMetadata(PdfDictionary a, PdfMarkupItem item)
    {
        foreach ((string key, string? expected) in new[] { ("/Contents", item.Contents), ("/T", item.Author), ("/Subj", item.StampText) })
            if (expected == null ? a.Elements.ContainsKey(key) : a.Elements.GetString(key) != expected) return false;
        if (item.Kind == "note" && a.Elements.GetName("/Name") != "/Note" || item.Kind == "stamp" && a.Elements.GetName("/Name") != StampName(item.Stamp)) return false;
        if (item.Strokes == null) return !a.Elements.ContainsKey("/InkList");
        PdfArray? strokes = a.Elements.GetArray("/InkList");
        if (strokes?.Elements.Count != item.Strokes.Length) return false;
        for (int i = 0; i < item.Strokes.Length; i++)
        {
            PdfArray? stroke = strokes.Elements.GetArray(i);
            if (stroke?.Elements.Count != item.Strokes[i].Length) return false;
            for (int k = 0; k < item.Strokes[i].Length; k++)
            {
                double value = stroke.Elements.GetReal(k);
                // Tolerance allows for rounding when the reals are written to the file and read
                // back.
                if (!double.IsFinite(value) || Math.Abs(value - item.Strokes[i][k]) > .00001) return false;
            }
        }
        return true;
    }
    /// <summary>
    /// Formats a double for a PDF content stream, which takes no exponent notation. G17 output with
    /// an exponent is expanded into plain digits.
    /// </summary>
    private static string N(double n)
    {
        // Returns zero early, which also turns -0 into "0".
        if (n == 0) return "0";
        string round = n.ToString("G17", CultureInfo.InvariantCulture);
        int e = round.IndexOf('E');
        if (e < 0) return round;
        string sign = round[0] == '-' ? "-" : "";
        // Example: "1.5E-05" has mantissa 1.5 and digits 15, and the exponent becomes 1 + (-5) =
        // -4, which gives "0.000015".
        string mantissa = round[sign.Length..e], digits = mantissa.Replace(".", "");
        int dot = mantissa.IndexOf('.'), exponent = (dot < 0 ? mantissa.Length : dot) +
            int.Parse(round[(e + 1)..], CultureInfo.InvariantCulture);
        // The three branches handle a value below 1 (leading zeros), a whole number that needs
        // trailing zeros ("1.2345E+20" becomes 12345 followed by 16 zeros), and a decimal point
        // that falls inside the digits.
        return sign + (exponent <= 0 ? "0." + new string('0', -exponent) + digits :
            exponent >= digits.Length ? digits + new string('0', exponent - digits.Length) :
            digits.Insert(exponent, "."));
    }
    private static PdfArray Array(PdfDocument doc, IEnumerable<double> numbers)
    {
        PdfArray a = new(doc);
        foreach (double n in numbers) a.Elements.Add(new PdfReal(n));
        return a;
    }
    /// <summary>
    /// Finds a page attribute that may be inherited from ancestors in the page tree, and resolves
    /// an indirect result. Returns null if no node on the /Parent chain has the key.
    /// </summary>
    private static PdfItem? Inherited(PdfDictionary page, string key)
    {
        HashSet<PdfDictionary> visited = new(ReferenceEqualityComparer.Instance);
        for (PdfDictionary? node = page; node != null; node = node.Elements.GetDictionary("/Parent"))
        {
            // Rejects a /Parent cycle or a chain longer than 64 nodes instead of looping forever.
            if (!visited.Add(node) || visited.Count > 64) throw new InvalidDataException("PDF頁面繼承無效。");
            if (node.Elements[key] is { } value) return value is PdfReference reference ? reference.Value : value;
        }
        return null;
    }
    /// <summary>
    /// Reads MediaBox or CropBox as [x1, y1, x2, y2] and requires finite values with x2 &gt; x1 and
    /// y2 &gt; y1.
    /// </summary>
    private static double[] Box(PdfDictionary page, string key)
    {
        // Non-numeric array entries become NaN, so the finiteness check below rejects them.
        double Number(PdfItem item) => (item is PdfReference reference ? reference.Value : item) switch
        {
            PdfInteger i => i.Value, PdfReal r => r.Value,
            PdfIntegerObject i => i.Value, PdfRealObject r => r.Value, _ => double.NaN
        };
        PdfItem? value = Inherited(page, key);
        double[] box = value switch
        {
            PdfRectangle rect => [rect.X1, rect.Y1, rect.X2, rect.Y2],
            PdfArray { Elements: { Count: 4 } a } => a.Select(Number).ToArray(),
            _ => throw new InvalidDataException("頁面範圍無效。")
        };
        if (box.Any(n => !double.IsFinite(n)) || box[2] <= box[0] || box[3] <= box[1])
            throw new InvalidDataException("頁面範圍無效。");
        return box;
    }
    /// <summary>
    /// Creates one indirect annotation dictionary with its normal-appearance form XObject, opacity
    /// graphics state and, for stamps, font resources.
    /// </summary>
    private static PdfDictionary Annotation(PdfDocument doc, PdfPage page, PdfMarkupItem item)
    {
        double wd = item.Rect[2] - item.Rect[0], ht = item.Rect[3] - item.Rect[1];
        string c = string.Join(" ", item.Color.Select(N));
        double[] p = item.Points;
        string P(int o) => N(p[o] - item.Rect[0]) + " " + N(p[o + 1] - item.Rect[1]);
        // Draws the coordinate pairs in the order first, second, fourth, third, so a quad stored
        // in QuadPoints row order is traced around its edge.
        string quad = P(0) + " m " + P(2) + " l " + P(6) + " l " + P(4) + " l h";
        double[] stroke = PdfMarkupGeometry.Stroke(item);
        // A highlight fills the quad. Any other kind clips to the quad and strokes one line
        // between the two points from PdfMarkupGeometry.Stroke, in form coordinates.
        string body = item.Kind == "highlight" ? c + " rg " + quad + " f" :
            $"{quad} W n {c} RG {N(item.Width)} w 0 J {N(stroke[0] - item.Rect[0])} {N(stroke[1] - item.Rect[1])} m {N(stroke[2] - item.Rect[0])} {N(stroke[3] - item.Rect[1])} l S";
        if (item.IsReviewShape) body = ReviewBody(item);
        // The /Mark state applies item.Opacity to both fill and stroke; the content is wrapped in
        // "q /Mark gs … Q" so it affects only this form.
        PdfDictionary gs = new(doc);
        gs.Elements.SetReal("/ca", item.Opacity);
        gs.Elements.SetReal("/CA", item.Opacity);
        // Multiply blending lets a highlight darken the page content beneath it without hiding it.
        gs.Elements.SetName("/BM", item.Kind == "highlight" ? "/Multiply" : "/Normal");
        PdfDictionary ext = new(doc) { Elements = { ["/Mark"] = gs } };
        PdfDictionary resources = new(doc) { Elements = { ["/ExtGState"] = ext } };
        if (item.StampText != null) body += CustomStampAppearance.Attach(doc, resources, item);
        if (item.Kind == "stamp" && item.StampText == null)
        {
            PdfDictionary font = new(doc);
            font.Elements.SetName("/Type", "/Font");
            font.Elements.SetName("/Subtype", "/Type1");
            font.Elements.SetName("/BaseFont", "/Courier-Bold");
            PdfDictionary fonts = new(doc) { Elements = { ["/FStamp"] = font } };
            resources.Elements["/Font"] = fonts;
        }
        PdfDictionary form = new(doc);
        // The form and the annotation are both added as indirect objects so they have References:
        // /AP /N and the page's /Annots point to them, and replies link to them through /IRT.
        doc.Internals.AddObject(form);
        form.Elements.SetName("/Type", "/XObject");
        form.Elements.SetName("/Subtype", "/Form");
        // The BBox is the rect size at origin 0,0, which matches the relative coordinates in the
        // body.
        form.Elements["/BBox"] = Array(doc, [0, 0, wd, ht]);
        form.Elements["/Resources"] = resources;
        // ASCII encoding is enough here, since N and the fixed operators produce only ASCII.
        form.CreateStream(Encoding.ASCII.GetBytes("q /Mark gs " + body + " Q\n"));
        PdfDictionary ap = new(doc) { Elements = { ["/N"] = form.Reference } };
        PdfDictionary a = new(doc);
        doc.Internals.AddObject(a);
        a.Elements.SetName("/Type", "/Annot");
        a.Elements.SetName("/Subtype", item.Subtype);
        // Flag value 4 is the PDF Print flag, so the markup also shows when the page is printed.
        a.Elements.SetInteger("/F", 4);
        a.Elements.SetString("/NM", item.Name);
        a.Elements.SetReal("/CA", item.Opacity);
        a.Elements["/C"] = Array(doc, item.Color);
        a.Elements["/Rect"] = Array(doc, item.Rect);
        a.Elements["/P"] = page.Reference;
        a.Elements["/AP"] = ap;
        // Review shapes have no QuadPoints; the readback check in Write requires that absence.
        if (!item.IsReviewShape) a.Elements["/QuadPoints"] = Array(doc, item.Points);
        ReviewMetadata(doc, a, item);
        PdfDictionary border = new(doc);
        border.Elements.SetReal("/W", item.Width);
        a.Elements["/BS"] = border;
        return a;
    }
    /// <summary>
    /// Saves next to the source under an automatically numbered name.
    /// </summary>
    public static Task<PdfMarkupResult> Save(string source, PdfMarkupRequest request, CancellationToken token)
        => Write(source, request, null, token);
    /// <summary>
    /// Writes to an exact path that must not exist yet; licensing is not checked for previews.
    /// </summary>
    public static Task<PdfMarkupResult> Preview(string source, PdfMarkupRequest request, string output, CancellationToken token)
        => Write(source, request, Path.GetFullPath(output), token);
    /// <summary>
    /// Source edits, new items and replies all go into one staged file. A finally block deletes
    /// that file if any step fails before the move.
    /// </summary>
    private static async Task<PdfMarkupResult> Write(string source, PdfMarkupRequest request, string? preview, CancellationToken token)
    {
        request = request.ForExport();
        source = Path.GetFullPath(source);
        if (!Path.GetExtension(source).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("請選擇PDF。");
        // The fingerprint must match the one the request was made from, so that rects and names
        // still apply to this file. It is checked again before the output is published.
        string fingerprint = await LocalStore.Fingerprint(source, token);
        if (fingerprint != request.Fingerprint.ToLowerInvariant()) throw new IOException("原件已變更，請重新選取批註範圍。");
        string directory = Path.GetDirectoryName(preview ?? source)!;
        if (preview != null && (File.Exists(preview) || Directory.Exists(preview)))
            throw new IOException("預覽路徑已存在，未覆寫。");
        // The staged file goes in JALRIZA_JOB_TEMP if that is set, or else in the output
        // directory, and its GUID name avoids clashes.
        string staged = Path.Combine(Environment.GetEnvironmentVariable("JALRIZA_JOB_TEMP") ?? directory,
            ".markup-" + Guid.NewGuid() + ".pdf");
        int replies = request.Items.Count(i => i.ReplyTo != null);
        bool created = false;
        // retained counts existing annotations minus removed ones; readback expects retained +
        // Items.Length annotations in total.
        int retained = 0; int? changed = null, removed = null; string? proof = null;
        try
        {
            int pages;
            HashSet<string> names;
            using (PdfDocument document = PdfReader.Open(source, PdfDocumentOpenMode.Modify))
            {
                PdfVisualSignature.RequireUnsignedDocument(document, token);
                if (document.SecuritySettings.IsEncrypted || document.PageCount == 0) throw new InvalidDataException("請先解除PDF保護。");
                pages = document.PageCount;
                // Licensing is checked by page count and only for real saves.
                if (preview == null) new Licensing(new LocalStore()).Require(new DocumentInfo(pages, 0, 0, "pdf"));
                names = new(StringComparer.OrdinalIgnoreCase);
                foreach (PdfPage candidate in document.Pages)
                {
                    PdfDictionary page = (PdfDictionary)candidate;
                    token.ThrowIfCancellationRequested();
                    PdfArray? existing = page.Elements.GetArray("/Annots");
                    // A /Annots key whose value is not an array is rejected rather than replaced.
                    if (page.Elements.ContainsKey("/Annots") && existing == null) throw new InvalidDataException("PDF批註清單無效。");
                    if (existing != null)
                    {
                        if (existing.Elements.Count > 100000) throw new InvalidDataException("批註數量超過上限。");
                        retained += existing.Elements.Count;
                        foreach (PdfItem item in existing.Elements)
                        {
                            PdfReference? reference = item as PdfReference;
                            var annotation = (reference != null ? reference.Value : item) as PdfDictionary ?? throw new InvalidDataException("PDF批註無效。");
                            // Names are compared without regard to case, so a new item whose /NM
                            // matches an existing one in any casing is refused below.
                            names.Add(annotation.Elements.GetString("/NM"));
                        }
                    }
                }
                // Keys are "source:" + id for existing annotations and "new:" + lowercased id for
                // items added here; ReplyTo values must use these forms.
                Dictionary<string, PdfDictionary> replyTargets = new(StringComparer.Ordinal);
                if (replies > 0)
                {
                    var ordered = PdfSourceAnnotationWriter.Inventory(document, token);
                    foreach (string id in request.Items.Select(i => i.ReplyTo).OfType<string>()
                        .Select(JalriZa.Core.PdfMarkupReplies.SourceID).OfType<string>().Distinct())
                    {
                        PdfDictionary? target = ordered.SingleOrDefault(e => e.Id == id)?.Item;
                        // A source target must be an indirect object that appears exactly once in
                        // the inventory and is not a widget, link or popup.
                        if (target is not { Reference: not null } || target.Elements.GetName("/Subtype") is "/Widget"
                            or "/Link" or "/Popup" || ordered.Count(e => ReferenceEquals(e.Item, target)) != 1)
                            throw new InvalidDataException("回覆對象不是唯一且可用的原有批註。");
                        replyTargets.Add("source:" + id, target);
                    }
                }
                // Removed annotations are subtracted from retained so the readback count check
                // stays exact.
                if (request.SourceEdits is { Length: > 0 } edits)
                {
                    (int c, int d) = PdfSourceAnnotationWriter.Apply(document, request.SourceEdits, token);
                    changed = c; removed = d; retained -= d;
                }
                foreach (PdfMarkupItem item in request.Items)
                {
                    token.ThrowIfCancellationRequested();
                    // The page and name are checked again at write time, in case the file changed
                    // since selection.
                    if (item.Page >= pages || names.Contains(item.Name)) throw new InvalidDataException("批註頁碼或識別碼已不適用，請重新選取。");
                    PdfPage page = document.Pages[item.Page];
                    // Without its own or an inherited CropBox, the visible area is the MediaBox.
                    double[] media = Box(page, "/MediaBox"), crop = Inherited(page, "/CropBox") == null ? media : Box(page, "/CropBox");
                    double[] rect = item.Rect;
                    // The rect must lie within the intersection of MediaBox and CropBox.
                    if (rect[0] < Math.Max(media[0], crop[0]) || rect[1] < Math.Max(media[1], crop[1]) ||
                        rect[2] > Math.Min(media[2], crop[2]) || rect[3] > Math.Min(media[3], crop[3]))
                        throw new InvalidDataException("批註範圍超出可見頁面。");
                    PdfArray annotations = new(document);
                    // /Annots is rebuilt as a new array of the old entries plus the new reference,
                    // so new items always sit at the end in request order; readback relies on
                    // this.
                    if (page.Elements.GetArray("/Annots") is { } oldAnnotations) foreach (PdfItem oldAnnotation in oldAnnotations.Elements) annotations.Elements.Add(oldAnnotation);
                    PdfDictionary added = Annotation(document, page, item);
                    replyTargets.Add("new:" + item.Id.ToLowerInvariant(), added);
                    annotations.Elements.Add(added.Reference);
                    page.Elements["/Annots"] = annotations;
                }
                // Replies are linked only after every item exists, so a reply may point to an item
                // later in the list.
                foreach (PdfMarkupItem item in request.Items.Where(i => i.ReplyTo != null))
                {
                    if (!replyTargets.TryGetValue(item.ReplyTo!, out PdfDictionary? parent)) throw new InvalidDataException("回覆對象不存在。");
                    PdfDictionary replyItem = replyTargets["new:" + item.Id.ToLowerInvariant()];
                    replyItem.Elements["/IRT"] = parent.Reference;
                    replyItem.Elements.SetName("/RT", "/R");
                }
                // When there are replies, the proof is computed even without source edits.
                if (replies > 0) { changed ??= 0; removed ??= 0; }
                if (changed != null) proof = PdfSourceAnnotationWriter.Proof(document, token);
                token.ThrowIfCancellationRequested();
                using FileStream output = new(staged, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                // FileMode.CreateNew never overwrites an existing file, and created marks that the
                // finally block now owns the file.
                created = true;
                // On Unix, only the owner may read or write the staged copy.
                if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(staged, UnixFileMode.UserRead | UnixFileMode.UserWrite);
                document.Save(output, closeStream: false);
                // Flush(true) pushes the data to disk before the file is reopened for checking.
                output.Flush(true);
            }
            // Reopens the saved bytes, not the in-memory document, so the checks cover what was
            // actually written.
            using (PdfDocument copy = PdfReader.Open(staged, PdfDocumentOpenMode.Import))
            {
                if (copy.PageCount != pages || copy.Pages.Cast<PdfPage>().Sum(p => p.Elements.GetArray("/Annots")?.Elements.Count ?? 0) != retained + request.Items.Length)
                    throw new IOException("批註副本數量核對失敗。");
                if (proof != null && PdfSourceAnnotationWriter.Proof(copy, token) != proof)
                    throw new IOException("原有批註修改與外觀讀回核對失敗。");
                foreach (IGrouping<int, PdfMarkupItem> group in request.Items.GroupBy(i => i.Page))
                {
                    PdfArray annotations = ((PdfDictionary)copy.Pages[group.Key]).Elements.GetArray("/Annots")!;
                    // Takes the last group.Count() entries of each page as that page's new items,
                    // in request order.
                    PdfDictionary?[] added = annotations.Elements.Skip(annotations.Elements.Count - group.Count())
                        .Select(i => (i is PdfReference reference ? reference.Value : i) as PdfDictionary).ToArray();
                    int x = 0;
                    foreach (PdfMarkupItem item in group)
                    {
                        PdfDictionary? a = added[x++];
                        if (a == null || a.Elements.GetString("/NM") != item.Name || a.Elements.GetName("/Subtype") != item.Subtype ||
                            a.Elements.GetDictionary("/AP")?.Elements.GetDictionary("/N")?.Stream == null)
                            throw new IOException("批註副本外觀核對失敗。");
                        var quad = a.Elements.GetArray("/QuadPoints");
                        // A review shape must have no QuadPoints; other kinds must have eight
                        // values that match the request.
                        if (item.IsReviewShape ? quad != null :
                            quad?.Elements.Count != 8 || Enumerable.Range(0, 8).Any(k => Math.Abs(quad.Elements.GetReal(k) - item.Points[k]) > .00001))
                            throw new IOException("批註副本四邊形核對失敗。");
                        var r = a.Elements.GetRectangle("/Rect");
                        if (!new[] { r.X1, r.Y1, r.X2, r.Y2 }.Zip(item.Rect).All(p => double.IsFinite(p.First) && Math.Abs(p.First - p.Second) <= .00001) ||
                            !VerifyReviewMetadata(a, item))
                            throw new IOException("批註副本內容或筆畫核對失敗。");
                    }
                }
            }
            // If the source changed during the job, nothing is published.
            string before = fingerprint; if (before != await LocalStore.Fingerprint(source, token)) throw new IOException("原件已變更，未輸出批註副本。");
            if (preview != null)
            {
                token.ThrowIfCancellationRequested();
                // File.Move fails if the preview path appeared in the meantime, and the staged
                // file is then deleted.
                File.Move(staged, preview);
                return new(preview, new(pages, request.Items.Length, retained, changed, removed, proof, replies <= 0 ? null : replies));
            }
            // Tries the source name with a fixed suffix, then adds _2, _3 and so on, until a move
            // succeeds.
            for (int n = 1; ; n++)
            {
                token.ThrowIfCancellationRequested();
                string destination = Path.Combine(directory, Path.GetFileNameWithoutExtension(source) + "_批註" + (n == 1 ? "" : "_" + n) + ".pdf");
                // Only an IOException caused by an existing destination leads to the next number;
                // other failures propagate.
                try { File.Move(staged, destination); return new(destination, new(pages, request.Items.Length, retained, changed, removed, proof, replies <= 0 ? null : replies)); }
                catch (IOException) when (File.Exists(destination)) { }
            }
        }
        finally { if (created && File.Exists(staged)) File.Delete(staged); }
    }
}
