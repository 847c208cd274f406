/*
 * Models the paragraphs of a text body so that they can be measured and cut into pieces that each
 * fit a given height. Flow builds one Paragraph per p child of the body and numbers them from a
 * single NumberSequence in document order. It then keeps a cursor, a paragraph index plus a
 * character offset, which Take advances while MinimumHeight and Heights only read it. Each
 * Paragraph splits its text into unbreakable atoms, estimates wrapped height from per-run font
 * widths, and copies any character range back out as new paragraph XML. Paragraphs own their Face
 * objects and Flow owns its paragraphs; both constructors dispose whatever they built if
 * construction fails.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;
using SkiaSharp;
using System.Text.RegularExpressions;

namespace JalriZa.Engine
{
    // Restructure after replacement: replacement makes paragraphs longer and
    // shape metadata still describes the original text, so each paragraph is
    // re-measured per run font and split where it no longer fits.
    internal sealed partial class PowerPointTextFlow
    {
        private sealed partial class Paragraph : IDisposable
        {
            /// <summary>
            /// Text joins each br as one newline and each r as its t text, and ignores other
            /// children. Every offset in runs, Atoms and Slice indexes into this string.
            /// </summary>
            internal Paragraph(XElement xml, XElement body, string part, XElement shape, PowerPointTextFlow owner)
            {
                Xml = xml;
                Text = string.Concat(xml.Elements().Select(n => n.Name == A + "br" ? "\n" :
                    n.Name == A + "r" ? n.Element(A + "t")?.Value ?? "" : ""));
                // Property and Element take the first style that has a key, so the order of this
                // array decides which style wins.
                Styles = owner.ParagraphStyles(xml, body, part, shape).ToArray();
                // These defRPr elements follow a run's own rPr in each Face's property list, so
                // run-level settings come first.
                var inherited = Styles.Select(s => s.Element(A + "defRPr")).OfType<XElement>().ToArray();
                var faces = new List<Face>();
                try
                {
                    // start advances over br characters too, but only r elements get a runs entry.
                    // A newline therefore has no font, and Height handles line-break atoms before
                    // AtomMetrics could reject them. Empty runs are skipped, so no zero-length
                    // range enters runs.
                    var start = 0;
                    foreach (var node in xml.Elements())
                    {
                        var value = node.Name == A + "br" ? "\n" : node.Name == A + "r" ? node.Element(A + "t")?.Value ?? "" : "";
                        if (value.Length == 0) continue;
                        if (node.Name == A + "r")
                        {
                            var properties = new[] { node.Element(A + "rPr") }.OfType<XElement>().Concat(inherited);
                            var font = new Face(properties, part, owner);
                            faces.Add(font);
                            runs.Add((start, start + value.Length, font));
                        }
                        start += value.Length;
                    }
                    // With no non-empty run, one font is built from endParaRPr, so fonts is never
                    // empty and the fonts.Max calls in Height and below cannot fail on an empty
                    // sequence.
                    if (faces.Count == 0) faces.Add(new Face(new[] { xml.Element(A + "endParaRPr") }.OfType<XElement>().Concat(inherited), part, owner));
                    fonts = faces.ToArray();
                }
                catch
                {
                    // fonts may not be assigned yet at this point, so the local list is what gets
                    // disposed.
                    foreach (var font in faces) font.Dispose();
                    throw;
                }
                try
                {
                    // Only buAutoNum produces a marker font. The marker starts as a copy of the
                    // first non-empty run's rPr, or an empty rPr when there is none.
                    var bullet = StyleChoice(Styles, "buNone", "buChar", "buBlip", "buAutoNum");
                    if (bullet?.Name == A + "buAutoNum")
                    {
                        var marker = new XElement(xml.Elements(A + "r").FirstOrDefault(r => !string.IsNullOrEmpty(r.Element(A + "t")?.Value))?.Element(A + "rPr") ?? new XElement(A + "rPr"));
                        var markerSize = StyleChoice(Styles, "buSzTx", "buSzPct", "buSzPts");
                        // buSzPts gives val/100 points. buSzPct scales the largest run size by
                        // val/100000, so val 75000 with a largest size of 20 gives 15. buSzTx or
                        // no choice keeps the largest size. sz is then stored as points times 100,
                        // here 1500.
                        var markerPoints = markerSize?.Name == A + "buSzPts" ? N(markerSize, "val", 0) / 100 : fonts.Max(f => f.Size) * (markerSize?.Name == A + "buSzPct" ? N(markerSize, "val", 0) / 100000 : 1);
                        marker.SetAttributeValue("sz", markerPoints * 100);
                        var markerType = StyleChoice(Styles, "buFont", "buFontTx");
                        var markerFace = markerType != null && markerType.Name == A + "buFont" ? Attr(markerType, "typeface") : null;
                        // A buFont typeface replaces both latin and ea on the marker; buFontTx
                        // leaves the run's own typefaces in place.
                        if (markerFace != null)
                            foreach (var script in new[] { "latin", "ea" })
                            {
                                marker.Element(A + script)?.Remove();
                                marker.Add(new XElement(A + script, new XAttribute("typeface", markerFace)));
                            }
                        markerFont = new Face(new[] { marker }.Concat(inherited), part, owner);
                    }
                }
                catch
                {
                    // markerFont is assigned only as the last step of the try, so only the run
                    // fonts need disposing here.
                    foreach (var font in fonts) font.Dispose();
                    throw;
                }
                // Keep redaction markers and masked ordinals such as 一○8
                // together as indivisible atoms, so page splitting cannot
                // cut through them.
                var indivisible = Regex.Matches(Text, @"(?:〔(?:LR-[A-Fa-f0-9]{8}-[0-9]+|R[A-Za-z0-9]{8})〕|[\u3400-\u4DBF\u4E00-\u9FFF\uF900-\uFAFF]○(?:[\u3400-\u4DBF\u4E00-\u9FFF\uF900-\uFAFF](?:[1-9][0-9]*)?|[1-9][0-9]*)(?![A-Za-z0-9]))")
                    .Cast<Match>().ToDictionary(m => m.Index, m => m.Length);
                // At each position, a regex match starting there becomes one atom. Otherwise the
                // atom is one text element, and an ASCII letter or digit extends over the
                // following ASCII letters and digits, stopping where a match begins. "ab12 c"
                // gives "ab12", " " and "c".
                for (var i = 0; i < Text.Length;)
                {
                    var length = indivisible.GetValueOrDefault(i);
                    if (length == 0)
                    {
                        length = StringInfo.GetNextTextElement(Text, i).Length;
                        if (char.IsAsciiLetterOrDigit(Text[i]))
                            for (; i + length < Text.Length && char.IsAsciiLetterOrDigit(Text[i + length]) && !indivisible.ContainsKey(i + length); length++) { }
                    }
                    Atoms.Add((i, i + length, Text.Substring(i, length)));
                    i += length;
                }
                // A closer is glued to the atom before it, and an atom following an opener is
                // glued to that opener, so no line starts with a closer or ends with an opener.
                // Newline atoms never merge. Atoms 「, a, 」, 。 become the single atom 「a」。.
                var kept = new List<(int Start, int End, string Value)>();
                const string openers = "([{（［｛｟〈《「『【〔〖〘〚‘“";
                const string closers = "、。，．：；？！…)]｝）］｠〉》」』】〕〗〙〛’”";
                foreach (var atom in Atoms)
                    if (kept.Count > 0 && kept[^1].Value is not ("\n" or "\r" or "\r\n") && atom.Value is not ("\n" or "\r" or "\r\n") &&
                        (closers.Contains(atom.Value[0]) || openers.Contains(kept[^1].Value[^1])))
                    {
                        var previous = kept[^1];
                        kept[^1] = (previous.Start, atom.End, previous.Value + atom.Value);
                    }
                    else kept.Add(atom);
                Atoms.Clear(); Atoms.AddRange(kept);
            }

            /// <summary>
            /// Only the first style carrying the attribute is read; if its value does not parse,
            /// fallback is used rather than a later style.
            /// </summary>
            private double Property(string key, double fallback)
            {
                var value = Styles.Select(s => (string?)s.Attribute(key)).FirstOrDefault(x => x != null);
                return value != null && double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) ? parsed : fallback;
            }

            private XElement? Element(string key) => Styles.Select(s => s.Element(A + key)).FirstOrDefault(s => s != null);

            private double Spacing(string key, double line)
            {
                var spacing = Element(key);
                if (spacing == null) return 0;
                var point = spacing.Element(A + "spcPts");
                if (point == null)
                {
                    var percent = spacing.Element(A + "spcPct");
                    return percent == null ? 0 : line * N(percent, "val", 0) / 100000;
                }
                return N(point, "val", 0) / 100;
            }

            /// <summary>
            /// Width is summed over each run's overlap with the atom, while height and ink take the
            /// maximum. If the runs do not cover every character of the atom, as with a newline
            /// merged into text, the atom is rejected.
            /// </summary>
            private (double Width, double Height, double InkExtra) AtomMetrics((int Start, int End, string Value) atom)
            {
                double width = 0, height = 0, inkExtra = 0;
                var covered = 0;
                foreach (var (start, end, font) in runs)
                {
                    var a = Math.Max(atom.Start, start);
                    var b = Math.Min(atom.End, end);
                    if (b <= a) continue;
                    width += font.Width(Text.Substring(a, b - a));
                    height = Math.Max(height, font.Height);
                    inkExtra = Math.Max(inkExtra, font.InkExtra);
                    covered += b - a;
                }
                if (covered != atom.End - atom.Start) throw Unsupported("文字範圍缺少對應字型");
                return (width, height, inkExtra);
            }

            /// <summary>
            /// Usable width subtracts margins and the absolute indent converted by Emu. A numbered
            /// paragraph with a marker also loses the larger of marker size and marker text width,
            /// plus 4. A buChar bullet loses the largest font size instead. These cuts apply to
            /// every range, continuation slices included.
            /// </summary>
            internal double Height(int start, int end, double width)
            {
                width -= Math.Max(0, Property("marL", 0) / Emu) + Math.Max(0, Property("marR", 0) / Emu) + Math.Abs(Property("indent", 0) / Emu);
                if (Numbering is { } list && markerFont != null)
                    width -= Math.Max(markerFont.Size, markerFont.Width(MarkerText(Attr(list.Style, "type") ?? "", list.Value))) + 4;
                else if (Element("buChar") != null) width -= fonts.Max(f => f.Size);
                if (width < 1) throw Unsupported("文字可用寬度不足");
                var spacing = Element("lnSpc");
                var fallback = fonts.Max(f => f.Height);
                var wrapWidth = Math.Max(1, width - 4); // 2pt insets per side
                double used = 0, height = 0, total = 0, ink = 0, maximum = 0;
                var first = true;
                // lnSpc spcPts acts as a minimum line height, while spcPct can only raise it.
                // 150000 turns 20 into 30, but 80000 leaves 20.
                double At(double v)
                {
                    var explicitSpacing = spacing?.Element(A + "spcPts");
                    if (explicitSpacing != null) v = Math.Max(v, N(explicitSpacing, "val", 0) / 100);
                    var percent = spacing?.Element(A + "spcPct");
                    if (percent != null) v = Math.Max(v, v * N(percent, "val", 0) / 100000);
                    return v;
                }
                // Closes the current line, using its tallest atom or fallback when it is empty.
                // Only the first line of a range starting at offset 0 is raised to the marker
                // height. maximum keeps the tallest spaced line for spcBef and spcAft.
                void Wrap()
                {
                    var value = height > 0 ? height : fallback;
                    if (first && start == 0 && Numbering != null && markerFont != null)
                    {
                        value = Math.Max(value, markerFont.Height);
                        ink = Math.Max(ink, markerFont.InkExtra);
                    }
                    var value2 = At(value);
                    total += value2;
                    maximum = Math.Max(maximum, value2);
                    used = 0; height = 0; first = false;
                }
                foreach (var atom in Atoms.Where(a => a.Start >= start && a.End <= end))
                {
                    if (atom.Value is "\n" or "\r" or "\r\n") { Wrap(); continue; }
                    var measured = AtomMetrics(atom);
                    ink = Math.Max(ink, measured.InkExtra);
                    // An atom wider than the line spans several lines. Width 250 with wrapWidth
                    // 100 gives lines = 2: one Wrap, one extra line added as moved, and 50 left
                    // open as used. An exact 200 leaves used at wrapWidth, so the next atom starts
                    // a new line.
                    if (measured.Width > wrapWidth)
                    {
                        if (used > 0) Wrap();
                        height = measured.Height;
                        var lines = (int)Math.Ceiling(measured.Width / wrapWidth) - 1;
                        if (lines > 0) { Wrap(); if (lines > 1) { var moved = At(measured.Height); total += (lines - 1) * moved; maximum = Math.Max(maximum, moved); } }
                        height = measured.Height; var remainder = measured.Width % wrapWidth; used = remainder == 0 ? wrapWidth : remainder;
                    }
                    else { if (used + measured.Width > wrapWidth) Wrap(); used += measured.Width; height = Math.Max(height, measured.Height); }
                }
                // This final Wrap counts the last line even when it is empty, so an empty range
                // still measures one fallback line. Ink, spacing before and after based on the
                // tallest line, and 3 are then added.
                Wrap();
                return total + ink + Spacing("spcBef", maximum) + Spacing("spcAft", maximum) + 3;
            }

            /// <summary>
            /// Returns a copy of the paragraph holding only characters from start to end, with its
            /// own attributes and pPr copied.
            /// </summary>
            internal XElement Slice(int start, int end, int? numberStart = null)
            {
                var result = new XElement(Xml.Name, Xml.Attributes());
                // A continuation slice carries no bullet; the first slice of a
                // numbered paragraph restates its list numbering with startAt
                // so the list continues across slices.
                var source = Xml.Element(A + "pPr");
                if (source != null) result.Add(new XElement(source));
                if (start > 0)
                {
                    var inherited = result.Element(A + "pPr");
                    if (inherited == null) { inherited = new XElement(A + "pPr"); result.Add(inherited); }
                    // Each bu-prefixed element is dropped and buNone is placed before tabLst,
                    // defRPr or extLst, which follow bullet elements in the paragraph-properties
                    // sequence.
                    inherited.Elements().Where(e => e.Name.LocalName.StartsWith("bu", StringComparison.Ordinal)).Remove();
                    var bullet = new XElement(A + "buNone");
                    var property = inherited.Elements().FirstOrDefault(n => n.Name.LocalName is "tabLst" or "defRPr" or "extLst");
                    if (property != null) property.AddBeforeSelf(bullet);
                    else inherited.Add(bullet);
                }
                // numberStart only matters for a slice that starts at offset 0 of a numbered
                // paragraph. Its bullet choice is replaced by a copy of the list style carrying
                // startAt.
                if (start == 0 && Numbering is { } number && numberStart is { } count)
                {
                    var target = result.Element(A + "pPr");
                    if (target == null) { target = new XElement(A + "pPr"); result.Add(target); }
                    target.Elements().Where(e => e.Name.Namespace == A && e.Name.LocalName is "buNone" or "buChar" or "buBlip" or "buAutoNum").Remove();
                    var bullet = new XElement(number.Style);
                    bullet.SetAttributeValue("startAt", count);
                    var property = target.Elements().FirstOrDefault(n => n.Name.LocalName is "tabLst" or "defRPr" or "extLst");
                    if (property != null) property.AddBeforeSelf(bullet);
                    else target.Add(bullet);
                }
                // offset walks the children as the constructor does. A run whose text overlaps the
                // range is copied with its rPr and its text trimmed, and a br is kept if its
                // character is in range. Runs "abc" and "de" with range 2 to 4 give "c" and "d".
                int offset = 0;
                foreach (var node in Xml.Elements())
                {
                    var value = node.Name == A + "br" ? "\n" : node.Name == A + "r" ? node.Element(A + "t")?.Value ?? "" : "";
                    if (value.Length == 0) continue;
                    var a = Math.Max(start - offset, 0);
                    var b = Math.Min(end - offset, value.Length);
                    if (b > a)
                    {
                        var copy = new XElement(node);
                        if (node.Name == A + "r") copy.Element(A + "t")!.Value = value[a..b];
                        result.Add(copy);
                    }
                    offset += value.Length;
                }
                // Every slice, partial or not, keeps the paragraph's endParaRPr.
                var endText = Xml.Element(A + "endParaRPr");
                if (endText != null) result.Add(new XElement(endText));
                return result;
            }
            public void Dispose()
            {
                // The marker font is disposed alongside the run fonts because the paragraph
                // created both.
                foreach (var font in fonts) font.Dispose();
                markerFont?.Dispose();
            }
        }
        private sealed partial class Flow : IDisposable
        {
            private readonly Paragraph[] paragraphs;
            /// <summary>
            /// index is the paragraph under the cursor and offset the first character of it not yet
            /// taken; Done holds once every paragraph is consumed.
            /// </summary>
            private int index;
            private int offset;
            internal bool Done => index == paragraphs.Length;
            internal Flow(XElement body, string part, XElement shape, PowerPointTextFlow owner)
            {
                var paragraphs = new List<Paragraph>();
                try
                {
                    foreach (var paragraph in body.Elements(A + "p")) paragraphs.Add(new Paragraph(paragraph, body, part, shape, owner));
                    this.paragraphs = paragraphs.ToArray();
                    var sequence = new NumberSequence();
                    // Numbering is assigned only after every paragraph is built, in document
                    // order, from one shared sequence.
                    foreach (var paragraph in this.paragraphs) paragraph.Numbering = sequence.Next(paragraph.Xml, paragraph.Styles);
                }
                catch
                {
                    // Paragraphs built before a failure are disposed here, because the array that
                    // Dispose walks may never have been assigned.
                    foreach (var paragraph in paragraphs) paragraph.Dispose();
                    throw;
                }
            }
            /// <summary>
            /// Gives the height of just the next atom after the cursor, the smallest piece Take can
            /// place. For a paragraph with no atoms, the empty range is measured.
            /// </summary>
            internal double MinimumHeight(double width)
            {
                if (Done) return 0;
                var paragraph = paragraphs[index];
                var end = paragraph.Atoms.Where(a => a.End > offset).Select(a => a.End).DefaultIfEmpty(paragraph.Text.Length).First();
                return paragraph.Height(offset, end, width);
            }
            /// <summary>
            /// complete measures everything still untaken, counting the current paragraph from the
            /// cursor and later ones in full.
            /// </summary>
            internal (double Minimum, double Complete) Heights(double width)
            {
                var minimum = MinimumHeight(width);
                double complete = 0;
                for (var i = index; i < paragraphs.Length; i++) complete += paragraphs[i].Height(i == index ? offset : 0, paragraphs[i].Text.Length, width);
                return (minimum, complete);
            }
            /// <summary>
            /// Fills up to height and advances the cursor. A paragraph that does not fit whole is
            /// cut at the longest atom prefix that fits, and the piece ends there. If not even one
            /// atom fits, nothing of it is taken and the result may be empty.
            /// </summary>
            internal (List<XElement> Paragraphs, double Height) Take(double width, double height)
            {
                var result = new List<XElement>();
                double used = 0;
                // First list number seen per list depth in this piece.
                var contactNumbers = new Dictionary<int, int>();
                while (!Done)
                {
                    var paragraph = paragraphs[index];
                    var end = paragraph.Text.Length;
                    var needed = paragraph.Height(offset, end, width);
                    if (used + needed > height)
                    {
                        // Binary search for the last atom boundary whose
                        // prefix still fits into the remaining height.
                        var candidates = paragraph.Atoms.Where(a => a.End > offset).Select(a => a.End).ToArray();
                        // The search relies on height never shrinking as end grows. low ends as
                        // the count of candidate ends whose prefix fits.
                        int low = 0, high = candidates.Length;
                        while (low < high)
                        {
                            var middle = (low + high) / 2;
                            if (used + paragraph.Height(offset, candidates[middle], width) <= height) low = middle + 1;
                            else high = middle;
                        }
                        if (low == 0) break;
                        end = candidates[low - 1];
                        var boundary = paragraph.Atoms.Where(a => a.End <= end).Select(a => a.End).DefaultIfEmpty(end).Last();
                        end = boundary;
                        needed = paragraph.Height(offset, end, width);
                    }
                    // Only a slice starting a paragraph gets a number. Later paragraphs of the
                    // same list in this piece reuse the first value recorded for its SerialId, so
                    // they share one startAt.
                    int? contactNumber = null;
                    if (offset == 0 && paragraph.Numbering is { } list)
                    {
                        if (!contactNumbers.TryGetValue(list.SerialId, out var candidate))
                        {
                            candidate = list.Value;
                            contactNumbers[list.SerialId] = candidate;
                        }
                        contactNumber = candidate;
                    }
                    result.Add(paragraph.Slice(offset, end, contactNumber));
                    used += needed;
                    // A whole paragraph moves the cursor to the next one. A partial one records
                    // the cut as offset and ends this piece.
                    if (end == paragraph.Text.Length) { index++; offset = 0; }
                    else { offset = end; break; }
                }
                return (result, used);
            }
            public void Dispose()
            {
                // Each paragraph disposes its own run and marker fonts.
                foreach (var paragraph in paragraphs) paragraph.Dispose();
            }
        }
    }
}
