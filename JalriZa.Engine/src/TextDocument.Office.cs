/*
 * Builds the text-unit model for Word, spreadsheet, slide and ODT packages. Each builder walks the
 * parsed XML parts and registers paragraphs, cells, names, descriptions, notes and comments
 * through Model.Add as pieces whose setters write straight into those parsed trees, so Write's
 * span edits land in the same XDocuments that Package.Save serializes. Per-unit before and after
 * hooks restructure a cell or record an edited text body only when that unit is edited. Each
 * builder ends by setting Model.Save; outside recovery, the Word, spreadsheet and slide savers
 * also strip field codes, formulas, authors or package metadata before writing.
 */
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using JalriZa.Core;

namespace JalriZa.Engine;

public sealed partial class TextDocument
{
    /// <summary>
    /// Anchored with \A and \z, so only whole part names match: "word/header12.xml" and
    /// "word/comments.xml" qualify, while "word/header.xml" (no digits) and "word/sub/document.xml"
    /// do not.
    /// </summary>
    static readonly Regex WordPart = new(@"\Aword/(document|header[0-9]+|footer[0-9]+|footnotes|endnotes|comments)\.xml\z", RegexOptions.CultureInvariant);

    /// <summary>
    /// Paragraphs of the body, then of headers, footers, notes and comments, and image
    /// descriptions. Deleted revision text is part of its paragraph; tabs and breaks are text only
    /// from WordControlsV1 on.
    /// </summary>
    Model Word()
    {
        var model = new Model();
        var package = new Package(source, "word/document.xml");
        // package.Doc caches each parsed part in package.Xml, so this dictionary holds the same
        // XDocument instances that Save writes back; the relationships part is included for
        // WordPageMargins.
        var documents = package.Parts.Keys.Where(n => WordPart.IsMatch(n) || n == "word/_rels/document.xml.rels")
            .ToDictionary(n => n, package.Doc, StringComparer.Ordinal);
        model.Margins = new WordPageMargins(documents);
        var headers = new WordTableHeaders(documents["word/document.xml"]);
        bool controls = ExtractionVersion == TextExtractionVersion.WordControlsV1;
        // Body first, then the other parts in ordinal name order, so unit ids come out the same
        // for the same bytes, e.g. word/comments.xml, word/endnotes.xml, word/footer1.xml.
        var parts = documents.Keys.Where(n => WordPart.IsMatch(n)).OrderBy(n => n == "word/document.xml" ? 0 : 1).ThenBy(n => n, StringComparer.Ordinal).ToArray();
        foreach (var part in parts)
        {
            var document = documents[part];
            XNamespace w = document.Root!.Name.Namespace;
            if (controls) WordTextControls.Validate(document.DescendantNodes());
            string title = part == "word/document.xml" ? "文件正文" : part;
            // Tables are numbered from 1 in document order within this part, nested tables
            // included; Cell uses the numbers in location labels.
            var tables = document.Descendants(w + "tbl").Select((t, i) => (t, i)).ToDictionary(x => x.t, x => x.i + 1);
            // Text belongs to its nearest paragraph, so text-box paragraphs are units of their own.
            var texts = document.Descendants().Where(e => e.Name == w + "t" || e.Name == w + "delText" || controls && WordTextControls.IsRunControl(e))
                .ToLookup(e => e.Ancestors(w + "p").FirstOrDefault());
            // Counts every w:p, including paragraphs without text that Add skips, so the number in
            // a label keeps the paragraph's position in the part.
            int number = 0;
            foreach (var paragraph in document.Descendants(w + "p"))
            {
                // Each text element is one piece: a run control reported by WordTextControls.Value
                // is written back through its Replace, plain w:t and w:delText through SetText so
                // edge spaces survive.
                int id = model.Add($"{title} · {Cell(paragraph, w + "tc", w + "tr", tables)}段落 {++number}",
                    texts[paragraph].Select(e => WordTextControls.Value(e) is { } control
                        ? new Piece(control, v => WordTextControls.Replace(e, v))
                        : new Piece(e.Value, v => SetText(e, v))),
                    part, OfficeVisibility.Paragraph(paragraph));
                // Add returns -1 for a paragraph without text, so only body paragraphs that became
                // units get their repeated table header values.
                if (id >= 0 && part == "word/document.xml" && headers.Values(paragraph) is { Length: > 0 } values) model.Headers[id] = values;
            }
            int described = 0;
            // Matches docPr by local name, so descriptions in any drawing namespace are read;
            // ToArray fixes the list before any setter runs.
            foreach (var description in document.Descendants().Where(e => e.Name.LocalName == "docPr").Attributes("descr").ToArray())
                model.Add($"{title} · 圖片描述 {++described}", [new Piece(description.Value, v => description.Value = v)], part);
        }
        model.Save = _ =>
        {
            // A recovery copy skips flattening, author removal and Clean, so only the edited text
            // differs from the source.
            if (!recovery)
            {
                // Fields keep their shown results as plain text, except page numbers in headers and
                // footers, which still have to count pages.
                var preserved = model.Margins.PreservedNodes(documents);
                foreach (var document in parts.Select(p => documents[p]))
                {
                    // A paragraph with a complex or simple field is flattened unless one of its
                    // nodes, or an attribute of one, is in the preserved set; ToArray is needed
                    // because Flatten changes the tree being walked.
                    foreach (var paragraph in document.Descendants().Where(e => e.Name.LocalName == "p").ToArray())
                        if (paragraph.Descendants().Any(e => e.Name.LocalName is "fldChar" or "instrText" or "fldSimple")
                            && !paragraph.Descendants().Any(e => preserved.Contains(e) || e.Attributes().Any(preserved.Contains)))
                            WordPageMargins.Flatten(paragraph);
                    // Revision and comment authors name people.
                    foreach (var attribute in document.Descendants().Attributes().Where(a => a.Name.LocalName is "author" or "initials")) attribute.Value = "";
                }
                package.Clean();
            }
            return package.Save();
        };
        return model;
    }

