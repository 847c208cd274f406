/*
 * Maps text in a slide preview back to exact source paragraph ranges, and rejects any step that
 * does not line up. BuildVerified plans the source again and checks the preview result against
 * that plan. It then checks each bound snapshot's glyphs against the rendered block inventory, and
 * uses Bind and ApplyVisibility to turn the native page text into entries carrying source keys and
 * visibility states. Match, Pick and Focus turn a page span, a rectangle or a source range into
 * glyph entries and pass them through Resolve or the same checks. Validate and ForOriginal tie the
 * map to specific source and preview bytes by hash.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using JalriZa.Core;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using System.Threading.Channels;

namespace JalriZa.Engine;

// 僅依目前會話重新切分的舊版預覽幾何，在算出文件中可寫的實際範圍後，
// 綁定到原生文件列舉出的文字；原始文件會先重新分析，合成圖會重新渲染並再次確認，
// 若中間任一步驟對應不足，該選取區就會被拒絕。不會從合成圖中讀文字，也不會將舊版
// 幾何當作重作憑證。
internal sealed class OfficeNativeSourceMap
{
    /// <summary>
    /// Holds the plan fingerprint after Build, or Recovery.Hash of the prepared source after
    /// ForOriginal; Validate compares it with a fresh hash of the source bytes.
    /// </summary>
    internal string SourceFingerprint { get; }
    internal string PreviewFingerprint { get; }
    internal IReadOnlyDictionary<int, OfficeNativeSourcePage> Pages { get; }
    internal IReadOnlyDictionary<string, TextUnit> Units { get; }

    internal OfficeNativeSourceMap(string source, string preview,
        Dictionary<int, OfficeNativeSourcePage> pages, Dictionary<string, TextUnit> units)
    {
        SourceFingerprint = source;
        PreviewFingerprint = preview;
        Pages = pages;
        Units = units;
    }

    /// <summary>
    /// Every mismatch in this class throws this exception, except visibility failures, which use
    /// Obscured.
    /// </summary>
    private static InvalidDataException Invalid() =>
        new("預覽選取與原文無法精確對應，請重新產生預覽或從原文清單處理。");

    /// <summary>
    /// Enumerates runes and drops whitespace, but offsets still advance in UTF-16 units. For "a b😀"
    /// the result is (0,1,"a"), (2,1,"b"), (3,2,"😀"). Callers compare the count of these entries
    /// with glyph and entry counts, so only non-whitespace scalars count.
    /// </summary>
    private static (int Offset, int Length, string Text)[] Scalars(string text)
    {
        int offset = 0;
        var values = new List<(int, int, string)>();
        foreach (var rune in text.EnumerateRunes())
        {
            string value = rune.ToString();
            if (!Rune.IsWhiteSpace(rune)) values.Add((offset, value.Length, value));
            offset += value.Length;
        }
        return [.. values];
    }

    /// <summary>
    /// Build keeps the map; ValidateVisual runs the same checks in visual-only mode and discards
    /// the map.
    /// </summary>
    internal static OfficeNativeSourceMap Build(OfficeDocumentPreviewResult result, byte[] source,
        CancellationToken token = default) =>
        BuildVerified(result, source, false, token);

    internal static void ValidateVisual(OfficeDocumentPreviewResult result, byte[] source,
        CancellationToken token = default) =>
        BuildVerified(result, source, true, token);

    private static OfficeNativeSourceMap BuildVerified(OfficeDocumentPreviewResult result,
        byte[] source, bool visualOnly, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // Works on a copy so that planning, extraction and per-slide preparation all read the same
        // bytes, even if the caller changes its array.
        source = (byte[])source.Clone();
        var plan = PowerPointDocumentPreview.Plan(source, token);
        // The preview data must hash to its fingerprint and the stored plan must equal the fresh
        // plan. Snapshot pages must be distinct and exactly the set of pages whose mode is
        // "hybrid".
        if (result.Fingerprint != Recovery.Hash(result.Data)
            || result.Plan.SourceFingerprint != plan.SourceFingerprint
            || result.Plan.Version != plan.Version || result.Plan.Width != plan.Width
            || result.Plan.Height != plan.Height
            || !((ReadOnlySpan<OfficeDocumentPreviewPage>)result.Plan.Pages).SequenceEqual(plan.Pages)
            || result.BoundSnapshots.Select(snapshot => snapshot.Page).Distinct().Count()
                != result.BoundSnapshots.Length
            || !result.BoundSnapshots.Select(snapshot => snapshot.Page).Order()
                .SequenceEqual(plan.Pages.Where(page => page.Mode == "hybrid")
                    .Select(page => page.Index).Order()))
        {
            throw Invalid();
        }
        Dictionary<string, TextUnit> units;
        // In visual-only mode, units come from the snapshots' own paragraphs instead of
        // extraction. A key seen twice must carry identical text, and ids are assigned in
        // insertion order from 0.
        if (visualOnly)
        {
            units = new Dictionary<string, TextUnit>(StringComparer.Ordinal);
            foreach (var paragraph in result.BoundSnapshots
                .SelectMany(snapshot => snapshot.Binding.Paragraphs))
            {
                if (units.TryGetValue(paragraph.SourceKey, out var existing))
                {
                    if (existing.Text != paragraph.SourceText) throw Invalid();
                }
                else
                {
                    // Caps the unit table at 20000 distinct keys.
                    if (units.Count >= 20000) throw Invalid();
                    units.Add(paragraph.SourceKey, new TextUnit(units.Count, paragraph.SourceKey,
                        paragraph.SourceText, false, null, null, paragraph.SourceKey));
                }
            }
        }
        else
        {
            // Without snapshots, no extraction is done. Otherwise units come from legacy
            // extraction keyed by SourceKey, and a repeated key makes ToDictionary throw.
            units = result.BoundSnapshots.Length == 0
                ? new Dictionary<string, TextUnit>()
                : new TextDocument(source, "pptx", TextExtractionVersion.Legacy).Units
                    .Where(unit => unit.SourceKey != null)
                    .ToDictionary(unit => unit.SourceKey!, StringComparer.Ordinal);
        }
        var pages = new Dictionary<int, OfficeNativeSourcePage>();
        int total = 0;
        foreach (var snapshot in result.BoundSnapshots)
        {
            token.ThrowIfCancellationRequested();
            var binding = snapshot.Binding;
            // Each binding must be version 1 and match the plan's fingerprint, slide index, part
            // and size. Its preview data must hash to its own fingerprint, and it must have as
            // many paragraphs as the freshly prepared slide.
            var slide = PowerPointHybridSlidePlan.Prepare(source, snapshot.Page, token);
            if (binding.Version != 1 || binding.SourceFingerprint != plan.SourceFingerprint
                || binding.SlideIndex != snapshot.Page
                || binding.Part != plan.Pages[snapshot.Page].Part
                || binding.Width != plan.Width || binding.Height != plan.Height
                || binding.PreviewFingerprint != Recovery.Hash(binding.Data)
                || binding.Paragraphs.Length != slide.Paragraphs.Length)
            {
                throw Invalid();
            }
            var inventory = Pdfium.ReadOfficePreviewTextBlocks(binding.Data,
                binding.PreviewFingerprint, token, false);
            var blocks = inventory.Blocks.ToDictionary(block => block.ID);
            // Records (block, glyph index) pairs already claimed on this slide, so no rendered
            // glyph backs two source characters.
            var seen = new HashSet<(int, int)>();
            if (inventory.Width != plan.Width || inventory.Height != plan.Height) throw Invalid();
            foreach (var (bound, expected) in binding.Paragraphs.Zip(slide.Paragraphs))
            {
                // Paragraph keys and texts must match the prepared slide in order. TouchedBlockIDs
                // must already be strictly ascending, because sorting the distinct ids has to
                // reproduce the list.
                if (bound.SourceKey != expected.SourceKey || bound.SourceText != expected.SourceText
                    || !bound.TouchedBlockIDs.SequenceEqual(bound.TouchedBlockIDs.Distinct().Order()))
                {
                    throw Invalid();
                }
                var scalars = Scalars(expected.SourceText);
                if (scalars.Length != bound.Glyphs.Length) throw Invalid();
                foreach (var (glyph, scalar) in bound.Glyphs.Zip(scalars))
                {
                    // Each bound glyph must sit at the next scalar's offset and length and name a
                    // touched block. It must be unclaimed so far and index inside that block.
                    if (glyph.SourceStart != scalar.Offset || glyph.SourceLength != scalar.Length
                        || !bound.TouchedBlockIDs.Contains(glyph.BlockID)
                        || !seen.Add((glyph.BlockID, glyph.GlyphIndex))
                        || !blocks.TryGetValue(glyph.BlockID, out var block)
                        || glyph.GlyphIndex < 0 || glyph.GlyphIndex >= block.Glyphs.Length)
                    {
                        throw Invalid();
                    }
                    var rendered = block.Glyphs[glyph.GlyphIndex];
                    // The rendered glyph's text must equal the scalar exactly, and its bounds must
                    // be identical with no tolerance.
                    if (block.Text.Substring(rendered.Start, rendered.Length) != scalar.Text
                        || rendered.Bounds != glyph.Bounds)
                    {
                        throw Invalid();
                    }
                }
            }
            // Binds the native text of the result's preview page to the checked paragraphs, then
            // attaches visibility states read from the binding's own preview data.
            var page = ApplyVisibility(
                Bind(Pdfium.OfficeNativeText(result.Data, result.Fingerprint, plan.Pages.Length,
                        snapshot.Page, plan.Width, plan.Height, token),
                    binding.Paragraphs, units, plan.Width, plan.Height, token),
                binding.Paragraphs,
                Pdfium.ReadOfficePreviewVisibility(binding.Data, binding.PreviewFingerprint, token));
            total += page.Text.Length;
            // Caps the combined page text of all slides at 2,000,000 characters.
            if (total > 2000000) throw Invalid();
            pages.Add(snapshot.Page, page);
        }
        return new OfficeNativeSourceMap(plan.SourceFingerprint, result.Fingerprint, pages, units);
    }

    // 有來源文字時，切片必須逐字相同。錨點仍要落在實際字元中心附近，避免文字相同卻
    // 跨圖塊時錯誤錨定。
    internal static OfficeNativeSourcePage Bind(TextLine[] lines,
        OfficeBoundParagraph[] paragraphs, IReadOnlyDictionary<string, TextUnit> units,
        double width, double height, CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        string pageText = OfficeRevisionSelection.PageText(lines);
        // The width and height sum must be finite and each dimension between 1 and 14400. Page
        // text is capped at 500000 characters, estimated lines are refused, and at most 20000
        // paragraphs with distinct keys are accepted.
        if (!double.IsFinite(width + height) || width is < 1 or > 14400 || height is < 1 or > 14400
            || pageText.Length > 500000 || lines.Any(line => line.Estimated)
            || paragraphs.Length > 20000
            || paragraphs.Select(paragraph => paragraph.SourceKey).Distinct(StringComparer.Ordinal).Count() != paragraphs.Length)
        {
            throw Invalid();
        }
        var glyphs = new List<(string Key, int Start, int Length, string Text, Box Bounds)>();
        var boundsBuckets = new Dictionary<(string Text, int X, int Y), List<int>>();
        foreach (var paragraph in paragraphs)
        {
            TextUnit? sourceUnit = null;
            // A non-empty paragraph must match its unit's text. An empty one skips the lookup,
            // yields no scalars and therefore must have no glyphs.
            if (paragraph.SourceText.Length != 0 && (!units.TryGetValue(paragraph.SourceKey, out sourceUnit)
                || sourceUnit.Text != paragraph.SourceText))
            {
                throw Invalid();
            }
            var scalars = Scalars(paragraph.SourceText);
            if (scalars.Length != paragraph.Glyphs.Length) throw Invalid();
            foreach (var (glyph, scalar) in paragraph.Glyphs.Zip(scalars))
            {
                if (glyph.SourceStart != scalar.Offset || glyph.SourceLength != scalar.Length
                    || !glyph.Bounds.Valid || glyphs.Count >= 500000)
                    throw Invalid();
                // Indexes source glyphs by (character, cell) so that each native glyph only
                // searches nine cells instead of every glyph.
                var bucket = Cell(glyph.Bounds);
                if (!boundsBuckets.TryGetValue((scalar.Text, bucket.X, bucket.Y), out var list))
                {
                    list = [];
                    boundsBuckets.Add((scalar.Text, bucket.X, bucket.Y), list);
                }
                // The stored value is the glyph's position in the list, which later serves as its
                // identity in consumed.
                list.Add(glyphs.Count);
                glyphs.Add((paragraph.SourceKey, scalar.Offset, scalar.Length, scalar.Text,
                    glyph.Bounds));
            }
        }
        // The tolerance shrinks as the dimension grows: with width 1000 it is 0.00001 + 0.00002 =
        // 0.00003. Size differences are allowed twice the position tolerance.
        double tolerance = 0.00001 + 0.02 / width;
        double verticalTolerance = 0.00001 + 0.02 / height;
        bool Same(Box a, Box b) =>
            Math.Abs(a.X - b.X) <= tolerance && Math.Abs(a.Y - b.Y) <= verticalTolerance
            && Math.Abs(a.Width - b.Width) <= 2 * tolerance
            && Math.Abs(a.Height - b.Height) <= 2 * verticalTolerance;
        var entries = new List<OfficeNativeSourceEntry>();
        var consumed = new HashSet<int>();
        // Entry offsets advance by each line's length plus one, so the second line starts at the
        // first line's length + 1.
        int pageOffset = 0;
        foreach (var line in lines)
        {
            var used = new HashSet<int>();
            foreach (var glyph in line.Glyphs)
            {
                token.ThrowIfCancellationRequested();
                // The range test is written as Start > Text.Length - Length so the sum Start +
                // Length can never overflow.
                if (!glyph.Bounds.Valid || glyph.Start < 0 || glyph.Length < 1
                    || glyph.Length > line.Text.Length
                    || glyph.Start > line.Text.Length - glyph.Length)
                {
                    throw Invalid();
                }
                string value = line.Text[glyph.Start..(glyph.Start + glyph.Length)];
                // Whitespace glyphs are skipped, mirroring Scalars, which never produces
                // whitespace source glyphs.
                if (value.EnumerateRunes().All(Rune.IsWhiteSpace)) continue;
                // A native glyph must be one scalar, and a line may not report two glyphs at the
                // same start.
                if (value.EnumerateRunes().Count() != 1 || !used.Add(glyph.Start)) throw Invalid();
                var cell = Cell(glyph.Bounds);
                int index = -1;
                // Checks the 3×3 neighbourhood of cells. A second candidate within tolerance is
                // ambiguous and rejects the page, so two identical characters can't be bound to
                // each other by guesswork.
                for (int dx = cell.X - 1; dx <= cell.X + 1; dx++)
                    for (int dy = cell.Y - 1; dy <= cell.Y + 1; dy++)
                    {
                        if (!boundsBuckets.TryGetValue((value, dx, dy), out var candidates)) continue;
                        foreach (int candidate in candidates)
                        {
                            if (!Same(glyphs[candidate].Bounds, glyph.Bounds)) continue;
                            if (index >= 0) throw Invalid();
                            index = candidate;
                        }
                    }
                // A native glyph with no source counterpart stays unmapped. The completeness check
                // below still requires every source glyph to be claimed.
                if (index < 0) continue;
                // Two native glyphs claiming the same source glyph reject the page.
                if (!consumed.Add(index)) throw Invalid();
                var match = glyphs[index];
                // Entries start as "unchanged"; ApplyVisibility then replaces the state with the
                // proof's state.
                entries.Add(new OfficeNativeSourceEntry(pageOffset + glyph.Start, glyph.Length,
                    match.Key, match.Start, match.Length, glyph.Bounds, "unchanged"));
            }
            pageOffset += line.Text.Length + 1;
        }
        // Every source glyph must have been found in the native text; any leftover means the
        // binding is incomplete.
        if (consumed.Count != glyphs.Count) throw Invalid();
        var ordered = entries.OrderBy(entry => entry.Offset).ToArray();
        return new(pageText, ordered, lines);
    }

    // 發現被其他物件覆蓋的文字時，維持唯讀：合成圖是另一種渲染結果，而且
    // 來源含式編輯始終是由原文來路辨識出來的
    private static InvalidDataException Obscured() =>
        new("所選文字被其他物件覆蓋，或尚無法確認畫面中的文字；請從原文清單處理。");

    // 把已經做完與原文來路綁定處理的 preview 編號，對應到含式證明裡具備覆蓋性質的畫面中心點。
    // 不會重置已綁定的選取區，也不會把不同來路的編號互相配對；覆蓋率低或綁定失敗一律視為錯誤
    internal static OfficeNativeSourcePage ApplyVisibility(OfficeNativeSourcePage page,
        OfficeBoundParagraph[] paragraphs, OfficePreviewVisibility proof)
    {
        // Proof glyphs are keyed by (block, glyph index), so a duplicated proof glyph makes
        // ToDictionary throw. A duplicate (key, start) makes states.Add throw too.
        var byKey = proof.Glyphs.ToDictionary(g => (g.BlockID, g.GlyphIndex));
        var states = new Dictionary<(string Key, int Start), string>();
        foreach (var paragraph in paragraphs)
        foreach (var glyph in paragraph.Glyphs)
        {
            // Each source glyph needs a proof entry with one of the four known states; any other
            // state string is rejected.
            if (!byKey.TryGetValue((glyph.BlockID, glyph.GlyphIndex), out var hit)
                || hit.State is not ("unchanged" or "covered" or "changed" or "unverified"))
            {
                throw Invalid();
            }
            states.Add((paragraph.SourceKey, glyph.SourceStart), hit.State);
        }
        // Bind produced exactly one entry per source glyph, so the state count must equal the
        // entry count. Each entry must also find its own state.
        if (states.Count != page.Entries.Length) throw Invalid();
        return page with
        {
            Entries = [.. page.Entries.Select(entry => entry with
            {
                Visibility = states.TryGetValue((entry.SourceKey, entry.SourceStart), out var state)
                    ? state : throw Invalid()
            })]
        };
    }

    // 直接用已驗證過的原始 glyph 合併好的版面來建構 source，不必再做一次「綁定」
    internal OfficeNativeSourceMap ForOriginal(byte[] source, PowerPointFieldPrepared prepared,
        CancellationToken token = default)
    {
        // Validates the prepared snapshot against the source. The prepared data must hash to this
        // map's source fingerprint before a new map is built from it.
        token.ThrowIfCancellationRequested();
        prepared.Snapshot.Validate(source, token);
        if (SourceFingerprint != Recovery.Hash(prepared.Data)) throw Invalid();
        // Extracts again with the field-aware version and requires exactly the same keys, ids and
        // texts as the bound units, so entries still point at valid ranges.
        var original = new TextDocument(source, "pptx",
                TextExtractionVersion.PowerPointFieldsV1).Units
            .Where(unit => unit.SourceKey != null).ToArray();
        if (original.Length != Units.Count || original.Any(unit =>
            !Units.TryGetValue(unit.SourceKey!, out var bound) || unit.Id != bound.Id
            || unit.Text != bound.Text))
        {
            throw Invalid();
        }
        // The new map takes the current source's hash and keeps the preview fingerprint. Its
        // dictionaries are new, but the page and unit objects are shared with this map.
        return new OfficeNativeSourceMap(Recovery.Hash(source), PreviewFingerprint,
            Pages.ToDictionary(page => page.Key, page => page.Value),
            Units.ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal));
    }

    internal void Validate(byte[] source, byte[] preview, CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        if (Recovery.Hash(source) != SourceFingerprint
            || Recovery.Hash(preview) != PreviewFingerprint) throw Invalid();
    }

    // StringInfo 會把「普通假名＋組合式濁點」視為一個 token。選取區的邊界必須落在原文
    // 自己報告的完整資產界線上
    private static bool Complete(string text, int start, int length)
    {
        // Accepts lengths from 1 to 4800 inside the text, checked without overflow. Both ends must
        // be text-element boundaries: for "か" followed by a combining mark and "x", the boundaries
        // are {0, 2, 3}, so a range starting at 1 is refused.
        if (start < 0 || length is < 1 or > 4800 || length > text.Length
            || start > text.Length - length) return false;
        var boundaries = StringInfo.ParseCombiningCharacters(text).ToHashSet();
        // Adds the end of the text so that a range reaching the last character counts as complete.
        boundaries.Add(text.Length);
        return boundaries.Contains(start) && boundaries.Contains(start + length);
    }

    internal OfficeRevisionMatch Match(OfficeRevisionSpan span, CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        if (!Pages.TryGetValue(span.Page, out var page)
            || !Complete(page.Text, span.Offset, span.Length)) throw Invalid();
        // Takes only entries lying wholly inside the span. Their count must equal the span's
        // non-whitespace scalars, so every visible character in the span must map to the source.
        var matched = page.Entries
            .Where(entry => entry.Offset >= span.Offset
                && entry.Offset + entry.Length <= span.Offset + span.Length).ToArray();
        if (matched.Length != Scalars(page.Text.Substring(span.Offset, span.Length)).Length)
            throw Invalid();
        return Resolve(matched);
    }

    private OfficeRevisionMatch Resolve(OfficeNativeSourceEntry[] entries)
    {
        // Entries must be non-empty, at most 4800, all from one known unit and at distinct source
        // starts. Structural failures are checked before visibility.
        if (entries.Length == 0 || entries.Length > 4800
            || entries.Select(entry => entry.SourceKey).Distinct(StringComparer.Ordinal).Count() != 1
            || !Units.TryGetValue(entries[0].SourceKey, out var unit)
            || entries.Select(entry => entry.SourceStart).Distinct().Count() != entries.Length)
        {
            throw Invalid();
        }
        // Any covered, changed or unverified glyph makes the selection read-only through Obscured
        // rather than Invalid.
        if (entries.Any(entry => entry.Visibility != "unchanged")) throw Obscured();
        // Spans from the smallest start to the largest end. Entries at source 3, 4 and 6 (length 1
        // each) give offset 3 and length 4. If position 5 is not whitespace, that range has 4
        // scalars instead of 3, and the gap is rejected.
        int offset = entries.Min(entry => entry.SourceStart);
        int length = entries.Max(entry => entry.SourceStart + entry.SourceLength) - offset;
        if (!Complete(unit.Text, offset, length)
            || Scalars(unit.Text.Substring(offset, length)).Length != entries.Length)
        {
            throw Invalid();
        }
        return new(unit.Id, offset, length);
    }

    // 光格抗鋸齒不會進入選取區。邊界必須落在原文的完整使用者可見資產上，否則拒絕，
    // 來源端的備援做法仍可安全使用。
    internal (OfficeRevisionMatch Match, Box[] Bounds, string Text) Pick(int page, Box area,
        CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        // Selects glyphs whose centre lies inside the area, with edges inclusive, in line order.
        if (!area.Valid || !Pages.TryGetValue(page, out var bound)) throw Invalid();
        var byOffset = bound.Entries.ToDictionary(entry => entry.Offset);
        var entries = new List<OfficeNativeSourceEntry>();
        int offset = 0;
        foreach (var line in bound.Lines)
        {
            foreach (var glyph in line.Glyphs)
            {
                token.ThrowIfCancellationRequested();
                double x = glyph.Bounds.X + glyph.Bounds.Width / 2;
                double y = glyph.Bounds.Y + glyph.Bounds.Height / 2;
                if (x < area.X || x > area.X + area.Width || y < area.Y
                    || y > area.Y + area.Height)
                {
                    continue;
                }
                if (line.Text.Substring(glyph.Start, glyph.Length).EnumerateRunes()
                    .All(Rune.IsWhiteSpace))
                {
                    continue;
                }
                // Page offsets are rebuilt with the same line length + 1 step used by Bind, so the
                // entry must exist at that offset with the glyph's length.
                var key = offset + glyph.Start;
                if (!byOffset.TryGetValue(key, out var entry)
                    || entry.Length != glyph.Length) throw Invalid();
                // 被覆蓋的文字不納入選取區。
                if (entry.Visibility == "covered") continue;
                // Changed or unverified entries are kept here, so Resolve rejects them as
                // obscured. An empty selection fails in Resolve before entries[0] is read.
                entries.Add(entry);
            }
            offset += line.Text.Length + 1;
        }
        var match = Resolve(entries.ToArray());
        var unit = Units[entries[0].SourceKey];
        // The returned text is cut from the source unit, not from the preview page.
        return (match, entries.Select(entry => entry.Bounds).ToArray(),
            unit.Text.Substring(match.Offset, match.Length));
    }

    internal Box[] Focus(int page, string key, int start, int length,
        CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        // The source range must lie on text-element boundaries of the unit before its entries on
        // this page are collected in source order.
        if (!Pages.TryGetValue(page, out var bound) || !Units.TryGetValue(key, out var unit)
            || !Complete(unit.Text, start, length)) throw Invalid();
        var matched = bound.Entries
            .Where(entry => entry.SourceKey == key && entry.SourceStart >= start
                && entry.SourceStart + entry.SourceLength <= start + length)
            .OrderBy(entry => entry.SourceStart).ToArray();
        // Every non-whitespace scalar in the range must have an entry on this page; otherwise the
        // range is not fully shown there.
        if (matched.Length == 0 || matched.Length
            != Scalars(unit.Text.Substring(start, length)).Length)
        {
            throw Invalid();
        }
        if (matched.Any(entry => entry.Visibility != "unchanged")) throw Obscured();
        return matched.Select(entry => entry.Bounds).ToArray();
    }


    // 以字元中心點乘 32 後取整分桶；取整可能使同一字元落入相鄰格子，
    // 因此配對時會一併檢查相鄰的桶。
    internal static (int X, int Y) Cell(Box b) =>
        ((int)Math.Floor((b.X + b.Width / 2) * 32), (int)Math.Floor((b.Y + b.Height / 2) * 32));
}
