using System;
using System.Collections.Generic;
using System.Linq;
using JalteRo.Core.Export;
using NetTopologySuite.Algorithm;
using NetTopologySuite.Geometries;
using NetTopologySuite.Index.Quadtree;
using NetTopologySuite.Index.Strtree;
using NetTopologySuite.Operation.Distance;

namespace JalteRo.Core.Denah;

// Cleans the drawn lot lines so points get shared: doubled stretches of overlapping lines are trimmed to one line,
// line ends near a road edge are pulled onto it, ends that stop just short of another line pick up that line's point
// (within a short slack), near-coincident ends merge into one node (preferring a node that lies on a road), short
// dangling spurs are dropped, straight runs through 2-way nodes are joined into one segment, and finally ends that
// stop just short of another line are moved onto it.
public static class LotLines
{
    static readonly GeometryFactory Gf = new(new PrecisionModel(), 0);

    private sealed class Seg
    {
        public Coordinate A, B;
        public Seg(Coordinate a, Coordinate b) { A = a; B = b; }
        public double Length => A.Distance(B);
        public Envelope Env => new(A, B);
        public Coordinate End(int e) => e == 0 ? A : B;
        public void SetEnd(int e, Coordinate c) { if (e == 0) A = c; else B = c; }
        public Coordinate At(double t) { double l = Length; return l < 1e-12 ? A.Copy() : new(A.X + (B.X - A.X) * t / l, A.Y + (B.Y - A.Y) * t / l); }
    }

    /// <summary>lines as point pairs; roadEdges the road edge paths. Returns cleaned lines in the same coordinate
    /// space.</summary>
    public static List<(XY, XY)> Clean(IEnumerable<(XY, XY)> lines,
        IReadOnlyList<IReadOnlyList<XY>> roadEdges, double snap)
    {
        var roads = new STRtree<LineString>();
        foreach (var path in roadEdges)
            if (path.Count >= 2)
            {
                var ls = Gf.CreateLineString(path.Select(p => new Coordinate(p.X, p.Y)).ToArray());
                roads.Insert(ls.EnvelopeInternal, ls);
            }

        var segs = lines.Select(l => new Seg(new Coordinate(l.Item1.X, l.Item1.Y), new Coordinate(l.Item2.X, l.Item2.Y)))
            .Where(s => s.Length > 1e-6).ToList();
        // The order matters. Overlaps are removed before snapping so doubled lines do not snap
        // onto each other. Merging follows snapping so the snapped ends coincide. Chain runs after
        // DropStubs so removed spurs no longer block straight runs.
        segs = Dedupe(segs, snap);
        SnapEnds(segs, roads, snap);
        segs = MergeEnds(segs, roads, snap);
        // The stub length never goes below 1, whatever snap is.
        segs = DropStubs(segs, roads, Math.Max(1, 3 * snap));
        segs = Chain(segs);
        Touch(segs);

        return segs.Select(s => (new XY(s.A.X, s.A.Y), new XY(s.B.X, s.B.Y))).ToList();
    }

    /// <summary>
    /// Rounds to a 1e-4 grid, so ends that differ by less than about 0.00005 share a key. Example:
    /// X = 1.23456 gives 12346.
    /// </summary>
    internal static (long, long) Cell(Coordinate c) => ((long)Math.Round(c.X * 10000), (long)Math.Round(c.Y * 10000));

    // A line whose end stops short of one OTHER line (within 0.05) gets its end moved onto it, so a drawn boundary
    // terminates on the boundary beside it. Road edges aren't touched here.
    private static void Touch(List<Seg> lines)
    {
        var index = new STRtree<Seg>();
        foreach (var s in lines) index.Insert(s.Env, s);
        foreach (var s in lines)
            for (int e = 0; e < 2; e++)
            {
                var p = s.End(e);
                var env = new Envelope(p);
                env.ExpandBy(0.05);
                var near = index.Query(env).Where(k => !ReferenceEquals(k, s) && DistSeg(p, k) <= 0.05).ToList();
                // An end that already sits on a line's endpoint is a proper junction and is left
                // unchanged.
                if (near.Count == 0 || near.Any(k => k.A.Distance(p) < 1e-6 || k.B.Distance(p) < 1e-6)) continue;
                // The line it meets: nearest wins; take the foot of the perpendicular, unless that would collapse the
                // line onto its other end.
                var ns = near.OrderBy(k => DistSeg(p, k)).First();
                var f = Project(p, ns);
                // Moving the end onto its opposite end would collapse the segment to zero length.
                if (f.Distance(s.End(1 - e)) <= 1e-6) continue;
                s.SetEnd(e, f);
            }
    }

