using System;
using System.Collections.Generic;
using System.Linq;
using JalteRo.Core.Export;
using NetTopologySuite.Geometries;
using NetTopologySuite.Operation.Buffer;
using NetTopologySuite.Operation.Union;
using NetTopologySuite.Simplify;

namespace JalteRo.Core.Annotation;

/// <summary>
/// Pure annotation geometry: the closed region around the drawn content, the spreading of points
/// along a closed run, and the x-shifts that place regions side by side.
/// </summary>
public static class AnnotationPlan
{
    // --- closed region around the content ---------------------------------------------------------

    private static readonly GeometryFactory Gf = new();

    /// <summary>The closed outline around the given shapes and areas, grown by at least half a unit of margin.</summary>
    public static List<XY> Region(IEnumerable<IReadOnlyList<XY>> shapes, IEnumerable<IReadOnlyList<XY>> areas,
        double margin)
    {
        // Margins below half a unit are raised to 0.5, so every shape is grown at least that much
        // and single points still become areas.
        margin = Math.Max(margin, 0.5);
        // Three segments per quadrant keep the round caps coarse; the later simplify step smooths
        // the outline anyway.
        BufferParameters cheap = new() { QuadrantSegments = 3 };
        List<Geometry> blobs = new();
        foreach (IReadOnlyList<XY> s in shapes.Where(s => s.Count > 0))
            blobs.Add((s.Count == 1
                    ? Gf.CreatePoint(new Coordinate(s[0].X, s[0].Y))
                    : (Geometry)Gf.CreateLineString(s.Select(p => new Coordinate(p.X, p.Y)).ToArray()))
                .Buffer(margin, cheap));
        foreach (IReadOnlyList<XY> a in areas.Where(a => a.Count >= 3))
        {
            List<Coordinate> ring = a.Select(p => new Coordinate(p.X, p.Y)).ToList();
            // Polygon rings must end on their first point, so an open ring is closed here; an
            // already closed one is left as is.
            if (!ring[0].Equals2D(ring[^1])) ring.Add(ring[0]);
            Polygon poly = Gf.CreatePolygon(ring.ToArray());
            // An invalid polygon, such as a self-crossing one, is rebuilt with a zero buffer
            // before growing, so the union below does not fail on it.
            blobs.Add((poly.IsValid ? poly : poly.Buffer(0)).Buffer(margin, cheap));
        }

        // With no usable shapes or areas the region is empty rather than an error.
        if (blobs.Count == 0) return [];
        Geometry merged = UnaryUnionOp.Union(blobs);

        // Close the shape: grow then shrink by 2, 4 and 8 margins until a single polygon remains;
        // failing that, the convex hull is taken.
        Polygon? closed = null;
        foreach (double k in new[] { 2.0, 4, 8 })
        {
            // Growing then shrinking by the same amount fills gaps narrower than about twice k
            // margins while keeping the outer edge near where it was.
            Geometry g = merged.Buffer(k * margin, cheap).Buffer(-k * margin, cheap);
            // Lines and points that come out of the buffer are ignored; only polygon parts count
            // towards the single-part test.
            List<Polygon> parts = [.. Enumerable.Range(0, g.NumGeometries).Select(g.GetGeometryN).OfType<Polygon>()];
            if (parts.Count == 1)
            {
                closed = parts[0];
                break;
            }
        }

        // Reached only when even 8 margins leave several parts or none.
        closed ??= (Polygon)merged.ConvexHull();

        // Only the outer ring is kept, simplified to a fifth of the margin.
        Polygon raw = Gf.CreatePolygon((LinearRing)closed.ExteriorRing.Copy());
        // The tolerance scales with the margin, e.g. margin 2 gives 0.4; if the result is not a
        // polygon the unsimplified ring is used.
        Polygon poly2 = (TopologyPreservingSimplifier.Simplify(raw, margin / 5) as Polygon) ?? raw;
        Coordinate[] ring2 = poly2.ExteriorRing.Coordinates;
        // The closing point repeats the first, so it is dropped and the caller gets each corner
        // once.
        return ring2.Take(ring2.Length - 1).Select(c => new XY(c.X, c.Y)).ToList();
    }

