/*
 * Pairs each character glyph in a marked Office preview with the matching glyph in the original
 * preview, using equal text and nearly equal bounds. It then ties each proof paragraph's
 * non-whitespace characters to original block glyphs through the paint color of their marked
 * counterparts. MatchGeometry buckets original characters by text and grid cell, then looks up
 * each marked character in neighbouring cells and requires a strict one-to-one pairing. Bind reads
 * both PDFs through Pdfium and hands the two inventories to BindInventories. BindInventories
 * validates fingerprints, versions and glyph ranges before matching, and any mismatch throws the
 * proof's Invalid exception instead of returning a partial result.
 */
namespace JalriZa.Engine;

using System.Text;
using JalriZa.Core;

internal static class OfficeParagraphBinding
{
    /// <summary>
    /// Both constants are compared against bounds scaled by page width or height. Under Tolerance,
    /// centers differ by at most .02 + .02/2 = .03, which is less than one Grid step of .05, so a
    /// true partner always lies in the same or an adjacent cell.
    /// </summary>
    private const double Tolerance = .02, Grid = .05;

    internal static int[] MatchGeometry(
        (string Text, Box Bounds)[] left,
        (string Text, Box Bounds)[] right,
        double width,
        double height,
        CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        // Rejects unequal counts, more than 500,000 characters, non-finite sizes or sizes outside
        // 1 to 14,400, invalid bounds, and null or empty text.
        if (left.Length != right.Length || left.Length > 500_000 ||
            !double.IsFinite(width) || width is < 1 or > 14_400 ||
            !double.IsFinite(height) || height is < 1 or > 14_400 ||
            left.Concat(right).Any(c => !c.Bounds.Valid || c.Text is not { Length: > 0 }))
            throw PowerPointParagraphProof.Invalid();
        // Maps a box's scaled center to a grid cell; for example, a center X of .5 with width 100
        // gives floor(.5 * 100 / .05) = 1000.
        static (long, long) Cell(Box b, double width, double height) => (
            (long)Math.Floor((b.X + b.Width / 2) * width / Grid),
            (long)Math.Floor((b.Y + b.Height / 2) * height / Grid));
        // All four edges must agree within Tolerance once scaled, so a shifted or resized glyph is
        // not treated as the same glyph.
        static bool Near(Box a, Box b, double width, double height) =>
            Math.Abs(a.X - b.X) * width < Tolerance && Math.Abs(a.Y - b.Y) * height < Tolerance &&
            Math.Abs(a.Width - b.Width) * width < Tolerance && Math.Abs(a.Height - b.Height) * height < Tolerance;
        // Because text is part of the key, only characters with identical text compete for a
        // match; each bucket lists original indices in ascending order.
        var inventory = new Dictionary<(string Text, long X, long Y), List<int>>();
        for (int index = 0; index < left.Length; index++)
        {
            var cell = Cell(left[index].Bounds, width, height);
            var key = (left[index].Text, cell.Item1, cell.Item2);
            if (!inventory.TryGetValue(key, out var bucket)) inventory.Add(key, bucket = []);
            bucket.Add(index);
        }
        var used = new HashSet<int>();
        var result = new int[right.Length];
        for (int index = 0; index < right.Length; index++)
        {
            token.ThrowIfCancellationRequested();
            var cell = Cell(right[index].Bounds, width, height);
            int match = -1;
            // Searches the 3x3 block of cells around the marked character, because a near partner
            // can sit across a cell boundary.
            for (long dx = -1; dx <= 1; dx++)
                for (long dy = -1; dy <= 1; dy++)
                {
                    if (!inventory.TryGetValue((right[index].Text, cell.Item1 + dx, cell.Item2 + dy), out var bucket))
                        continue;
                    foreach (int candidate in bucket)
                        if (Near(left[candidate].Bounds, right[index].Bounds, width, height))
                        {
                            // Two near candidates make the pairing ambiguous, so the call fails
                            // rather than picking one, even if one of them is already used.
                            if (match >= 0) throw PowerPointParagraphProof.Invalid();
                            match = candidate;
                        }
                }
            // A marked character with no partner, or whose partner was already taken, breaks the
            // one-to-one pairing.
            if (match < 0 || !used.Add(match)) throw PowerPointParagraphProof.Invalid();
            result[index] = match;
        }
        if (used.Count != left.Length) throw PowerPointParagraphProof.Invalid();
        // result[i] is the original index paired with marked character i, and each original index
        // appears only once.
        return result;
    }

    internal static OfficeParagraphBindingResult Bind(
        PowerPointParagraphProofData proof,
        string layerFingerprint,
        byte[] originalPDF,
        byte[] markedPDF,
        CancellationToken token = default)
    {
        // BindInventories requires the original read to report version 1 and the marked read, made
        // with the extra flag, to report version 2.
        var original = Pdfium.ReadOfficePreviewTextBlocks(originalPDF, Recovery.Hash(originalPDF), token);
        var marked = Pdfium.ReadOfficePreviewTextBlocks(markedPDF, Recovery.Hash(markedPDF), token, true);
        return BindInventories(proof, layerFingerprint, original, marked, token);
    }

