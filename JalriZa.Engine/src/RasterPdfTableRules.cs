/*
 * Finds table ruling lines in a page image. The Raster overload converts BGRA to grayscale and
 * calls the byte overload. That overload scans rows and columns for long dark runs, chains runs on
 * adjacent lines into thin bands, keeps bands that meet a band of the other direction and turns
 * them into normalized rules. The rules are split into connected candidates, and only the ones
 * PdfTableGrid.Extract accepts as a grid are returned.
 */
using JalriZa.Core;

namespace JalriZa.Engine;

/// <summary>Detects closed axis-aligned scanned-table rules without guessing how disjoint bands become cells.</summary>
public static class RasterPdfTableRules
{
    /// <summary>
    /// First and Last are the scan lines a band covers across its direction; Start and End are its
    /// pixel range along it.
    /// </summary>
    private sealed record Band(int First, int Last, int Start, int End)
    {
        /// <summary>
        /// Midline of the band, for example First 99 and Last 100 give 99.5.
        /// </summary>
        public double Position => (First + Last) / 2.0;
    }

    public static (PdfTableRule[] Verticals, PdfTableRule[] Horizontals) Detect(Raster image, CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        if (image == null || image.Width is < 32 or > 4096 || image.Height is < 32 or > 4096 || image.Bgra == null ||
            image.Bgra.Length != image.Width * image.Height * 4)
            throw new InvalidDataException("無法讀取掃描表格影像。");
        var gray = new byte[image.Width * image.Height];
        for (var i = 0; i < gray.Length; i++)
        {
            if (i % 4096 == 0) token.ThrowIfCancellationRequested();
            var p = i * 4;
            // The weights 29, 150 and 77 sum to 256, so dividing by 256 yields a 0–255 luminance,
            // and the +128 rounds it.
            var lum = (image.Bgra[p] * 29 + image.Bgra[p + 1] * 150 + image.Bgra[p + 2] * 77 + 128) / 256;
            // Composite over white so transparent antialiasing does not create false dark lines.
            gray[i] = (byte)((lum * image.Bgra[p + 3] + 255 * (255 - image.Bgra[p + 3]) + 127) / 255);
        }
        return Detect(gray, image.Width, image.Height, token);
    }