    /// <summary>
    /// Sheet names, then the cells of each worksheet with the text they show, then cell comments.
    /// An edited cell becomes an inline string, so a shared string used elsewhere is not changed.
    /// </summary>
    Model Sheet()
    {
        var model = new Model();
        var package = new Package(source, "xl/workbook.xml");
        var workbook = package.Doc("xl/workbook.xml").Root!;
        XNamespace s = workbook.Name.Namespace;
        var styles = package.Find("xl/styles.xml");
        // Shared strings by position; a type "s" cell stores an index into this array, which is
        // empty when the part is missing.
        var strings = package.Find("xl/sharedStrings.xml")?.Root?.Elements(s + "si").ToArray() ?? [];
        // Read as an xsd:boolean and passed to ExcelDate.Display, so date serial numbers are shown
        // against the workbook's own epoch.
        bool date1904 = (string?)workbook.Element(s + "workbookPr")?.Attribute("date1904") is "1" or "true";
        var relations = package.Find("xl/_rels/workbook.xml.rels")?.Root;
        var sheets = workbook.Element(s + "sheets")?.Elements(s + "sheet").ToArray() ?? [];
        // Chart sheets have a name but no cells.
        var worksheets = sheets.Where(sheet => (string?)relations?.Elements().FirstOrDefault(r => (string?)r.Attribute("Id") ==
            sheet.Attributes().FirstOrDefault(a => a.Name.LocalName == "id" && OfficeTablePackage.ReferenceNS.Contains(a.Name.NamespaceName))?.Value)
            ?.Attribute("Type") is { } type && type.EndsWith("/worksheet", StringComparison.Ordinal)).ToArray();
        // The cell loop below reads worksheets[i] together with paths[i], so the two arrays are
        // used in the same order.
        var paths = OfficeTablePackage.OrderedParts(package.Parts, worksheets, "xl/workbook.xml", "xl/_rels/workbook.xml.rels", "worksheet");
        // Names come from every sheet, chart sheets included, so the label number is the sheet's
        // position in the workbook.
        for (int i = 0; i < sheets.Length; i++)
        {
            if (sheets[i].Attribute("name") is not { } name) continue;
            // The name as read is captured, so the reference pattern in the setter matches the
            // text the defined names still hold.
            string old = name.Value;
            model.Add($"工作簿 · 工作表名稱 {i + 1}", [new Piece(old, v =>
            {
                name.Value = v;
                // Defined names refer to the sheet by its name, quoted or bare.
                var reference = new Regex("(?:'" + Regex.Escape(old.Replace("'", "''")) + "'|(?<![\\w.'])" + Regex.Escape(old) + ")!", RegexOptions.CultureInvariant);
                // A quoted reference 'Q1 Data'! or a bare Sales! is rewritten; the lookbehind
                // keeps "MySales!" and "x.Sales!" unchanged, and the new name is always quoted
                // with apostrophes doubled, so Bob's becomes 'Bob''s'!.
                foreach (var defined in workbook.Descendants(s + "definedName")) defined.Value = reference.Replace(defined.Value, "'" + v.Replace("'", "''") + "'!");
            })], "xl/workbook.xml", sheet: true);
        }
        for (int i = 0; i < paths.Length; i++)
        {
            string name = (string?)worksheets[i].Attribute("name") ?? "";
            // A missing state counts as visible; "hidden" and "veryHidden" both mark the sheet
            // hidden.
            bool hidden = ((string?)worksheets[i].Attribute("state") ?? "visible") != "visible";
            var worksheet = package.Doc(paths[i]);
            var columns = OfficeVisibility.HiddenColumns(worksheet);
            string title = $"工作表「{name}」{(hidden ? "（隱藏）" : "")}";
            int rowNumber = 0;
            foreach (var row in worksheet.Root!.Element(s + "sheetData")?.Elements(s + "row") ?? [])
            {
                // Rows may omit r; such a row is taken as the one after the previous row.
                rowNumber = int.TryParse((string?)row.Attribute("r"), out var r) ? r : rowNumber + 1;
                int column = 0;
                foreach (var cell in row.Elements(s + "c"))
                {
                    string reference = (string?)cell.Attribute("r") ?? SpreadsheetCell.ColumnName(column + 1) + rowNumber;
                    // Column letters are read in base 26: "AB" gives 1 × 26 + 2 = 28, and a
                    // reference without letters falls back to the column after the previous cell.
                    int letters = Regex.Match(reference, "^[A-Z]+").Value.Aggregate(0, (n, c) => n * 26 + c - 'A' + 1);
                    column = letters > 0 ? letters : column + 1;
                    var type = (string?)cell.Attribute("t") ?? "n";
                    var value = cell.Element(s + "v");
                    // A formula without a cached value has no shown text, so the whole workbook is
                    // refused rather than read without it.
                    if (cell.Element(s + "f") is not null && value is null) throw new InvalidDataException("試算表公式尚無快取值，請先重新計算並儲存。");
                    Piece[] pieces;
                    Action? before;
                    if (type is "s" or "inlineStr")
                    {
                        var holder = type == "inlineStr" ? cell.Element(s + "is")
                            : int.TryParse(value?.Value, out var index) && index >= 0 && index < strings.Length ? new XElement(strings[index]) { Name = s + "is" } : null;
                        if (holder is null) continue;
                        pieces = [.. Runs(holder, s)];
                        // Phonetic guides repeat the reading of the text being replaced.
                        before = () => holder.Elements(s + "rPh").Remove();
                        // Only when this cell is edited does it drop its v, switch to inlineStr
                        // and take the copied holder, leaving other cells on the shared entry.
                        if (type == "s") before += () => { cell.Elements(s + "v").Remove(); cell.SetAttributeValue("t", "inlineStr"); cell.AddFirst(holder); };
                    }
                    else
                    {
                        if (value is null) continue;
                        // Booleans show as TRUE or FALSE, formula strings are unescaped, numbers
                        // use the date display when their style gives one and the raw value
                        // otherwise; other types such as errors stay raw.
                        string shown = type switch
                        {
                            "b" => value.Value == "1" ? "TRUE" : "FALSE",
                            "str" => OfficeTableXml.DecodeEscapes(value.Value),
                            "n" => ExcelDate.Display(value.Value, (string?)cell.Attribute("s"), styles, date1904) ?? value.Value,
                            _ => value.Value
                        };
                        // The t element is built now but enters the cell only through before, and
                        // only if the cell is edited.
                        var text = new XElement(s + "t", new XAttribute(XNamespace.Xml + "space", "preserve"), Escape(shown));
                        pieces = [new Piece(shown, v => text.Value = Escape(v))];
                        // An edited non-string cell loses its formula and value and becomes an
                        // inline string holding the shown text.
                        before = () => { cell.Elements().Where(e => e.Name == s + "f" || e.Name == s + "v").Remove(); cell.SetAttributeValue("t", "inlineStr"); cell.AddFirst(new XElement(s + "is", text)); };
                    }
                    // after runs only for revision writes, letting ExcelMergedTextLayout fit the
                    // edited text into a merged cell.
                    model.Add($"{title} · {reference}", pieces, paths[i], OfficeVisibility.Cell(cell, columns, hidden), before: before,
                        after: text => { if (ExcelMergedTextLayout.NeedsFitting(cell, text, styles)) ExcelMergedTextLayout.Fit(cell, text, styles); });
                }
            }
            foreach (var comments in package.Related(paths[i], "comments"))
                foreach (var comment in package.Doc(comments).Descendants(s + "comment"))
                    if (comment.Element(s + "text") is { } holder)
                        model.Add($"{title} · 註解 {(string?)comment.Attribute("ref")}", Runs(holder, s), comments, before: () => holder.Elements(s + "rPh").Remove());
        }
        model.Save = _ =>
        {
            if (!recovery)
            {
                // Formulas are fixed to their saved results, so a copy neither recalculates from
                // nor shows the formula text.
                foreach (var path in paths)
                    foreach (var cell in package.Doc(path).Descendants(s + "c").Where(c => c.Element(s + "f") is not null).ToArray())
                    {
                        // The cached v stays, so numeric cells keep their last computed value
                        // without the formula.
                        cell.Elements(s + "f").Remove();
                        // A formula string result becomes an inline string so it keeps its text
                        // once t="str" no longer has a formula behind it.
                        if ((string?)cell.Attribute("t") == "str" && cell.Element(s + "v") is { } v)
                        {
                            v.Remove();
                            cell.SetAttributeValue("t", "inlineStr");
                            cell.AddFirst(new XElement(s + "is", new XElement(s + "t", new XAttribute(XNamespace.Xml + "space", "preserve"), v.Value)));
                        }
                    }
                package.Removed.UnionWith(package.Related("xl/workbook.xml", "calcChain"));
                // With no formulas left, the calculation chain part and its workbook relationship
                // are dropped; relations is the cached document that Save writes.
                relations?.Elements().Where(r => ((string?)r.Attribute("Type"))?.EndsWith("/calcChain", StringComparison.Ordinal) == true).Remove();
                package.Clean();
            }
            return package.Save();
        };
        return model;
    }