    private static double Angle(Seg a, Seg b)
    {
        double t1 = Math.Atan2(a.B.Y - a.A.Y, a.B.X - a.A.X), t2 = Math.Atan2(b.B.Y - b.A.Y, b.B.X - b.A.X);
        // Taking the difference modulo 180 makes direction irrelevant, and min(d, 180-d) folds it
        // to 0..90. Example: 10° vs 185° gives 175, then 5.
        var d = Math.Abs(t1 - t2) * 180 / Math.PI % 180;
        return Math.Min(d, 180 - d);
    }

    private static double DistSeg(Coordinate p, Seg s) => DistanceComputer.PointToSegment(p, s.A, s.B);

    /// <summary>the foot of the perpendicular from p onto s, clamped to the ends.</summary>
    private static Coordinate Project(Coordinate p, Seg s)
    {
        double dx = s.B.X - s.A.X, dy = s.B.Y - s.A.Y, l2 = dx * dx + dy * dy;
        // t is the fraction along s, clamped to 0..1. A degenerate s yields its A end.
        double t = l2 < 1e-18 ? 0 : Math.Max(0, Math.Min(1, ((p.X - s.A.X) * dx + (p.Y - s.A.Y) * dy) / l2));
        return new(s.A.X + t * dx, s.A.Y + t * dy);
    }

    /// <summary>Longest first: every stretch of a segment that an already kept line runs alongside (within 3° and
    /// tol) is cut away, so doubled lines render once. A segment left whole is kept as is; otherwise its remaining
    /// pieces longer than tol are kept.</summary>
    private static List<Seg> Dedupe(List<Seg> segs, double tol)
    {
        var kept = new List<Seg>();
        var index = new Quadtree<Seg>();
        foreach (var s in segs.OrderByDescending(x => x.Length))
        {
            // Safe division: Clean already filtered out lengths of 1e-6 or less.
            double len = s.Length, ux = (s.B.X - s.A.X) / len, uy = (s.B.Y - s.A.Y) / len;
            var free = new List<(double, double)> { (0, len) };
            var env = s.Env;
            env.ExpandBy(tol);
            foreach (var o in index.Query(env))
            {
                // The quadtree query may return candidates whose envelopes do not actually
                // intersect, so the check is repeated.
                if (!o.Env.Intersects(env) || Angle(s, o) > 3) continue;
                // the other line in s's frame: along (ta, tb) and across (na, nb)
                double ta = (o.A.X - s.A.X) * ux + (o.A.Y - s.A.Y) * uy;
                double tb = (o.B.X - s.A.X) * ux + (o.B.Y - s.A.Y) * uy;
                double na = (o.A.Y - s.A.Y) * ux - (o.A.X - s.A.X) * uy;
                double nb = (o.B.Y - s.A.Y) * ux - (o.B.X - s.A.X) * uy;
                if (Math.Abs(tb - ta) < 1e-9) continue;
                double lo = Math.Min(ta, tb), hi = Math.Max(ta, tb);
                if (Math.Abs(nb - na) > 1e-9)
                {
                    // These are the along-offsets where o crosses the band of width ±tol around
                    // s's line. Clipping [lo, hi] to them keeps only the stretch of o that lies
                    // inside the band.
                    double t1 = ta + (-tol - na) * (tb - ta) / (nb - na);
                    double t2 = ta + (tol - na) * (tb - ta) / (nb - na);
                    lo = Math.Max(lo, Math.Min(t1, t2));
                    hi = Math.Min(hi, Math.Max(t1, t2));
                }
                else if (Math.Abs(na) > tol) continue;
                if (hi - lo < 1e-6) continue;
                var next = new List<(double, double)>();
                foreach (var (f0, f1) in free)
                {
                    if (hi <= f0 || lo >= f1) next.Add((f0, f1));
                    else
                    {
                        if (lo > f0) next.Add((f0, lo));
                        if (hi < f1) next.Add((hi, f1));
                    }
                }
                free = next;
            }
            // Exact comparison is intended: free stays (0, len) untouched unless some overlap cut
            // it. A kept whole segment retains the original coordinates instead of recomputed
            // ones.
            bool whole = free.Count == 1 && free[0].Item1 == 0 && free[0].Item2 == len;
            foreach (var (f0, f1) in free)
            {
                // Leftover slivers no longer than tol are discarded. Whole segments are exempt, so
                // short originals survive.
                if (!whole && f1 - f0 <= tol) continue;
                var piece = whole ? s : new Seg(s.At(f0), s.At(f1));
                kept.Add(piece);
                index.Insert(piece.Env, piece);
            }
        }
        return kept;
    }