    // --- spread along a closed run ----------------------------------------------------------------

    /// <summary>
    /// Positions on a closed run of the given <paramref name="length"/>. <paramref name="wanted"/> are the
    /// desired offsets; neighbours keep at least <paramref name="spacing"/> apart and every point moves as
    /// little as possible. The chain starts after the widest gap between the wanted offsets.
    /// </summary>
    public static List<double> Spread(IReadOnlyList<double> wanted, double length, double spacing)
    {
        int n = wanted.Count;
        if (n == 0) return [];
        // The spacing is capped at what fits on the run.
        spacing = Math.Min(spacing, length / n);
        List<int> order = Enumerable.Range(0, n).OrderBy(i => wanted[i]).ToList();
        int startK = 0;
        double best = -1;
        for (int k = 0; k < n; k++)
        {
            double a = wanted[order[k]];
            // The last gap wraps around: from the largest offset to the smallest plus the run
            // length.
            double b = k + 1 < n ? wanted[order[k + 1]] : wanted[order[0]] + length;
            if (b - a > best)
            {
                best = b - a;
                // The chain starts just after the widest gap, so the wrap-around seam falls where
                // points are least crowded.
                startK = (k + 1) % n;
            }
        }

        double origin = wanted[order[startK]];
        List<int> targets = Enumerable.Range(0, n).Select(k => order[(startK + k) % n]).ToList();
        // Offsets are taken relative to the origin and brought into [0, length); the double modulo
        // keeps negative values positive.
        List<double> d = targets.Select(i => ((wanted[i] - origin) % length + length) % length).ToList();
        // Pooling: where the chain bunches it keeps the mean position; those are the positions that
        // move the least.
        List<(double Total, int Size)> blocks = [];
        for (int k = 0; k < n; k++)
        {
            // Subtracting k spacings turns the spacing rule into a non-decreasing sequence, which
            // pooling of adjacent blocks can then solve.
            blocks.Add((d[k] - k * spacing, 1));
            // Adjacent blocks whose means are out of order are merged until the means rise again;
            // each block then sits at its mean.
            while (blocks.Count > 1 && blocks[^2].Total / blocks[^2].Size > blocks[^1].Total / blocks[^1].Size)
            {
                (double t, int s) = blocks[^1];
                blocks.RemoveAt(blocks.Count - 1);
                blocks[^1] = (blocks[^1].Total + t, blocks[^1].Size + s);
            }
        }

        double[] result = new double[n];
        int p = 0;
        foreach ((double total, int size) in blocks)
            for (int q = 0; q < size; q++)
            {
                // The spacing is added back and the origin restored, wrapped into [0, length), and
                // stored at the point's original index.
                result[targets[p]] = ((total / size + p * spacing + origin) % length + length) % length;
                p++;
            }

        return [.. result];
    }

    // --- placing regions side by side -------------------------------------------------------------

    /// <summary>
    /// The x-shifts that place the regions one after another from <paramref name="startX"/>, each
    /// <paramref name="gap"/> apart.
    /// </summary>
    public static List<double> ShiftsX(IReadOnlyList<(double Min, double Max)> regions, double startX, double gap)
    {
        List<double> shifts = [];
        double back = startX;
        foreach ((double min, double max) in regions)
        {
            double sh = back - min; // the left edge of this region lands on x = back
            shifts.Add(sh);
            // The next region begins one gap past this region's shifted right edge.
            back = max + sh + gap;
        }

        return shifts;
    }

    /// <summary>
    /// A point's key, rounded to hundredths, so the same point from two sources matches.
    /// </summary>
    public static (long, long) Key(XY p) => ((long)Math.Round(p.X * 100), (long)Math.Round(p.Y * 100));
}
