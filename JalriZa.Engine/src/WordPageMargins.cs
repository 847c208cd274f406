/*
 * Reads a Word package's section properties and header/footer parts and turns each header/footer
 * paragraph into a template made of literal text and PAGE or NUMPAGES field pieces. It then
 * renders those templates for a page. The constructor fills the section list and the template
 * stores. Values uses caller-supplied section start pages to pick the section active on a page,
 * compute that page's number and format the templates. When a continuous section breaks the
 * numbering rules the constructor checks, Observed instead keeps only those caller-supplied
 * header/footer strings that some field template can reproduce. PreservedNodes and Flatten work
 * directly on the XML, collecting or removing field markup.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using JalriZa.Core;
namespace JalriZa.Engine;
internal sealed class WordPageMargins
{
    public int SectionCount => sections.Count;
    /// <summary>
    /// Page is the current page number, Total is the page count, and Text is literal content.
    /// </summary>
    private enum Kind { Text, Page, Total }
    private enum Style { Decimal, UpperRoman, LowerRoman }
    /// <summary>
    /// Templates from every header or footer part, in part-name order; used as-is when there is at
    /// most one section.
    /// </summary>
    private readonly List<Piece[]> headers = new(), footers = new();
    /// <summary>
    /// Number style and starting number of the first section; they drive numbering only in the
    /// single-section path of Values.
    /// </summary>
    private readonly Style pageStyle;
    private readonly int firstPage = 1;
    private readonly List<Section> sections = new();
    /// <summary>
    /// Format is set only when the field carries its own format switch; otherwise the active
    /// section's style applies.
    /// </summary>
    private sealed record Piece(Kind Kind, string Text = "", Style? Format = null);
    /// <summary>
    /// SourceSupported records whether the section's own properties passed validation. Supported
    /// additionally requires that a continuous section keeps the prior section's numbering
    /// unchanged.
    /// </summary>
    private sealed record Section(
        int? Start,
        Style Style,
        HashSet<string> Parts,
        bool Supported,
        bool SourceSupported,
        bool Continuous);
    /// <summary>
    /// Templates per part name. Field pieces appear here only when fieldsAllowed was true at parse
    /// time; otherwise a paragraph containing a field is dropped.
    /// </summary>
    private readonly Dictionary<string, List<Piece[]>> templates = new(StringComparer.Ordinal);
    /// <summary>
    /// Per-part templates parsed with fields always allowed, keeping only those that contain at
    /// least one field piece; Observed matches against these.
    /// </summary>
    private readonly Dictionary<string, List<Piece[]>> observedTemplates = new(StringComparer.Ordinal);
    /// <summary>
    /// True only when at least one section exists and every section ended up Supported.
    /// </summary>
    private readonly bool fieldsAllowed;
    /// <summary>
    /// Leaves no sections and no templates, so Values returns empty arrays and Observed is never
    /// needed.
    /// </summary>
    public WordPageMargins() { }
    public WordPageMargins(IReadOnlyDictionary<string, XDocument> documents)
    {
        headers.Clear(); footers.Clear(); firstPage = 1; sections.Clear();
        templates.Clear(); observedTemplates.Clear();
        if (!documents.TryGetValue("word/document.xml", out var document)) return;
        var ranges = WordLayoutAnchors.Sections(document);
        // Starts true only if sections exist; each section can clear it.
        fieldsAllowed = ranges.Length > 0;
        // Declared outside the loop, so a section that does not redefine a header/footer reference
        // keeps the part inherited from earlier sections, keyed by element name and reference
        // type.
        var refs = new Dictionary<string, string>(StringComparer.Ordinal);
        // A section without a fmt attribute inherits the previous section's style, starting from
        // decimal.
        var previous = Style.Decimal;
        var rels = documents.GetValueOrDefault("word/_rels/document.xml.rels")?.Descendants().Where(e => e.Name.LocalName == "Relationship").ToArray() ?? Array.Empty<XElement>();
        for (var s = 0; s < ranges.Length; s++)
        {
            var properties = ranges[s].Properties;
            var numbering = properties.Elements().Where(e => e.Name.LocalName == "pgNumType").ToArray();
            var number = numbering.FirstOrDefault();
            // More than one pgNumType element marks the section unsupported, although the first
            // one is still read.
            var ok = numbering.Length <= 1;
            int? start = null; var style = previous;
            var format = Attribute(number, "fmt");
            if (format != null) (style, ok) = format switch
            { "upperRoman" => (Style.UpperRoman, ok), "lowerRoman" => (Style.LowerRoman, ok),
              "decimal" => (Style.Decimal, ok), _ => (style, false) };
            var startAttr = Attribute(number, "start");
            // A start value that is not an integer in 1..1000000 invalidates the section instead
            // of being ignored.
            if (startAttr != null) { if (int.TryParse(startAttr, NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsedStart)
                && parsedStart is >= 1 and <= 1000000) start = parsedStart; else ok = false; }
            var type = Attribute(properties.Elements().FirstOrDefault(e => e.Name.LocalName == "type"), "val") ?? "nextPage";
            // The first section's type is not checked; later sections must use one of the four
            // break types.
            if (s > 0 && type is not ("nextPage" or "oddPage" or "evenPage" or "continuous")) ok = false;
            foreach (var reference in properties.Elements().Where(e => e.Name.LocalName is "headerReference" or "footerReference"))
            {
                var id = Attribute(reference, "id"); var referenceType = Attribute(reference, "type");
                var relationship = rels.FirstOrDefault(e => Attribute(e, "Id") == id);
                if (id == null || referenceType is not ("default" or "first" or "even")
                    || Attribute(relationship, "Target") is not { } target || Attribute(relationship, "TargetMode") == "External")
                { ok = false; continue; }
                // The target is resolved against the main document path, so "header1.xml" becomes
                // "word/header1.xml" and "/word/header2.xml" stays at the root.
                var part = new Uri(new Uri("https://local.invalid/word/document.xml"), target).AbsolutePath.TrimStart('/');
                // The resolved part must be a header/footer name and must be present in the
                // package; otherwise the section is unsupported.
                if (!IsMargin(part) || !documents.ContainsKey(part)) ok = false;
                else refs[reference.Name.LocalName + ":" + referenceType] = part;
            }
            // Captured before the continuous check, so NeedsObservation can tell a bad source
            // apart from a numbering change inside a continuous section.
            var sourceSupported = ok;
            var continuous = s > 0 && type == "continuous";
            if (continuous)
            {
                var prior = sections[s - 1];
                // A continuous section continues on the same page as the prior one, so it is only
                // supported when it neither restarts nor restyles numbering and the prior section
                // was supported.
                ok = ok && prior.Supported && start == null && style == prior.Style;
            }
            sections.Add(new(start, style, refs.Values.ToHashSet(StringComparer.Ordinal), ok, sourceSupported, continuous));
            previous = style;
            fieldsAllowed &= ok;
        }
        // Without sections, numbering stays at 1 with decimal style.
        var first = sections.FirstOrDefault(); if (first != null) { firstPage = first.Start ?? 1; pageStyle = first.Style; }
        foreach (var (name, doc) in documents.Where(p => IsMargin(p.Key)).OrderBy(p => p.Key, StringComparer.Ordinal))
        {
            var paras = doc.Descendants().Where(e => e.Name.LocalName == "p").ToArray();
            // Parts with more than 256 paragraphs contribute no templates.
            if (paras.Length > 256) continue;
            var parsed = paras.Select(p => Parse(p, fieldsAllowed)).ToArray();
            var list = parsed.Where(p => p != null && p.Length > 0).Select(p => p!).ToList();
            // When the part has at most 64 paragraphs and all of them parse, their pieces are
            // concatenated into one extra template, so text rendered as a single string for the
            // whole part can also match.
            if (parsed.Length <= 64 && parsed.All(p => p != null)) list.Add(parsed.SelectMany(p => p!).ToArray());
            // Parsed again with fields allowed, so field templates exist for observation even when
            // fieldsAllowed is false.
            var parsedUnfolded = paras.Select(p => Parse(p, true)).ToArray();
            var observed = parsedUnfolded.Where(p => p != null).Select(p => p!).ToList();
            if (parsedUnfolded.Length <= 64 && parsedUnfolded.All(p => p != null)) observed.Add(parsedUnfolded.SelectMany(p => p!).ToArray());
            observedTemplates[name] = observed.Where(p => p.Any(v => v.Kind != Kind.Text)).ToList();
            templates[name] = list;
            (name.StartsWith("word/header", StringComparison.Ordinal) ? headers : footers).AddRange(list);
        }
    }

    /// <summary>
    /// Observation is needed only when fields were disallowed solely because of the
    /// continuous-section checks: all sections passed their own validation, there are several of
    /// them, and at least one is continuous.
    /// </summary>
    public bool NeedsObservation => !fieldsAllowed && sections.Count > 1
        && sections.All(s => s.SourceSupported) && sections.Any(s => s.Continuous);

    public (string[] Headers, string[] Footers) Observed(int page, int count, int[]? starts,
        string[] headers, string[] footers, CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        // Start pages must begin at 0, stay within the document, never decrease, and may repeat
        // only for continuous sections. The size caps bound the matching work below.
        if (!NeedsObservation || page is < 0 || page >= count || count > 2000 || starts == null
            || starts.Length != sections.Count || starts[0] != 0 || starts.Any(p => p < 0 || p >= count)
            || Enumerable.Range(1, starts.Length - 1).Any(i => starts[i] < starts[i - 1]
                || (starts[i] == starts[i - 1] && !sections[i].Continuous))
            || headers.Length + footers.Length > 32 || headers.Concat(footers).Sum(s => (long)s.Length) > 32768)
            return (Array.Empty<string>(), Array.Empty<string>());
        // The last section starting on or before the page wins. For starts [0,2,2] and page 2,
        // that is section 2.
        var active = Array.FindLastIndex(starts, p => p <= page);
        var first = active;
        var parts = new HashSet<string>(sections[active].Parts, StringComparer.Ordinal);
        // Continuous sections starting on this page share it with earlier sections, so their parts
        // are added too. In the [0,2,2] example, page 2 also gets section 1's parts, and section
        // 0's parts if section 1 is continuous as well.
        while (first > 0 && sections[first].Continuous && starts[first] == page)
            parts.UnionWith(sections[(first--) - 1].Parts);
        string[] Match(string[] candidates, string prefix)
        {
            // Parts are taken in ordinal order so that the candidate template order is stable.
            var compatible = parts.Where(p => p.StartsWith(prefix, StringComparison.Ordinal))
                .Order()
                .SelectMany(p => observedTemplates.GetValueOrDefault(p, new())).ToArray();
            if (compatible.Length > 64) return Array.Empty<string>();
            var matches = new List<string>();
            foreach (var actual in candidates.Where(s => s.Length <= 4096))
            {
                token.ThrowIfCancellationRequested();
                var target = OfficePageText.Compact(actual);
                var observedNumbers = ObservedNumbers(target);
                if (observedNumbers.Count > 16) continue;
                // 1 is always tried, so a template showing only the page count, or a string with
                // no numerals, still gets rendered once.
                observedNumbers.Add(1);
                var matched = false;
                // Every template, style and found number is tried, until one rendering compacts to
                // the same text as the candidate.
                foreach (var template in compatible)
                {
                    token.ThrowIfCancellationRequested();
                    foreach (var style in Enum.GetValues<Style>())
                    {
                        foreach (var number in observedNumbers)
                        {
                            var values = template.Select(p => p.Kind switch
                            { Kind.Page => Format(number, p.Format ?? style), Kind.Total => Format(count, p.Format ?? style), _ => p.Text }).ToArray();
                            // A null value means a Roman numeral was out of range, so that
                            // combination cannot match.
                            if (values.All(p => p != null) && OfficePageText.Compact(string.Concat(values)) == target)
                            { matched = true; break; }
                        }
                        if (matched) break;
                    }
                    if (matched) break;
                }
                if (matched) matches.Add(actual);
            }
            return matches.ToArray();
        }
        return (Match(headers, "word/header"), Match(footers, "word/footer"));
    }
    private static HashSet<int> ObservedNumbers(string text)
    {
        var values = new HashSet<int>();
        // Uppercase and lowercase Roman runs are matched separately, so mixed-case runs split into
        // pieces.
        foreach (Match match in Regex.Matches(text, "[0-9]+|[IVXLCDM]+|[ivxlcdm]+", RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1)))
        {
            var numeral = match.Value;
            if (numeral.Length > 15) continue;
            // Only canonical decimals count. "007" parses as 7, but "7" differs from "007", so it
            // falls through to the Roman check, where digits score 0 and Format rejects it.
            if (int.TryParse(numeral, NumberStyles.None, CultureInfo.InvariantCulture, out var numeric)
                && numeric is >= 1 and <= 1000000 && numeric.ToString(CultureInfo.InvariantCulture) == numeral)
            { values.Add(numeric); continue; }
            numeric = 0;
            var previous = 0;
            // Read from right to left: a numeral smaller than the one after it is subtracted.
            // "XIV" gives 5, then 5 - 1 = 4, then 4 + 10 = 14.
            foreach (var c in numeral.ToUpperInvariant().Reverse())
            {
                var value = c switch { 'I' => 1, 'V' => 5, 'X' => 10, 'L' => 50, 'C' => 100, 'D' => 500, 'M' => 1000, _ => 0 };
                numeric += value < previous ? -value : value;
                previous = value;
            }
            // The value is kept only if formatting it reproduces the run exactly, so "IIII"
            // (scored 4, formatted "IV") is rejected.
            if (Format(numeric, Style.UpperRoman) == numeral || Format(numeric, Style.LowerRoman) == numeral)
                values.Add(numeric);
        }
        return values;
    }
    private static bool IsMargin(string name) => Regex.IsMatch(name,
        "^word/(header|footer)[0-9]+\\.xml$", RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));
    private static string? Attribute(XElement? node, string name) =>
        node?.Attributes().FirstOrDefault(a => a.Name.LocalName == name)?.Value;
    public (string[] Headers, string[] Footers) Values(int page, int count, int[]? sectionStarts = null)
    {
        // Page is zero-based and must lie inside a document of at most 2000 pages.
        if (page < 0 || page >= count || count > 2000) return (Array.Empty<string>(), Array.Empty<string>());
        var number = firstPage + page;
        var style = pageStyle;
        var activeHeaders = headers; var activeFooters = footers;
        if (sections.Count > 1)
        {
            // Same start-page checks as Observed, but two sections may start on the same page only
            // if the later one is continuous and supported.
            if (sectionStarts == null || sectionStarts.Length != sections.Count || sectionStarts[0] != 0
                || sectionStarts.Any(p => p < 0 || p >= count)
                || Enumerable.Range(1, sectionStarts.Length - 1).Any(i => sectionStarts[i] < sectionStarts[i - 1]
                    || (sectionStarts[i] == sectionStarts[i - 1] && (!sections[i].Continuous || !sections[i].Supported))))
                return (Array.Empty<string>(), Array.Empty<string>());
            var active = Array.FindLastIndex(sectionStarts, p => p <= page);
            if (active < 0 || !sections[active].Supported) return (Array.Empty<string>(), Array.Empty<string>());
            var beginning = 1;
            // Each section either restarts at its Start or continues from the previous section's
            // first number plus that section's page count. With starts [0,3,5] and Starts (null,
            // null, 1), the sections begin at 1, 4 and 1.
            for (var i = 0; i <= active; i++) beginning = sections[i].Start ?? (i == 0 ? 1 : beginning + sectionStarts[i] - sectionStarts[i - 1]);
            // Continuing that example, page 4 is in section 1 and gets 4 + 4 - 3 = 5.
            number = beginning + page - sectionStarts[active];
            style = sections[active].Style;
            var parts = new HashSet<string>(sections[active].Parts, StringComparer.Ordinal);
            var first = active;
            while (first > 0 && sections[first].Continuous && sectionStarts[first] == page) parts.UnionWith(sections[(first--) - 1].Parts);
            activeHeaders = parts.Where(p => p.StartsWith("word/header")).Order()
                .SelectMany(p => templates.GetValueOrDefault(p, new())).ToList();
            activeFooters = parts.Where(p => p.StartsWith("word/footer")).Order()
                .SelectMany(p => templates.GetValueOrDefault(p, new())).ToList();
        }
        // A template is dropped when any field cannot be formatted, such as a Roman value above
        // 3999; empty results and results over 4096 characters are dropped too.
        string[] Values(List<Piece[]> templates) => templates
            .Select(t => t.Select(p => p.Kind switch { Kind.Page => Format(number, p.Format ?? style),
                Kind.Total => Format(count, p.Format ?? style), _ => p.Text }).ToArray())
            .Where(t => t.All(s => s != null)).Select(t => string.Concat(t)).Where(s => s.Length > 0 && s.Length <= 4096).ToArray();
        return (Values(activeHeaders), Values(activeFooters));
    }
    /// <summary>
    /// Collects field instruction and marker nodes from header/footer paragraphs that parse with
    /// fields allowed and whose displayed field results are plain numbers or canonical Roman
    /// numerals.
    /// </summary>
    public HashSet<XObject> PreservedNodes(IReadOnlyDictionary<string, XDocument> documents)
    {
        var nodes = new HashSet<XObject>();
        foreach (var (_, doc) in documents.Where(p => IsMargin(p.Key)))
        foreach (var paragraph in doc.Descendants().Where(e => e.Name.LocalName == "p"))
        {
            if (Parse(paragraph, true) == null || !NumericCaches(paragraph)) continue;
            nodes.UnionWith(paragraph.Descendants().Where(e => e.Name.LocalName is "instrText" or "fldChar"));
            nodes.UnionWith(paragraph.Descendants().Where(e => e.Name.LocalName == "fldSimple").Attributes().Where(a => a.Name.LocalName == "instr"));
        }
        return nodes;
    }
    private static Piece? Field(string instruction, bool allowed)
    {
        if (!allowed || instruction.Length > 256) return null;
        // A null separator array splits on whitespace. "PAGE \* ROMAN \* MERGEFORMAT" yields five
        // tokens: the field name followed by two switch pairs.
        var parts = instruction.Split(default(char[]), StringSplitOptions.RemoveEmptyEntries);
        // An even token count, which includes an empty instruction, means a missing name or an
        // incomplete switch pair.
        if (parts.Length % 2 != 1 || parts[0].ToUpperInvariant() is not ("PAGE" or "NUMPAGES")) return null;
        Style? format = null;
        for (var i = 1; i < parts.Length; i += 2)
        {
            if (parts[i] != "\\*") return null;
            var switchValue = parts[i + 1];
            // MERGEFORMAT switches are skipped in any case and any number of times; a second real
            // format switch rejects the field.
            if (switchValue.ToUpperInvariant() == "MERGEFORMAT") continue;
            if (format != null) return null;
            // ARABIC is matched in any case, but ROMAN only in all-uppercase or all-lowercase
            // form, which chooses the numeral case. A mixed-case value such as "Roman" rejects the
            // field.
            format = switchValue.ToUpperInvariant() == "ARABIC" ? Style.Decimal
                : switchValue == "ROMAN" ? Style.UpperRoman : switchValue == "roman" ? Style.LowerRoman : null;
            if (format == null) return null;
        }
        return new(parts[0].ToUpperInvariant() == "PAGE" ? Kind.Page : Kind.Total, Format: format);
    }
    private static string? Format(int value, Style style)
    {
        // Decimal output has no range limit; Roman output is limited to 1..3999.
        if (style == Style.Decimal) return value.ToString(CultureInfo.InvariantCulture);
        if (value is < 1 or > 3999) return null;
        string result = "";
        // Greedy subtraction from the largest unit. 1994 gives M, CM, XC, IV, which is "MCMXCIV".
        foreach (var (unit, symbol) in new[] { (1000, "M"), (900, "CM"), (500, "D"), (400, "CD"), (100, "C"),
            (90, "XC"), (50, "L"), (40, "XL"), (10, "X"), (9, "IX"), (5, "V"), (4, "IV"), (1, "I") })
            while (value >= unit) { result += symbol; value -= unit; }
        return style == Style.LowerRoman ? result.ToLowerInvariant() : result;
    }
    private static Piece[]? Parse(XElement paragraph, bool allowed)
    {
        // Paragraphs for which OfficeVisibility.Paragraph returns a value, or that contain
        // drawings, pictures, objects or deleted runs, produce no template.
        if (OfficeVisibility.Paragraph(paragraph) != null
            || paragraph.Descendants().Any(e => e.Name.LocalName is "drawing" or "pict" or "object" or "del")) return null;
        var result = new List<Piece>();
        // phase 0 is outside a field, 1 is inside a complex field's instruction, and 2 is inside
        // its displayed result. Result text is dropped because the field piece stands in for it.
        var phase = 0; var textSize = 0; var instruction = ""; var invalid = false;
        void Walk(XElement node)
        {
            if (invalid) return;
            switch (node.Name.LocalName)
            {
                case "fldSimple":
                    // The children of a simple field are not walked, so its displayed text is
                    // replaced by the field piece. Field markup nested inside it makes the
                    // paragraph invalid.
                    if (phase != 0 || node.Descendants().Any(e => e.Name.LocalName is "fldSimple" or "fldChar" or "instrText")
                        || Field(Attribute(node, "instr") ?? "", allowed) is not { } simple) invalid = true;
                    else result.Add(simple);
                    break;
                case "fldChar":
                    switch (Attribute(node, "fldCharType"))
                    {
                        // A begin marker inside an open field, or markers out of order, fall to
                        // the default case. Nested or broken fields therefore invalidate the
                        // paragraph.
                        case "begin" when phase == 0: phase = 1; instruction = ""; break;
                        case "separate" when phase == 1:
                            if (Field(instruction, allowed) is not { } separate) invalid = true;
                            else { result.Add(separate); phase = 2; }
                            break;
                        case "end" when phase == 2: phase = 0; break;
                        default: invalid = true; break;
                    }
                    break;
                case "instrText":
                    if (phase != 1) invalid = true;
                    else { instruction += node.Value; invalid |= instruction.Length > 256; }
                    break;
                case "t":
                    if (phase == 0) { textSize += node.Value.Length; result.Add(new(Kind.Text, node.Value)); }
                    else if (phase == 1) invalid = true;
                    invalid |= textSize > 4096 || result.Count > 512;
                    break;
                case "tab" or "br" or "cr":
                    // Tabs and line breaks outside a field become one space; inside a field they
                    // are ignored.
                    if (phase == 0) result.Add(new(Kind.Text, " "));
                    break;
                default:
                    foreach (var child in node.Elements()) Walk(child);
                    break;
            }
        }
        Walk(paragraph);
        // A field left open at the end of the paragraph also yields null.
        return invalid || phase != 0 || result.Count > 512 ? null : result.ToArray();
    }
    private static bool NumericCaches(XElement paragraph)
    {
        // Accepts text made only of digits and whitespace, or a canonical Roman numeral in a
        // single case, ignoring the surrounding whitespace.
        bool Numeric(string text) => text.All(c => char.IsWhiteSpace(c) || c is >= '0' and <= '9')
            || Regex.IsMatch(text.Trim(), "^(?=[MDCLXVI]+$)M{0,3}(CM|CD|D?C{0,3})(XC|XL|L?X{0,3})(IX|IV|V?I{0,3})$",
                RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1))
            || Regex.IsMatch(text.Trim(), "^(?=[mdclxvi]+$)m{0,3}(cm|cd|d?c{0,3})(xc|xl|l?x{0,3})(ix|iv|v?i{0,3})$",
                RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));
        int phase = 0; string cache = ""; bool valid = true;
        void Walk(XElement node)
        {
            if (node.Name.LocalName == "fldSimple")
            { if (!Numeric(string.Concat(node.Descendants().Where(e => e.Name.LocalName == "t").Select(e => e.Value)))) valid = false; return; }
            if (node.Name.LocalName == "fldChar")
            {
                switch (Attribute(node, "fldCharType"))
                {
                    case "begin": phase = 1; break;
                    // The displayed result collects text only between separate and end, and is
                    // checked when end is reached.
                    case "separate": phase = 2; cache = ""; break;
                    case "end": if (!Numeric(cache)) valid = false; phase = 0; break;
                    default: valid = false; break;
                }
                return;
            }
            if (node.Name.LocalName == "t" && phase == 2) cache += node.Value;
            foreach (var child in node.Elements()) Walk(child);
        }
        Walk(paragraph);
        return valid;
    }
    public static void Flatten(XElement paragraph)
    {
        // Removing the instruction and marker elements leaves the displayed field results in place
        // as ordinary runs.
        paragraph.Descendants().Where(e => e.Name.LocalName is "instrText" or "fldChar").Remove();
        foreach (var simple in paragraph.Descendants().Where(e => e.Name.LocalName == "fldSimple").ToArray())
        {
            // The children are detached first because LINQ to XML clones nodes that still have a
            // parent when they are added; this way they are moved into the simple field's place
            // rather than copied.
            var children = simple.Nodes().ToArray(); children.Remove();
            simple.ReplaceWith(children);
        }
    }
}