    /// <summary>Each end within tol of a road edge moves onto the nearest road. Otherwise, unless it already lies on
    /// another line, it moves to the nearest line within tol: onto the crossing point when the two meet at more than
    /// 10°, onto that line's nearer end when they run (nearly) parallel, else onto the foot of the perpendicular.</summary>
    private static void SnapEnds(List<Seg> segs, STRtree<LineString> roads, double tol)
    {
        var index = new STRtree<Seg>();
        foreach (var s in segs)
        {
            var env = s.Env;
            // Index envelopes are padded by 3*tol. The query box only grows by tol, so this is
            // looser than needed but never misses a neighbour.
            env.ExpandBy(3 * tol);
            index.Insert(env, s);
        }
        foreach (var s in segs)
            for (int e = 0; e < 2; e++)
            {
                var p = s.End(e);
                var env = new Envelope(p);
                env.ExpandBy(tol);
                var pt = Gf.CreatePoint(p);
                var road = roads.Query(env).Select(r => (line: r, dist: r.Distance(pt)))
                    .Where(x => x.dist <= tol).OrderBy(x => x.dist).FirstOrDefault();
                if (road.line != null)
                {
                    // DistanceOp.NearestPoints returns the point on the first geometry (the road)
                    // at index 0.
                    if (road.dist > 1e-9) s.SetEnd(e, DistanceOp.NearestPoints(road.line, pt)[0]);
                    continue;
                }
                var near = index.Query(env).Where(k => !ReferenceEquals(k, s)).ToList();
                // An end that already touches another line is left alone, so existing junctions
                // are not disturbed.
                if (near.Any(k => DistSeg(p, k) < 1e-6)) continue;
                var hit = near.Select(k => (seg: k, dist: DistSeg(p, k)))
                    .Where(x => x.dist <= tol).OrderBy(x => x.dist).FirstOrDefault();
                if (hit.seg == null) continue;
                var m = hit.seg;
                Coordinate? to = null;
                if (Angle(s, m) > 10)
                {
                    var x = Cross(s.A, s.B, m.A, m.B);
                    // The crossing must lie on m and within 2*tol of the end. Otherwise it falls
                    // back to the perpendicular foot below.
                    if (x != null && x.Distance(p) <= 2 * tol && DistSeg(x, m) < 1e-6) to = x;
                }
                if (to == null)
                {
                    if (Angle(s, m) <= 10)
                    {
                        var c = m.A.Distance(p) <= m.B.Distance(p) ? m.A : m.B;
                        // Near-parallel lines snap only to an endpoint of m, never midway along
                        // it, so collinear lines join end to end.
                        if (c.Distance(p) > tol) continue;
                        to = c.Copy();
                    }
                    else to = Project(p, m);
                }
                // Skipped when the move would give the segment zero length.
                if (to.Distance(s.End(1 - e)) > 1e-6) s.SetEnd(e, to);
            }
    }

    /// <summary>where the infinite line through a,b meets segment c,d; null when parallel or off the segment.</summary>
    private static Coordinate? Cross(Coordinate a, Coordinate b, Coordinate c, Coordinate d)
    {
        double rx = b.X - a.X, ry = b.Y - a.Y, sx = d.X - c.X, sy = d.Y - c.Y;
        double den = rx * sy - ry * sx;
        // Parallel or degenerate lines have no single crossing.
        if (Math.Abs(den) < 1e-12) return null;
        double u = ((c.X - a.X) * ry - (c.Y - a.Y) * rx) / den;
        if (u < -1e-9 || u > 1 + 1e-9) return null;
        return new(c.X + u * sx, c.Y + u * sy);
    }

