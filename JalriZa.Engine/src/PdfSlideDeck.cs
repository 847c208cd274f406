/*
 * Builds a PresentationML package inside the given zip, with one slide per page fetched through
 * readPage. The loop writes each slide's optional JPEG, its XML and its relationships at once,
 * while types, links and slides gather one entry per slide. The slide size is fixed from page 0
 * and reused to fit every later page. After the loop come presentation.xml, a single blank master
 * and layout, the theme and the root relationships. [Content_Types].xml goes last because it gains
 * an override per slide. Slides point to the layout, the layout to the master, and the master to
 * the layout and the theme.
 */
using System.IO.Compression;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using JalriZa.Core;

namespace JalriZa.Engine;

/// <summary>
/// Writes a PowerPoint deck with one slide per page. A page that brings its painted image becomes a
/// full-page picture; recognized lines become text boxes at their page positions.
/// </summary>
internal static class PdfSlideDeck
{
    /// <summary>
    /// A, R and P become the a:, r: and p: prefixes through Namespaces(); Rel and T are the
    /// package-level relationship and content-type namespaces.
    /// </summary>
    static readonly XNamespace A = "http://schemas.openxmlformats.org/drawingml/2006/main",
        R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships",
        P = "http://schemas.openxmlformats.org/presentationml/2006/main",
        Rel = "http://schemas.openxmlformats.org/package/2006/relationships",
        T = "http://schemas.openxmlformats.org/package/2006/content-types";
    /// <summary>
    /// Link puts Office in front of each short relationship type, and Override puts Type in front
    /// of each PresentationML content type.
    /// </summary>
    const string Office = "http://schemas.openxmlformats.org/officeDocument/2006/relationships/",
        Type = "application/vnd.openxmlformats-officedocument.presentationml.";

