/*
 * Checks that a markup quadrilateral of four (x,y) points matches its bounding rectangle, is
 * strictly convex and is not too thin. It also computes the segment along which a markup stroke is
 * drawn. The records hold result counts and per-id changes whose before and after states may each
 * be null.
 */
using System.Security.Cryptography;

namespace JalriZa.Core;

public sealed record PdfMarkupReport(
    int Pages,
    int Added,
    int Retained,
    int? SourceChanged = null,
    int? SourceRemoved = null,
    string? SourceProof = null,
    int? Replies = null);

public sealed record PdfMarkupResult(string Path, PdfMarkupReport Report);

public static class PdfMarkupGeometry
{
    /// <summary>
    /// Returns the smaller perpendicular distance between the 0–2 and 4–6 edges. rect must give
    /// minX, minY, maxX and maxY of the points to within 1e-5.
    /// </summary>
    public static double Validate(double[] q, double[] rect)
    {
        if (q.Length != 8 || q.Any(n => !double.IsFinite(n) || Math.Abs(n) > 1e9))
            throw Invalid();

        var bounds = (new[] { q[0], q[2], q[4], q[6] }.Min(), new[] { q[1], q[3], q[5], q[7] }.Min(),
            new[] { q[0], q[2], q[4], q[6] }.Max(), new[] { q[1], q[3], q[5], q[7] }.Max());

        if (new[] { bounds.Item1, bounds.Item2, bounds.Item3, bounds.Item4 }
            .Where((v, i) => Math.Abs(v - rect[i]) > .00001d).Any())
            throw Invalid();

        // Visits the points in order 0,1,3,2 (array offsets 0,2,6,4). Every turn must have the
        // same nonzero cross-product sign, which rejects self-crossing or collinear shapes.
        var c = new[] { 0, 2, 6, 4 };
        var d = 0d;
        for (var i = 0; i < 4; i++)
        {
            var a = c[i];
            var b = c[(i + 1) % 4];
            var next = c[(i + 2) % 4];
            var cross = (q[b] - q[a]) * (q[next + 1] - q[b + 1])
                      - (q[b + 1] - q[a + 1]) * (q[next] - q[b]);
            if (Math.Abs(cross) < 1e-8 || d != 0 && Math.Sign(cross) != d)
                throw Invalid();
            d = Math.Sign(cross);
        }

        var area = new[]
        {
            Dist(q, 0, 4, 6), Dist(q, 2, 4, 6), Dist(q, 4, 0, 2), Dist(q, 6, 0, 2)
        }.Min();
        if (area < .01d)
            throw Invalid();
        return area;
    }

    private static InvalidDataException Invalid() =>
        new("批註四邊形無效或與範圍不符。");

    /// <summary>
    /// Perpendicular distance from point p to the line through a and b: the cross product divided
    /// by the length of a–b.
    /// </summary>
    private static double Dist(double[] q, int p, int a, int b)
    {
        var bx = q[b] - q[a];
        var by = q[b + 1] - q[a + 1];
        return Math.Abs(bx * (q[p + 1] - q[a + 1]) - by * (q[p] - q[a]))
               / Math.Sqrt(bx * bx + by * by);
    }

    public static double[] Stroke(PdfMarkupItem item)
    {
        var p = item.Points;
        // A strikeout joins the midpoints of the 0–4 and 2–6 sides.
        if (item.Kind == "strikeout")
            return [(p[0] + p[4]) / 2, (p[1] + p[5]) / 2, (p[2] + p[6]) / 2, (p[3] + p[7]) / 2];
        var dx = p[6] - p[4];
        var dy = p[7] - p[5];
        var len = Math.Sqrt(dx * dx + dy * dy);
        var ux = -dy / len;
        var uy = dx / len;
        // Turns the normal toward the 0–2 edge. For example, with 4–6 from (0,0) to (10,0), 0–2 at
        // y=5 and width 2, the result is [0,1,10,1].
        if (ux * (p[0] + p[2] - p[4] - p[6]) + uy * (p[1] + p[3] - p[5] - p[7]) < 0)
        {
            ux = -ux;
            uy = -uy;
        }
        var offset = item.Width / 2;
        return [
            p[4] + ux * offset, p[5] + uy * offset,
            p[6] + ux * offset, p[7] + uy * offset
        ];
    }
}

public sealed record PdfMarkupChange(
    string Id,
    PdfMarkupItem? Before,
    PdfMarkupItem? After,
    PdfSourceAnnotationEdit? BeforeSource = null,
    PdfSourceAnnotationEdit? AfterSource = null);

public sealed record PdfMarkupEdit(PdfMarkupChange[] Changes);