    /// <summary>Ends closer than tol are joined into one node (transitively). A node moves to the first of its ends
    /// that lies on a road, else to its most common position. Segments that collapse are dropped.</summary>
    private static List<Seg> MergeEnds(List<Seg> segs, STRtree<LineString> roads, double tol)
    {
        var pts = new List<(Seg seg, int end)>();
        foreach (var s in segs)
        {
            pts.Add((s, 0));
            pts.Add((s, 1));
        }
        var parent = Enumerable.Range(0, pts.Count).ToArray();

        int Find(int i)
        {
            while (parent[i] != i)
            {
                // Path halving keeps the union-find trees shallow.
                parent[i] = parent[parent[i]];
                i = parent[i];
            }
            return i;
        }

        (long, long) Bucket(Coordinate c) => ((long)Math.Floor(c.X / tol), (long)Math.Floor(c.Y / tol));

        bool OnRoad(Coordinate c)
        {
            var env = new Envelope(c);
            env.ExpandBy(1e-4);
            var pt = Gf.CreatePoint(c);
            return roads.Query(env).Any(r => r.Distance(pt) < 1e-4);
        }

        Coordinate EndAt(int i) => pts[i].seg.End(pts[i].end);

        var grid = new Dictionary<(long, long), List<int>>();
        for (int i = 0; i < pts.Count; i++)
        {
            var c = EndAt(i);
            var (bx, by) = Bucket(c);
            for (long dx = -1; dx <= 1; dx++)
                for (long dy = -1; dy <= 1; dy++)
                    if (grid.TryGetValue((bx + dx, by + dy), out var cell))
                        foreach (var j in cell)
                            if (EndAt(j).Distance(c) < tol) parent[Find(i)] = Find(j);
            if (!grid.TryGetValue((bx, by), out var own)) grid[(bx, by)] = own = new List<int>();
            own.Add(i);
        }

        foreach (var grp in Enumerable.Range(0, pts.Count).GroupBy(Find))
        {
            var members = grp.Select(EndAt).ToList();
            // The group already shares one position, so nothing moves.
            if (members.All(m => m.Equals2D(members[0]))) continue;
            var target = members.FirstOrDefault(OnRoad)
                ?? members.GroupBy(m => (m.X, m.Y)).OrderByDescending(g => g.Count()).First().First();
            foreach (var i in grp) pts[i].seg.SetEnd(pts[i].end, target.Copy());
        }
        // Both ends of a short segment can merge into the same node, leaving zero length.
        return segs.Where(s => s.Length > 1e-6).ToList();
    }

    /// <summary>Up to three passes: a segment shorter than stub is dropped when one of its ends touches neither
    /// another segment nor a road edge.</summary>
    private static List<Seg> DropStubs(List<Seg> segs, STRtree<LineString> roads, double stub)
    {
        // Removing a spur can expose another one behind it, so up to three passes peel nested
        // stubs. The loop stops early once a pass removes nothing.
        for (int pass = 0; pass < 3; pass++)
        {
            var index = new STRtree<Seg>();
            foreach (var s in segs) index.Insert(s.Env, s);

            bool StandsAlone(Seg s, Coordinate p)
            {
                var env = new Envelope(p);
                env.ExpandBy(1e-4);
                if (index.Query(env).Any(k => !ReferenceEquals(k, s) && DistSeg(p, k) < 1e-4)) return false;
                var pt = Gf.CreatePoint(p);
                return !roads.Query(env).Any(r => r.Distance(pt) < 1e-4);
            }

            bool Spur(Seg s) => s.Length < stub && (StandsAlone(s, s.A) || StandsAlone(s, s.B));

            var kept = segs.Where(s => !Spur(s)).ToList();
            if (kept.Count == segs.Count) break;
            segs = kept;
        }
        return segs;
    }