    internal static OfficeParagraphBindingResult BindInventories(
        PowerPointParagraphProofData proof,
        string layerFingerprint,
        OfficePreviewTextInventory original,
        OfficePreviewTextInventory marked,
        CancellationToken token = default)
    {
        // Flattens the blocks into one array in block-then-glyph order, keeping each glyph's
        // position within its block and the paint color at the same position when colors exist.
        static Character[] Characters(OfficePreviewTextInventory inventory) => inventory.Blocks
            .SelectMany(block => block.Glyphs.Select((glyph, index) => new Character(
                block.Text.Substring(glyph.Start, glyph.Length), block.ID, index, glyph.Bounds,
                block.PaintColors?[index])))
            .ToArray();
        token.ThrowIfCancellationRequested();
        // The proof must belong to this layer, its data must still hash to its fingerprint, and
        // both inventories must share page dimensions.
        if (proof.LayerFingerprint != layerFingerprint ||
            Recovery.Hash(proof.Data) != proof.Fingerprint ||
            original.Version != 1 || marked.Version != 2 ||
            original.Width != marked.Width || original.Height != marked.Height ||
            proof.Paragraphs.Length > 20_000)
            throw PowerPointParagraphProof.Invalid();
        foreach (var inventory in new[] { original, marked })
            foreach (var block in inventory.Blocks)
            {
                // Marked blocks need exactly one paint color per glyph, and a null color array
                // also fails this test; original blocks may omit colors.
                if (block.PaintColors?.Length != block.Glyphs.Length &&
                    inventory.Version == 2)
                    throw PowerPointParagraphProof.Invalid();
                // The range test uses subtraction so that Start + Length cannot overflow; each
                // glyph must cover at least one char inside the block text.
                if (block.Glyphs.Any(g => !g.Bounds.Valid || g.Start < 0 || g.Length < 1 ||
                    g.Start > block.Text.Length - g.Length))
                    throw PowerPointParagraphProof.Invalid();
            }
        var left = Characters(original);
        var right = Characters(marked);
        if (left.Length != right.Length || left.Length > 500_000) throw PowerPointParagraphProof.Invalid();
        // Paint color is the only link from a marked glyph back to its paragraph, so each
        // paragraph's color must be unique; source keys must be unique too.
        if (proof.Paragraphs.Select(p => p.Color).Distinct().Count() != proof.Paragraphs.Length)
            throw PowerPointParagraphProof.Invalid();
        var expected = proof.Paragraphs.ToDictionary(p => p.Color);
        if (expected.Count != proof.Paragraphs.Length ||
            proof.Paragraphs.Select(p => p.Origin.SourceKey).Distinct().Count() != proof.Paragraphs.Length)
            throw PowerPointParagraphProof.Invalid();
        // Each list collects original characters in marked order, paired with the marked text,
        // which is compared later.
        var matchedOriginals = proof.Paragraphs.ToDictionary(p => p.Color, _ => new List<(Character, string)>());
        var order = MatchGeometry(
            left.Select(c => (c.Text, c.Bounds)).ToArray(),
            right.Select(c => (c.Text, c.Bounds)).ToArray(),
            original.Width, original.Height, token);
        for (int index = 0; index < right.Length; index++)
        {
            var markedCharacter = right[index];
            // Every marked character must carry a color that belongs to some proof paragraph;
            // otherwise the binding is rejected.
            if (markedCharacter.Color is not { } color || !expected.ContainsKey(color))
                throw PowerPointParagraphProof.Invalid();
            matchedOriginals[color].Add((left[order[index]], markedCharacter.Text));
        }
        var output = new List<OfficeBoundParagraph>();
        foreach (var expectedParagraph in proof.Paragraphs)
        {
            token.ThrowIfCancellationRequested();
            var origin = expectedParagraph.Origin;
            // The prefix is included so that the matched glyph count covers it as well.
            var source = origin.AddedPrefix + origin.SourceText;
            var translated = new List<(string Text, int Start, int Length)>();
            int current = 0;
            // Offsets are UTF-16 positions and whitespace runes are skipped; for example, "A B"
            // yields ("A",0,1) and ("B",2,1), and a surrogate-pair rune has Length 2.
            foreach (var rune in source.EnumerateRunes())
            {
                string text = rune.ToString();
                if (!Rune.IsWhiteSpace(rune)) translated.Add((text, current, text.Length));
                current += text.Length;
            }
            var matched = matchedOriginals[expectedParagraph.Color];
            // The paragraph's marked glyphs must equal its non-whitespace runes one for one, in
            // the same order.
            if (matched.Count != translated.Count) throw PowerPointParagraphProof.Invalid();
            var glyphs = new List<OfficeBoundGlyph>();
            for (int index = 0; index < translated.Count; index++)
            {
                var glyph = translated[index];
                var (character, text) = matched[index];
                if (glyph.Text != text) throw PowerPointParagraphProof.Invalid();
                // Prefix glyphs are checked but not emitted, and later offsets are shifted into
                // SourceText; with a prefix of length 2, start 3 becomes 1.
                if (glyph.Start >= origin.AddedPrefix.Length)
                    glyphs.Add(new(
                        glyph.Start - origin.AddedPrefix.Length, glyph.Length,
                        character.BlockID, character.Index, character.Bounds));
            }
            // Block IDs come from all matched glyphs, prefix glyphs included, without duplicates
            // and in ascending order.
            output.Add(new(origin.SourceKey, origin.SourceText, [.. glyphs],
                [.. matched.Select(v => v.Item1.BlockID).Distinct().Order()]));
        }
        return new(layerFingerprint, original.Fingerprint, marked.Fingerprint, [.. output]);
    }

    /// <summary>
    /// Index is the glyph's position within its block; Color stays null for blocks without paint
    /// colors.
    /// </summary>
    private sealed record Character(
        string Text, int BlockID, int Index, Box Bounds, uint? Color);
}
