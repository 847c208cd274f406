/*
 * Checks and converts per-page text positioning data for transfer. PageViewport.Validate checks a
 * normalized crop rectangle and its pixel size, and turns them into an integer pixel origin and
 * scale. PageTransferTextLine.From copies a TextLine into the transfer record and then runs
 * Validate on it. Validate enforces limits on each line and on the whole array. Rotated validates
 * the array first, then maps the bounds of every line and glyph through
 * CopiedPageEditing.DisplayBounds for the given rotation.
 */
using System.Text;
using System.Text.Json.Serialization;

namespace JalriZa.Core;

public record PageViewport(double X, double Y, double Width, double Height, int PixelWidth, int PixelHeight)
{
    public (int X, int Y, int Width, int Height) Validate()
    {
        // Summing the four values rejects NaN or infinity in any one of them, since either carries
        // through the sum. The 1.000001 limit leaves a little rounding slack at the right and
        // bottom edges.
        if (!double.IsFinite(X + Y + Width + Height) || X < 0 || Y < 0 || Width <= 0 || Height <= 0 ||
            X + Width > 1.000001 || Y + Height > 1.000001 || PixelWidth < 1 || PixelHeight < 1 ||
            PixelWidth > 2048 || PixelHeight > 2048)
            throw new InvalidDataException("預覽範圍或尺寸無效。");
        // Scale is pixels per whole normalized page. For example, Width 0.5 with PixelWidth 1000
        // gives sx 2000, and X 0.25 gives origin 500. The returned Width and Height therefore hold
        // the rounded scales, not the viewport's pixel size.
        double sx = PixelWidth / Width, sy = PixelHeight / Height;
        // With X and Y at most about 1, this cap keeps every rounded value well inside int range.
        if (sx > 100_000_000 || sy > 100_000_000) throw new InvalidDataException("預覽倍率超過上限。");
        return ((int)Math.Round(X * sx), (int)Math.Round(Y * sy), (int)Math.Round(sx), (int)Math.Round(sy));
    }
}

public sealed record PageTransferTextLine(
    string Id, string Text, PageTransferBounds Bounds, PageTransferGlyph[] Glyphs,
    bool Estimated = false, int Offset = 0,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? FieldLabel = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] double? Confidence = null)
{
    public static PageTransferTextLine From(TextLine line)
    {
        // Nulls are rejected here, before any glyph or bounds is dereferenced during the copy.
        if (line is null || line.Bounds is null || line.Glyphs is null ||
            line.Glyphs.Any(g => g is null || g.Bounds is null))
            throw new InvalidDataException("頁面文字定位資料不完整。");
        var value = new PageTransferTextLine(
            line.Id, line.Text, PageTransferBounds.From(line.Bounds),
            line.Glyphs.Select(g => new PageTransferGlyph(g.Start, g.Length, PageTransferBounds.From(g.Bounds))).ToArray(),
            line.Estimated, line.Offset, line.FieldLabel, line.Confidence);
        // A single converted line passes through the same checks as a full array.
        Validate([value]);
        return value;
    }

    public static void Validate(PageTransferTextLine[]? lines)
    {
        // A null array counts as no lines, and Rotated then returns null.
        if (lines is null) return;
        // The null check must run before the Id projection, which dereferences every element. Ids
        // must be unique under ordinal comparison.
        if (lines.Length > 20_000 || lines.Any(l => l is null) ||
            lines.Select(l => l.Id).Distinct(StringComparer.Ordinal).Count() != lines.Length)
            throw new InvalidDataException("頁面文字行數過多或識別重複。");
        long totalBytes = 0, totalGlyphs = 0;
        foreach (var line in lines)
        {
            // A position is a boundary unless it falls between a high and a low surrogate. For
            // "a😀" (length 3), 2 is not a boundary, but 1 and 3 are.
            bool Boundary(int n) => n == 0 || n == line.Text.Length || !char.IsLowSurrogate(line.Text[n]) ||
                !char.IsHighSurrogate(line.Text[n - 1]);
            if (string.IsNullOrEmpty(line.Id) || line.Id.Any(char.IsControl) || Encoding.UTF8.GetByteCount(line.Id) > 128 ||
                line.Text is null || Encoding.UTF8.GetByteCount(line.Text) > 65_536 ||
                line.Bounds?.Valid != true || line.Glyphs is null || line.Offset < 0 ||
                line.Offset > int.MaxValue - line.Text.Length || Encoding.UTF8.GetByteCount(line.FieldLabel ?? "") > 4096 ||
                line.Confidence is { } confidence && (!double.IsFinite(confidence) || confidence < 0 || confidence > 1))
                throw new InvalidDataException("頁面文字或定位資料超過支援範圍。");
            // These totals run across all lines, so the 4 MiB and 300,000-glyph caps apply to the
            // whole page.
            totalBytes += Encoding.UTF8.GetByteCount(line.Text) + Encoding.UTF8.GetByteCount(line.Id) +
                Encoding.UTF8.GetByteCount(line.FieldLabel ?? "");
            totalGlyphs += line.Glyphs.Length;
            if (totalBytes > 4_194_304 || totalGlyphs > 300_000)
                throw new InvalidDataException("頁面文字或定位資料超過支援範圍。");
            foreach (var g in line.Glyphs)
            {
                // Each glyph must cover a non-empty range inside Text, and both of its ends must
                // be surrogate boundaries. The length test subtracts rather than adds so that it
                // cannot overflow.
                if (g is null || g.Bounds?.Valid != true || g.Start < 0 || g.Start > line.Text.Length ||
                    g.Length <= 0 || g.Length > line.Text.Length - g.Start ||
                    !Boundary(g.Start) || !Boundary(g.Start + g.Length))
                    throw new InvalidDataException("頁面字元範圍或座標無效。");
            }
        }
    }

    public static PageTransferTextLine[]? Rotated(PageTransferTextLine[]? lines, int degrees,
        CancellationToken token = default)
    {
        Validate(lines);
        return lines?.Select(line =>
        {
            // ToArray forces evaluation, so cancellation is checked once per line while the call
            // is still running.
            token.ThrowIfCancellationRequested();
            return line with
            {
                Bounds = PageTransferBounds.From(CopiedPageEditing.DisplayBounds(line.Bounds, degrees)),
                Glyphs = line.Glyphs.Select(g => g with
                {
                    Bounds = PageTransferBounds.From(CopiedPageEditing.DisplayBounds(g.Bounds, degrees))
                }).ToArray()
            };
        }).ToArray();
    }
}