    /// <summary>Join runs of segments whose ends meet exactly and continue within 1° of straight, then collapse each
    /// run into spans, starting a new span wherever a waypoint would leave the straight span by more than 0.02.</summary>
    static List<Seg> Chain(List<Seg> segs)
    {
        // direction the segment points away from end cj
        double Away(int ci, int cj) { var e0 = segs[ci].End(cj); var e1 = segs[ci].End(1 - cj); return Math.Atan2(e1.Y - e0.Y, e1.X - e0.X); }

        // ends grouped by rounded coordinate; within a group the most nearly opposite strokes are paired
        var byV = new Dictionary<(long, long), List<(int, int)>>();
        for (int i = 0; i < segs.Count; i++)
            for (int e = 0; e < 2; e++)
            {
                var key = Cell(segs[i].End(e));
                if (!byV.TryGetValue(key, out var list)) byV[key] = list = new List<(int, int)>();
                list.Add((i, e));
            }
        var pair = new Dictionary<(int, int), (int, int)>();
        foreach (var grp in byV.Values)
        {
            if (grp.Count < 2) continue;
            var cand = new List<(double dev, int a, int b)>();
            for (int x = 0; x < grp.Count; x++)
                for (int y = x + 1; y < grp.Count; y++)
                {
                    // Both ends of one segment can land in the same cell when it is shorter than
                    // about 1e-4; it must not pair with itself.
                    if (grp[x].Item1 == grp[y].Item1) continue;
                    // Taking the difference mod 360 and then the distance from 180 measures how
                    // far the two strokes are from being exact continuations. Example: 179.5° and
                    // -0.3° give 179.8, so dev is 0.2.
                    double b2 = Math.Abs(Away(grp[x].Item1, grp[x].Item2) - Away(grp[y].Item1, grp[y].Item2)) * 180 / Math.PI % 360;
                    double dev = Math.Abs(180 - b2);
                    if (dev < 1) cand.Add((dev, x, y));
                }
            var used = new HashSet<int>();
            // Pairs are taken greedily by smallest deviation, so at a crossing each stroke pairs
            // with its straightest partner at most once.
            foreach (var (_, x, y) in cand.OrderBy(p => p.dev))
            {
                if (used.Contains(x) || used.Contains(y)) continue;
                used.Add(x); used.Add(y);
                pair[grp[x]] = grp[y]; pair[grp[y]] = grp[x];
            }
        }


        var outSegs = new List<Seg>();
        var done = new bool[segs.Count];
        for (int start = 0; start < segs.Count; start++)
        {
            if (done[start]) continue;
            // head back to the run's start
            int at = start, entry = 0, guard = 0;
            // The guard stops the backward walk after segs.Count steps, so a closed ring of paired
            // strokes cannot loop forever. Stopping at start also ends the walk when a ring
            // returns to where it began.
            while (guard++ < segs.Count && pair.TryGetValue((at, entry), out var prev) && prev.Item1 != start) { at = prev.Item1; entry = 1 - prev.Item2; }
            // follow it forward, collecting the waypoints, marking every stroke consumed
            var chain = new List<Coordinate> { segs[at].End(entry) };
            while (true)
            {
                done[at] = true;
                chain.Add(segs[at].End(1 - entry));
                // Stopping at an already consumed stroke keeps a closed ring from being emitted
                // twice.
                if (!pair.TryGetValue((at, 1 - entry), out var nx) || done[nx.Item1]) break;
                at = nx.Item1; entry = nx.Item2;
            }
            // collapse along the waypoints, not the single end-to-end chord, so a run that bends at a node keeps
            // the bend
            int s2 = 0;
            for (int t = 2; t <= chain.Count; t++)
            {
                // At t == chain.Count this is forced false, so the last open span is always
                // flushed. A span is straight only while every waypoint between s2 and t lies
                // within 0.02 of the chord chain[s2]..chain[t].
                bool straight = t < chain.Count && Enumerable.Range(s2 + 1, t - s2 - 1)
                    .All(m => DistanceComputer.PointToSegment(chain[m], chain[s2], chain[t]) <= 0.02);
                if (!straight)
                {
                    var a = chain[s2]; var b = chain[t - 1];
                    if (a.Distance(b) > 1e-6) outSegs.Add(new(a.Copy(), b.Copy()));
                    // The new span starts at the last waypoint that fit, so consecutive output
                    // segments share that point exactly.
                    s2 = t - 1;
                }
            }
        }
        return outSegs;
    }
}