    /// <summary>Text runs of a shared or inline string, comment or rich text, without phonetic guides.</summary>
    static IEnumerable<Piece> Runs(XElement holder, XNamespace s) =>
        holder.Descendants(s + "t").Where(t => t.Parent?.Name != s + "rPh").Select(t => new Piece(OfficeTableXml.DecodeEscapes(t.Value), v => SetText(t, Escape(v))));

    /// <summary>
    /// Spreadsheet text escapes a literal "_xHHHH_" and control characters the way Excel does, so
    /// "_x0041_" is stored as "_x005F_x0041_".
    /// </summary>
    static string Escape(string value) =>
        Regex.Replace(value, "_(?=x[0-9A-Fa-f]{4}_)|[\\x00-\\x08\\x0B\\x0C\\x0E-\\x1F]", m => $"_x{(int)m.Value[0]:X4}_", RegexOptions.CultureInvariant);

    /// <summary>
    /// Slide paragraphs in slide order, keyed like the preview paragraphs, with image descriptions
    /// and notes; then text drawn from layouts and masters. PowerPointFieldsV1 reads slide fields
    /// as the values the slide shows.
    /// </summary>
    Model Slides()
    {
        var model = new Model();
        var package = new Package(source, "ppt/presentation.xml");
        // Every XML part is parsed, because continuing text on new slides reads and adds
        // presentation, relationship and content-type parts.
        foreach (var part in package.Parts.Keys.Where(n => n.EndsWith(".xml", StringComparison.Ordinal) || n.EndsWith(".rels", StringComparison.Ordinal)).ToArray()) package.Doc(part);
        // Namespaces are fixed rather than read from the root, so elements outside these standard
        // namespaces are not matched.
        XNamespace a = "http://schemas.openxmlformats.org/drawingml/2006/main", p = "http://schemas.openxmlformats.org/presentationml/2006/main";
        var ids = package.Doc("ppt/presentation.xml").Root?.Element(p + "sldIdLst")?.Elements(p + "sldId").ToArray() ?? [];
        // Slide ids are in presentation order; OrderedParts maps them to slide part names, which
        // give the slide numbers in labels.
        var slides = OfficeTablePackage.OrderedParts(package.Parts, ids, "ppt/presentation.xml", "ppt/_rels/presentation.xml.rels", "slide");
        // The slide count goes into DocumentInfo, by which presentations are licensed.
        model.Slides = slides.Length;
        // Under PowerPointFieldsV1 every slide field is replaced by its shown value before units
        // are read, so units carry what each slide shows and the written copy has plain runs even
        // for unedited fields.
        if (ExtractionVersion == TextExtractionVersion.PowerPointFieldsV1)
            foreach (var row in PowerPointFieldSnapshot.Create(source).Paragraphs.Where(r => r.Scope == "slide"))
            {
                // Single throws unless exactly one preview paragraph of the part has the
                // snapshot's key.
                var paragraph = PowerPointPreviewParagraphs.Keys(row.Part, package.Doc(row.Part)).Single(k => k.Key == row.SourceKey).Node;
                // The written copy keeps the shown value as a plain run.
                foreach (var (field, value) in paragraph.Elements(a + "fld").ToArray().Zip(row.Fields))
                {
                    // A field without an a:t gets one so its shown value has somewhere to go.
                    if (field.Element(a + "t") is not { } text) field.Add(text = new XElement(a + "t"));
                    text.Value = value.DisplayText;
                    Unfield(field, a);
                }
            }
        // Text bodies edited in a revision write, handed to PowerPointTextFlow when saving.
        var changed = new HashSet<XElement>();
        IEnumerable<Piece> Pieces(XElement paragraph) =>
            paragraph.Descendants(a + "t").Where(t => t.Ancestors().FirstOrDefault(x => x.Name.LocalName == "p") == paragraph)
                .Select(t => new Piece(t.Value, v => { t.Value = v; if (t.Parent?.Name == a + "fld") Unfield(t.Parent, a); }));
        // Layouts and masters in first-seen order without repeats, each layout ahead of its
        // master.
        var shared = new List<string>();
        for (int index = 0; index < slides.Length; index++)
        {
            string part = slides[index], title = $"投影片 {index + 1}";
            var slide = package.Doc(part);
            var tables = slide.Descendants(a + "tbl").Select((t, i) => (t, i)).ToDictionary(x => x.t, x => x.i + 1);
            int number = 0;
            foreach (var (node, key) in PowerPointPreviewParagraphs.Keys(part, slide))
            {
                // Only a:p directly inside a txBody and outside extension, timing or custom-data
                // lists; skipped nodes do not advance the paragraph counter.
                if (node.Name != a + "p" || node.Parent?.Name.LocalName != "txBody" || node.Ancestors().Any(n => n.Name.LocalName is "extLst" or "timing" or "custDataLst")) continue;
                // The preview key is stored on the unit so it lines up with the preview
                // paragraphs.
                model.Add($"{title} · {Cell(node, a + "tc", a + "tr", tables)}段落 {++number}", Pieces(node), part, OfficeVisibility.Paragraph(node), key,
                    after: _ => changed.Add(node.Parent!));
            }
            int described = 0;
            foreach (var description in slide.Descendants(p + "cNvPr").Attributes("descr").ToArray())
                model.Add($"{title} · 替代文字 {++described}", [new Piece(description.Value, v => description.Value = v)], part);
            foreach (var notes in package.Related(part, "notesSlide"))
            {
                int line = 0;
                foreach (var node in package.Doc(notes).Descendants(a + "p"))
                    model.Add($"{title} · 備忘稿 · 段落 {++line}", Pieces(node), notes, after: _ => changed.Add(node.Parent!));
            }
            // Prepend puts the layout before the masters it relates to.
            foreach (var layout in package.Related(part, "slideLayout"))
                foreach (var owner in package.Related(layout, "slideMaster").Prepend(layout))
                    if (!shared.Contains(owner)) shared.Add(owner);
        }
        foreach (var part in shared)
        {
            int number = 0;
            // Placeholder text on layouts and masters is an editing prompt; other shapes are drawn on the slides.
            foreach (var node in package.Doc(part).Descendants(a + "p").Where(n => !n.Ancestors(p + "sp").Any(shape => shape.Descendants(p + "ph").Any())))
                model.Add($"{part} · 段落 {++number}", Pieces(node), part, after: _ => changed.Add(node.Parent!));
        }
        model.Save = revision =>
        {
            // Text flow runs only for revision copies, over the bodies the after hooks collected.
            if (revision) new PowerPointTextFlow(package.Xml).Apply(changed);
            if (!recovery) package.Clean();
            return package.Save();
        };
        return model;
    }