    public static async Task Write(ZipArchive zip, int count, Func<int, Task<PdfOfficeTranscript.TranscriptPage>> readPage,
        CancellationToken token)
    {
        // The jpg default covers every media image, so only XML parts need Override entries, and
        // each slide adds its own in the loop.
        var types = new XElement(T + "Types",
            new XElement(T + "Default", new XAttribute("Extension", "rels"), new XAttribute("ContentType", "application/vnd.openxmlformats-package.relationships+xml")),
            new XElement(T + "Default", new XAttribute("Extension", "xml"), new XAttribute("ContentType", "application/xml")),
            new XElement(T + "Default", new XAttribute("Extension", "jpg"), new XAttribute("ContentType", "image/jpeg")),
            Override("/ppt/presentation.xml", Type + "presentation.main+xml"),
            Override("/ppt/slideMasters/slideMaster1.xml", Type + "slideMaster+xml"),
            Override("/ppt/slideLayouts/slideLayout1.xml", Type + "slideLayout+xml"),
            Override("/ppt/theme/theme1.xml", "application/vnd.openxmlformats-officedocument.theme+xml"));
        // Master and theme take rId1 and rId2, which is why slide relationships start at rId3 as
        // rId{number + 2}.
        var links = new XElement(Rel + "Relationships",
            Link("rId1", "slideMaster", "slideMasters/slideMaster1.xml"), Link("rId2", "theme", "theme/theme1.xml"));
        var slides = new XElement(P + "sldIdLst");
        // The deck takes the first page's size in EMU (12700 per point) within PowerPoint's 1 to
        // 56 inch limits; later pages are fitted into it and centred.
        long width = 0, height = 0;
        for (int index = 0; index < count; index++)
        {
            token.ThrowIfCancellationRequested();
            var page = await readPage(index);
            if (index == 0)
            {
                // For an A4 page of 595.28 × 841.89 points this gives 7560056 × 10692003 EMU;
                // 914400 is one inch and 51206400 is 56 inches.
                width = Math.Clamp((long)(page.Width * 12700), 914400, 51206400);
                height = Math.Clamp((long)(page.Height * 12700), 914400, 51206400);
            }
            // scale is EMU per point for this page, about 12700 on page 0 unless clamping applied.
            // A later 841.89 × 595.28 landscape page in that A4 deck gets min(7560056 / 841.89,
            // 10692003 / 595.28) ≈ 8980, so it fills the width with top ≈ (10692003 − 5345530) / 2
            // ≈ 2673236 EMU.
            double scale = Math.Min(width / page.Width, height / page.Height);
            double left = (width - page.Width * scale) / 2, top = (height - page.Height * scale) / 2;
            // Group() gives the shape tree id 1, so ++shape numbers the picture and text boxes
            // from 2 upwards, unique within the slide; text box names count the picture too.
            int number = index + 1, shape = 1;
            var tree = new XElement(P + "spTree", Group(), new XElement(P + "grpSpPr"));
            // The layout link takes rId1, so the picture's link below takes rId2.
            var slideLinks = new XElement(Rel + "Relationships", Link("rId1", "slideLayout", "../slideLayouts/slideLayout1.xml"));
            if (page.Image != null)
            {
                using (var stream = zip.CreateEntry($"ppt/media/image{number}.jpg").Open()) stream.Write(Imaging.Encode(page.Image, ".jpg"));
                slideLinks.Add(Link("rId2", "image", $"../media/image{number}.jpg"));
                // picLocks keeps the aspect ratio on resize, and stretch/fillRect fills the frame,
                // which already has the page's proportions because both sides use the same scale.
                tree.Add(new XElement(P + "pic",
                    new XElement(P + "nvPicPr", new XElement(P + "cNvPr", new XAttribute("id", ++shape), new XAttribute("name", $"第 {number} 頁")),
                        new XElement(P + "cNvPicPr", new XElement(A + "picLocks", new XAttribute("noChangeAspect", 1))), new XElement(P + "nvPr")),
                    new XElement(P + "blipFill", new XElement(A + "blip", new XAttribute(R + "embed", "rId2")),
                        new XElement(A + "stretch", new XElement(A + "fillRect"))),
                    Frame(left, top, page.Width * scale, page.Height * scale)));
            }
            // Blank and whitespace-only lines are skipped so they leave no empty text boxes.
            foreach (var line in page.Lines.Where(l => !string.IsNullOrWhiteSpace(l.Text)))
            {
                // Bounds are treated as fractions of the page: they are multiplied by the page
                // size in points and then by scale, and offset from the centred page's corner.
                var b = line.Bounds;
                // Font size is 80% of the line height in points, in hundredths, kept to 1–4000 pt.
                int size = (int)Math.Clamp(Math.Round(b.Height * page.Height * 80), 100, 400000);
                // Text boxes follow the picture in the tree, so they sit above it, and Frame with
                // text set gives them no fill.
                tree.Add(new XElement(P + "sp",
                    new XElement(P + "nvSpPr", new XElement(P + "cNvPr", new XAttribute("id", ++shape), new XAttribute("name", $"文字 {shape - 1}")),
                        new XElement(P + "cNvSpPr", new XAttribute("txBox", 1)), new XElement(P + "nvPr")),
                    Frame(left + b.X * page.Width * scale, top + b.Y * page.Height * scale, b.Width * page.Width * scale, b.Height * page.Height * scale, true),
                    new XElement(P + "txBody",
                        new XElement(A + "bodyPr", new XAttribute("wrap", "none"), new XAttribute("lIns", 0), new XAttribute("tIns", 0),
                            new XAttribute("rIns", 0), new XAttribute("bIns", 0), new XElement(A + "normAutofit")),
                        new XElement(A + "lstStyle"),
                        new XElement(A + "p", new XElement(A + "r", new XElement(A + "rPr", new XAttribute("lang", "zh-TW"), new XAttribute("sz", size)),
                            new XElement(A + "t", PdfReadingCopy.Clean(line.Text)))))));
            }
            // clrMapOvr with masterClrMapping makes the slide take the master's colour map.
            Add($"ppt/slides/slide{number}.xml", new XElement(P + "sld", Namespaces(), new XElement(P + "cSld", tree), MasterColors()));
            Add($"ppt/slides/_rels/slide{number}.xml.rels", slideLinks);
            types.Add(Override($"/ppt/slides/slide{number}.xml", Type + "slide+xml"));
            // This relationship id must equal the r:id on the sldId added next.
            links.Add(Link($"rId{number + 2}", "slide", $"slides/slide{number}.xml"));
            // Slide ids start at 256 (255 + 1), the lowest value the format allows.
            slides.Add(new XElement(P + "sldId", new XAttribute("id", 255 + number), new XAttribute(R + "id", $"rId{number + 2}")));
        }
        // Children follow the schema order: master list, slide list, slide size, then notes size,
        // which here is 7.5 × 10 inches in EMU.
        Add("ppt/presentation.xml", new XElement(P + "presentation", Namespaces(),
            new XElement(P + "sldMasterIdLst", new XElement(P + "sldMasterId", new XAttribute("id", 2147483648), new XAttribute(R + "id", "rId1"))),
            slides,
            new XElement(P + "sldSz", new XAttribute("cx", width), new XAttribute("cy", height)),
            new XElement(P + "notesSz", new XAttribute("cx", 6858000), new XAttribute("cy", 9144000))));
        Add("ppt/_rels/presentation.xml.rels", links);
        // The clrMap maps background and text slots onto the theme's light and dark colours and
        // passes accents and hyperlinks through unchanged.
        Add("ppt/slideMasters/slideMaster1.xml", new XElement(P + "sldMaster", Namespaces(),
            new XElement(P + "cSld", new XElement(P + "spTree", Group(), new XElement(P + "grpSpPr"))),
            new XElement(P + "clrMap", new[] { ("bg1", "lt1"), ("tx1", "dk1"), ("bg2", "lt2"), ("tx2", "dk2"), ("accent1", "accent1"),
                ("accent2", "accent2"), ("accent3", "accent3"), ("accent4", "accent4"), ("accent5", "accent5"), ("accent6", "accent6"),
                ("hlink", "hlink"), ("folHlink", "folHlink") }.Select(c => new XAttribute(c.Item1, c.Item2))),
            new XElement(P + "sldLayoutIdLst", new XElement(P + "sldLayoutId", new XAttribute("id", 2147483649), new XAttribute(R + "id", "rId1")))));
        Add("ppt/slideMasters/_rels/slideMaster1.xml.rels", new XElement(Rel + "Relationships",
            Link("rId1", "slideLayout", "../slideLayouts/slideLayout1.xml"), Link("rId2", "theme", "../theme/theme1.xml")));
        // Every slide shares this one blank layout with its empty shape tree.
        Add("ppt/slideLayouts/slideLayout1.xml", new XElement(P + "sldLayout", Namespaces(), new XAttribute("type", "blank"),
            new XElement(P + "cSld", new XAttribute("name", "Blank"), new XElement(P + "spTree", Group(), new XElement(P + "grpSpPr"))),
            MasterColors()));
        Add("ppt/slideLayouts/_rels/slideLayout1.xml.rels", new XElement(Rel + "Relationships",
            Link("rId1", "slideMaster", "../slideMasters/slideMaster1.xml")));
        Add("ppt/theme/theme1.xml", Theme());
        Add("_rels/.rels", new XElement(Rel + "Relationships", Link("rId1", "officeDocument", "ppt/presentation.xml")));
        Add("[Content_Types].xml", types);

        void Add(string name, XElement content)
        {
            // CloseOutput finishes each entry before the next is created.
            using var writer = XmlWriter.Create(zip.CreateEntry(name).Open(), new XmlWriterSettings { Encoding = new UTF8Encoding(false), CloseOutput = true });
            content.WriteTo(writer);
        }
    }