    public static (PdfTableRule[] Verticals, PdfTableRule[] Horizontals) Detect(byte[] gray, int width, int height,
        CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        if (width is < 32 or > 4096 || height is < 32 or > 4096 || gray == null ||
            gray.Length != width * height)
            throw new InvalidDataException("掃描表格影像尺寸無效，請使用32至4096像素的灰階頁面。");
        // Expected largest rule thickness in pixels: the shorter side divided by 150, clamped to
        // 3–12, so a 1200×1800 page gives 8.
        var thickness = Math.Max(3, Math.Min(12, Math.Min(width, height) / 150));
        var horizontalBands = Bands(true);
        var verticalBands = Bands(false);
        if (horizontalBands.Count + verticalBands.Count > 4096) throw new InvalidDataException("掃描表格格線過多，請縮小辨識範圍。");
        // Connected drops bands that touch no crossing band. Bands are never extended or joined here.
        List<Band> Connected(List<Band> bands, List<Band> cross) => bands
            .Where(m => cross.Any(n => n.Position >= m.Start - 1 && n.Position <= m.End + 1 && m.Position >= n.Start - 1 && m.Position <= n.End + 1))
            .ToList();
        var hBands = Connected(horizontalBands, verticalBands);
        var vBands = Connected(verticalBands, horizontalBands);
        var verticals = Rules(hBands, vBands, height, width);
        var horizontals = Rules(vBands, hBands, width, height);
        // Each connected candidate is kept only if it forms a closed grid; candidates whose bounds
        // lie inside another closed candidate are dropped.
        var closed = new List<(PdfTableRule[] Verticals, PdfTableRule[] Horizontals, Box Bounds)>();
        foreach ((PdfTableRule[] Verticals, PdfTableRule[] Horizontals) candidate in PdfTableCandidates.ConnectedRules(verticals, horizontals, token))
        {
            token.ThrowIfCancellationRequested();
            try
            {
                var probe = PdfTableGrid.Extract("0".PadRight(64, '0'), 0, candidate.Verticals,
                    candidate.Horizontals, Array.Empty<PdfTableFragment>(), 0, .0005, token);
                var bounds = Box.Union(probe.Sources.Select(s => new Box(s.Bounds[0], s.Bounds[1], s.Bounds[2], s.Bounds[3])));
                closed.Add((candidate.Verticals, candidate.Horizontals, bounds));
            }
            catch (OperationCanceledException) { throw; }
            catch (InvalidDataException) { } // Incomplete antialiased mosaics are skipped deterministically.
        }
        var selected = Enumerable.Range(0, closed.Count)
            .Where(i => !Enumerable.Range(0, closed.Count).Any(j => i != j && closed[j].Bounds.Contains(closed[i].Bounds)))
            .ToArray();
        return (selected.SelectMany(i => closed[i].Verticals).ToArray(),
            selected.SelectMany(i => closed[i].Horizontals).ToArray());

        // Tracks dark runs across consecutive rows (horizontal) or columns. A band is emitted once
        // no run continues it, and only if it spans at most thickness scan lines, which drops dark
        // areas thicker than a rule.
        List<Band> Bands(bool horizontal)
        {
            var axis = horizontal ? width : height;
            var other = horizontal ? height : width;
            // Runs shorter than 1/40 of the scan length, and never shorter than 12 pixels, are
            // ignored; at width 1200 the minimum is 30.
            var minLength = Math.Max(12, axis / 40);
            var spans = 0;
            var active = new List<Band>();
            var output = new List<Band>();
            for (var position = 0; position < other; position++)
            {
                token.ThrowIfCancellationRequested();
                var local = new List<(int Start, int End)>();
                var start = -1;
                // Running to axis inclusive treats the position past the edge as light, which
                // closes a run that reaches the border.
                for (var i = 0; i <= axis; i++)
                {
                    var dark = i < axis && gray[horizontal ? position * width + i : i * width + position] < 180;
                    if (dark) { if (start < 0) start = i; continue; }
                    if (start >= 0)
                    {
                        if (i - start >= minLength) { local.Add((start, i - 1)); spans++; }
                        start = -1;
                    }
                }
                // spans counts every kept run across all scan lines so far, not just this one.
                if (spans > 250000) throw new InvalidDataException("掃描表格紋理過多，請縮小辨識範圍。");
                var survived = new List<Band>();
                var continued = new HashSet<int>();
                foreach (var span in local)
                {
                    var matches = Enumerable.Range(0, active.Count)
                        .Where(i => Math.Abs(active[i].Start - span.Start) <= thickness &&
                            Math.Abs(active[i].End - span.End) <= thickness).ToArray();
                    // A run extends a band only when exactly one band from the previous line
                    // matches both ends within thickness and no earlier run took it; otherwise it
                    // starts a new band, so a single skipped scan line ends a band.
                    if (matches.Length == 1 && continued.Add(matches[0]))
                    {
                        var a = active[matches[0]];
                        survived.Add(a with { Last = position, Start = Math.Min(a.Start, span.Start),
                            End = Math.Max(a.End, span.End) });
                    }
                    else survived.Add(new Band(position, position, span.Start, span.End));
                }
                for (var i = 0; i < active.Count; i++)
                    if (!continued.Contains(i) && active[i].Last - active[i].First + 1 <= thickness) output.Add(active[i]);
                if (output.Count + survived.Count > 8192) throw new InvalidDataException("掃描表格格線過多，請縮小辨識範圍。");
                active = survived;
            }
            output.AddRange(active.Where(b => b.Last - b.First + 1 <= thickness));
            return output;
        }

        PdfTableRule[] Rules(List<Band> bands, List<Band> cross, int axis, int length)
        {
            token.ThrowIfCancellationRequested();
            // Snaps an endpoint to a crossing band's midline when exactly one crossing band covers
            // this band's midline and sits near the pixel. The band may overshoot that crossing
            // band by up to thickness pixels and stop short of it by at most 1. In any other case
            // the raw pixel index is kept.
            double Boundary(Band b, int pixel, bool start)
            {
                var ends = cross.Where(c => c.Start - 1 <= b.Position && c.End + 1 >= b.Position &&
                    pixel >= c.First - (start ? thickness : 1) && pixel <= c.Last + (start ? 1 : thickness)).ToArray();
                return ends.Length == 1 ? ends[0].Position : pixel;
            }
            return bands.Select(b =>
            {
                token.ThrowIfCancellationRequested();
                // Adding 0.5 moves pixel indices to pixel centers before dividing by the image
                // size: a position of 99.5 over 1000 pixels gives 0.1.
                return new PdfTableRule((b.Position + .5) / axis, (Boundary(b, b.Start, true) + .5) / length, (Boundary(b, b.End, false) + .5) / length);
            }).ToArray();
        }
    }
}