    /// <summary>A field turned into a plain run keeps its text and loses what would recompute it.</summary>
    static void Unfield(XElement field, XNamespace a)
    {
        // The element becomes a run; its a:rPr and a:t children stay, so formatting and text
        // remain.
        field.Name = a + "r";
        // Field attributes such as id and type are what would make a reader recompute the value.
        field.RemoveAttributes();
        // A field may carry paragraph properties that a run may not.
        field.Elements(a + "pPr").Remove();
    }

    /// <summary>
    /// Paragraphs, headings, note citations and ruby text of the prepared package, grouped by body,
    /// notes, comments, revisions, forms and page styles; then text form values and bullets made
    /// of letters or digits, which can carry names or numbers.
    /// </summary>
    Model Odt()
    {
        var model = new Model();
        // Outside recovery the source first goes through OdtSavedFields.Prepare, so units are read
        // from the prepared package.
        var package = new OdtTextPackage(recovery ? source : OdtSavedFields.Prepare(source), !recovery);
        XNamespace text = OdtTextPackage.Text, table = OdtTextPackage.Table, office = OdtTextPackage.Office, form = OdtFormText.Form;
        var counters = new Dictionary<string, int>();
        // Returns the next 1-based number for a key; counters are shared across parts, so
        // numbering continues from content.xml into styles.xml.
        int Count(string key) => counters[key] = counters.GetValueOrDefault(key) + 1;
        // Fixed fields show their stored value, so it follows any edit of their text.
        var touched = new HashSet<XElement>();
        foreach (var (part, document) in package.Documents)
        {
            var tables = document.Descendants(table + "table").Select((t, i) => (t, i)).ToDictionary(x => x.t, x => x.i + 1);
            foreach (var unit in document.Descendants().Where(OdtTextPackage.IsUnit).ToArray())
            {
                var ancestors = unit.Ancestors().ToArray();
                // The first matching test wins: everything in styles.xml is header or footer text,
                // then annotations, tracked changes, forms and notes, else body; a paragraph in an
                // annotation inside a note is labelled as an annotation.
                string title = part == "styles.xml" ? "頁首頁尾"
                    : ancestors.Any(e => e.Name == office + "annotation") ? "註解"
                    : ancestors.Any(e => e.Name == text + "tracked-changes") ? "修訂記錄"
                    : ancestors.Any(e => e.Name == office + "forms") ? "表單"
                    : unit.Name == text + "note-citation" || ancestors.Any(e => e.Name == text + "note") ? "註腳" : "文件正文";
                string location = unit.Name.LocalName switch
                {
                    "note-citation" => $"{title} · 標號 {Count(title + "標號")}",
                    "ruby-text" => $"{title} · 注音 {Count(title + "注音")}",
                    _ => $"{title} · {Cell(unit, table + "table-cell", table + "table-row", tables)}段落 {Count(title)}"
                };
                // Marks revision text, or a unit containing hidden text or paragraphs, or sitting
                // in a section with display="none".
                string? hint = title == "修訂記錄" ? "含修訂刪除文字"
                    : unit.Descendants().Any(e => (e.Name == text + "hidden-text" || e.Name == text + "hidden-paragraph") && OdtFieldChoice.Hidden(e))
                        || ancestors.Any(e => e.Name == text + "section" && (string?)e.Attribute(text + "display") == "none") ? "含隱藏文字設定" : null;
                model.Add(location, OdtTextPackage.Segments(unit).Select(segment => new Piece(segment.Text, v =>
                {
                    // Ancestor fields carrying a string-value are recorded so Save can rewrite the
                    // stored value from their edited text.
                    touched.UnionWith(segment.Node.Ancestors().Where(e => e.Name.Namespace == text
                        && (e.Attribute(office + "string-value") is not null || e.Attribute(text + "string-value") is not null)));
                    // The segment's node is swapped for the encoded text, so setting the same
                    // piece twice would find a detached node.
                    segment.Node.ReplaceWith(OdtTextPackage.Encode(v));
                })), part, hint);
            }
            // Only plain text controls with a current value; rich text controls are left out.
            foreach (var control in document.Descendants().Where(e => e.Name.Namespace == form && OdtFormText.TextControls.Contains(e.Name.LocalName) && !OdtFormText.IsRich(e)).ToArray())
                if (control.Attribute(form + "current-value") is { } current)
                    model.Add($"表單 · 控制項 {Count("控制項")}", [new Piece(current.Value, v => current.Value = v)], part);
            // Bullets made of symbols are skipped; one with a letter or digit becomes a unit
            // written back through OdtBulletStyle.Write.
            foreach (var bullet in document.Descendants(text + "list-level-style-bullet").Attributes(text + "bullet-char")
                .Where(b => b.Value.EnumerateRunes().Any(Rune.IsLetterOrDigit)).ToArray())
                model.Add($"清單樣式 · 項目符號 {Count("項目符號")}", [new Piece(bullet.Value, v => OdtBulletStyle.Write(bullet, v))], part);
        }
        model.Save = _ =>
        {
            // Runs at save time, after all edits, so each field's stored value matches its final
            // paragraph text.
            foreach (var field in touched)
            {
                string value = OdtTextPackage.ParagraphText(field);
                if (field.Attribute(office + "string-value") is { } stored) stored.Value = value;
                if (field.Attribute(text + "string-value") is { } shown) shown.Value = value;
            }
            // ODT saving does not check recovery, so field values and form controls are
            // synchronized in recovery copies too.
            OdtFormText.Synchronize(package.Documents["content.xml"]);
            return package.Save();
        };
        return model;
    }
}