    /// <summary>
    /// These go on each part's root so its elements and r:id attributes serialize with the a:, r:
    /// and p: prefixes.
    /// </summary>
    static XAttribute[] Namespaces() => [new(XNamespace.Xmlns + "a", A), new(XNamespace.Xmlns + "r", R), new(XNamespace.Xmlns + "p", P)];
    static XElement MasterColors() => new(P + "clrMapOvr", new XElement(A + "masterClrMapping"));
    /// <summary>
    /// Every shape tree, on slides, the master and the layout, starts with this non-visual group
    /// entry; the shape counter starts after its id 1.
    /// </summary>
    static XElement Group() => new(P + "nvGrpSpPr", new XElement(P + "cNvPr", new XAttribute("id", 1), new XAttribute("name", "")),
        new XElement(P + "cNvGrpSpPr"), new XElement(P + "nvPr"));
    static XElement Override(string part, string type) => new(T + "Override", new XAttribute("PartName", part), new XAttribute("ContentType", type));
    static XElement Link(string id, string type, string target) => new(Rel + "Relationship",
        new XAttribute("Id", id), new XAttribute("Type", Office + type), new XAttribute("Target", target));

    /// <summary>
    /// Coordinates are truncated to whole EMU and each extent is at least 1, so a zero-width or
    /// zero-height line box still gets a positive size.
    /// </summary>
    static XElement Frame(double x, double y, double w, double h, bool text = false) => new(P + "spPr",
        new XElement(A + "xfrm", new XElement(A + "off", new XAttribute("x", (long)x), new XAttribute("y", (long)y)),
            new XElement(A + "ext", new XAttribute("cx", Math.Max(1, (long)w)), new XAttribute("cy", Math.Max(1, (long)h)))),
        new XElement(A + "prstGeom", new XAttribute("prst", "rect"), new XElement(A + "avLst")),
        text ? new XElement(A + "noFill") : null);

    /// <summary>The smallest complete Office theme: colours, fonts and three entries per style list.</summary>
    static XElement Theme()
    {
        // Color makes an explicit RGB scheme entry; dk1 and lt1 use system colours instead.
        XElement Color(string name, string rgb) => new(A + name, new XElement(A + "srgbClr", new XAttribute("val", rgb)));
        // Calibri is set as the Latin typeface, and the East Asian and complex-script typefaces
        // are left empty.
        XElement Font(string name) => new(A + name, new XElement(A + "latin", new XAttribute("typeface", "Calibri")),
            new XElement(A + "ea", new XAttribute("typeface", "")), new XElement(A + "cs", new XAttribute("typeface", "")));
        // phClr is the placeholder colour that the style's user supplies when the fill or line is
        // applied.
        XElement Solid() => new(A + "solidFill", new XElement(A + "schemeClr", new XAttribute("val", "phClr")));
        // Widths are in EMU: 9525, 25400 and 38100 are 0.75, 2 and 3 points.
        XElement Line(int w) => new(A + "ln", new XAttribute("w", w), Solid());
        XElement Effect() => new(A + "effectStyle", new XElement(A + "effectLst"));
        return new XElement(A + "theme", new XAttribute(XNamespace.Xmlns + "a", A), new XAttribute("name", "JalriZa"),
            new XElement(A + "themeElements",
                new XElement(A + "clrScheme", new XAttribute("name", "JalriZa"),
                    new XElement(A + "dk1", new XElement(A + "sysClr", new XAttribute("val", "windowText"), new XAttribute("lastClr", "000000"))),
                    new XElement(A + "lt1", new XElement(A + "sysClr", new XAttribute("val", "window"), new XAttribute("lastClr", "FFFFFF"))),
                    Color("dk2", "1F497D"), Color("lt2", "EEECE1"), Color("accent1", "4F81BD"), Color("accent2", "C0504D"),
                    Color("accent3", "9BBB59"), Color("accent4", "8064A2"), Color("accent5", "4BACC6"), Color("accent6", "F79646"),
                    Color("hlink", "0000FF"), Color("folHlink", "800080")),
                new XElement(A + "fontScheme", new XAttribute("name", "JalriZa"), Font("majorFont"), Font("minorFont")),
                new XElement(A + "fmtScheme", new XAttribute("name", "JalriZa"),
                    new XElement(A + "fillStyleLst", Solid(), Solid(), Solid()),
                    new XElement(A + "lnStyleLst", Line(9525), Line(25400), Line(38100)),
                    new XElement(A + "effectStyleLst", Effect(), Effect(), Effect()),
                    new XElement(A + "bgFillStyleLst", Solid(), Solid(), Solid()))));
    }
}
