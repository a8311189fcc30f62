using System;
using System.Collections.Generic;
using System.Linq;
using NetTopologySuite.Geometries;
using NetTopologySuite.Index.Strtree;
using NetTopologySuite.LinearReferencing;
using NetTopologySuite.Operation.Distance;
using NetTopologySuite.Operation.OverlayNG;
using NetTopologySuite.Operation.Polygonize;
using JalteRo.Core.Export;

namespace JalteRo.Core.Denah
{
    // Sel tertutup yang dibentuk garis batas-persil dan tepi jalan. Satu sel yang
    // mencakup 2+ teks persil = persil yang belum terbagi; sel itu dibagi dengan
    // garis yang sejajar atau tegak lurus tepi jalan terdekat.
    public static class LotCells
    {
        private static readonly GeometryFactory Gf = new GeometryFactory(new PrecisionModel(), 0);
        private const double Gap = 1.0;
        private const double Block = 800.0; // sel yang lebih luas dari ini tidak dibagi

        // Kunci berdasarkan referensi, bukan geometri: dua poligon berbentuk sama
        // tetap dibedakan.
        private sealed class RefEq : IEqualityComparer<Polygon>
        {
            public bool Equals(Polygon a, Polygon b) => ReferenceEquals(a, b);
            public int GetHashCode(Polygon p) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(p);
        }

        private sealed class Net
        {
            public readonly List<(Coordinate A, Coordinate B)> LotPieces = new List<(Coordinate, Coordinate)>();
            public readonly HashSet<(long, long)> Loose = new HashSet<(long, long)>();
            public readonly STRtree<Polygon> Cells = new STRtree<Polygon>();
            public readonly Dictionary<Polygon, List<PointText>> In = new Dictionary<Polygon, List<PointText>>(new RefEq());

            // Sel terkecil yang memuat titik ini.
            public Polygon CellAt(Coordinate c)
            {
                var p = Gf.CreatePoint(c);
                return Cells.Query(new Envelope(c))
                    .Where(f => f.Contains(p))
                    .OrderBy(f => f.Area)
                    .FirstOrDefault();
            }

            /// <summary>
            /// Returns 0 for a null cell or a cell holding no text, so callers can pass CellAt's
            /// result straight in even when the point lies outside every cell.
            /// </summary>
            public int Count(Polygon f) =>
                f != null && In.TryGetValue(f, out var t) ? t.Count : 0;
        }

        /// <summary>
        /// Keys a segment by its midpoint doubled and scaled by 50, i.e. rounded to 0.01 units, so
        /// the key ignores direction: (0,0)-(2,0) and (2,0)-(0,0) both give (100, 0). Two different
        /// segments sharing a midpoint collide.
        /// </summary>
        static (long, long) Key(Coordinate a, Coordinate b) =>
            ((long)Math.Round((a.X + b.X) * 50.0), (long)Math.Round((a.Y + b.Y) * 50.0));

        // Garis → graf → dipolygonkan. Teks di luar semua sel diabaikan; cabang
        // buntu dan garis-jembatan dicatat sebagai "loose".
        static Net Build(List<(XY A, XY B)> lines, IReadOnlyList<IReadOnlyList<XY>> roadEdges, IReadOnlyList<PointText> texts)
        {
            var net = new Net();

            var road = roadEdges.Where(r => r.Count >= 2)
                .Select(r => Gf.CreateLineString(r.Select(p => new Coordinate(p.X, p.Y)).ToArray()))
                .ToList();
            var blue = lines
                .Select(l => Gf.CreateLineString(new[] { new Coordinate(l.A.X, l.A.Y), new Coordinate(l.B.X, l.B.Y) }))
                .ToList();
            var all = road.Concat(blue).ToList();

            // Sambung tiap ujung bebas ke garis lain terdekat (paling jauh 1 m)
            // secara geometris.
            var tree = new STRtree<int>();
            for (int i = 0; i < all.Count; i++) tree.Insert(all[i].EnvelopeInternal, i);
            var bridges = new List<Geometry>();
            for (int i = 0; i < all.Count; i++)
            {
                if (all[i].IsClosed) continue;
                foreach (var end in new[] { all[i].StartPoint, all[i].EndPoint })
                {
                    var q = end.EnvelopeInternal; q.ExpandBy(Gap);
                    var near = tree.Query(q).Where(j => j != i)
                        .Select(j => (j, g: all[j].Distance(end))).OrderBy(x => x.Item2).FirstOrDefault();
                    // Only ends lying more than 0.001 and at most 1.0 from another line get a
                    // bridge; an end already touching (distance about 0) needs none. A default
                    // tuple from an empty query has j = 0, so the last clause keeps an isolated
                    // line 0 from bridging to itself.
                    if (near.j != i && near.Item2 > 0.001 && near.Item2 <= Gap &&
                        !tree.Query(q).All(j => j == i))
                        bridges.Add(Gf.CreateLineString(new[] { end.Coordinate,
                            DistanceOp.NearestPoints(all[near.j], end)[0] }));
                }
            }

            // Unioning at a 1000 precision model (0.001 grid) nodes every crossing, so the
            // polygonizer sees split edges; without noding, crossing lines would form no cells.
            var g = NetTopologySuite.Operation.OverlayNG.UnaryUnionNG.Union(
                Gf.BuildGeometry(all.Cast<Geometry>().Concat(bridges).ToList()), new PrecisionModel(1000));
            var polygonizer = new Polygonizer();
            polygonizer.Add(g);
            // Slivers of 0.01 square units or less are dropped as rounding noise, so texts never
            // land in them.
            foreach (var cell in polygonizer.GetPolygons().OfType<Polygon>().Where(f => f.Area > 0.01))
                net.Cells.Insert(cell.EnvelopeInternal, cell);
            foreach (var t in texts)
            {
                var f = net.CellAt(new Coordinate(t.Point.X, t.Point.Y));
                if (f == null) continue;   // ruang luar -- tak masuk sel mana pun
                if (!net.In.TryGetValue(f, out var ts)) net.In[f] = ts = new List<PointText>();
                ts.Add(t);
            }

            foreach (var fragment in polygonizer.GetDangles().Concat(polygonizer.GetCutEdges()))
            {
                var c = fragment.Coordinates;
                // Dangles and cut edges are stored by midpoint key so Prune can match them against
                // LotPieces taken from the same noded union.
                for (int i = 0; i + 1 < c.Length; i++) net.Loose.Add(Key(c[i], c[i + 1]));
            }

            // Potongan garis persil = segmen hasil union yang titik tengahnya
            // menempel garis biru tetapi tidak menempel tepi jalan.
            var lotLineTree = new STRtree<LineString>();
            foreach (var l in blue) lotLineTree.Insert(l.EnvelopeInternal, l);
            var roadTree = new STRtree<LineString>();
            foreach (var r in road) roadTree.Insert(r.EnvelopeInternal, r);
            // Walks the noded union rather than the input lines, so each piece matches a
            // polygonizer edge and its key lines up with the Loose keys.
            for (int pi = 0; pi < g.NumGeometries; pi++)
            {
                var c = g.GetGeometryN(pi).Coordinates;
                for (int i = 0; i + 1 < c.Length; i++)
                {
                    var mid = Gf.CreatePoint(new Coordinate((c[i].X + c[i + 1].X) / 2, (c[i].Y + c[i + 1].Y) / 2));
                    var q = mid.EnvelopeInternal; q.ExpandBy(0.01);
                    // A piece counts as lot line only if it lies on a blue line and not on a road
                    // edge; segments shared by both stay with the road and are never pruned.
                    if (lotLineTree.Query(q).Any(l => l.Distance(mid) < 0.005) &&
                        !roadTree.Query(q).Any(r => r.Distance(mid) < 0.005))
                        net.LotPieces.Add((c[i], c[i + 1]));
                }
            }
            return net;
        }

        // Singkirkan potongan garis persil yang menggantung (cabang buntu/jembatan)
        // atau yang kedua sisinya tanpa teks persil. Hapusan bisa mengubah
        // topologi, jadi diulang sampai tak ada lagi yang dibuang.
        public static List<(XY A, XY B)> Prune(List<(XY A, XY B)> lines,
            IReadOnlyList<IReadOnlyList<XY>> roadEdges, IReadOnlyList<PointText> texts, double snap)
        {
            // At most 4 passes: each removal can create new dangles or merge cells, but the loop
            // is capped so it always ends.
            for (int pass = 0; pass < 4 && lines.Count > 0; pass++)
            {
                var net = Build(lines, roadEdges, texts);
                var keep = new List<(XY A, XY B)>();
                int merged = 0;
                foreach (var (a, b) in net.LotPieces)
                {
                    bool stays = !net.Loose.Contains(Key(a, b));
                    if (stays)
                    {
                        double len = a.Distance(b);
                        // Unit normal scaled to 0.02 units; probing 0.02 either side of the
                        // midpoint finds the two cells the piece separates. For a piece from (0,0)
                        // to (10,0) the probes are (5,0.02) and (5,-0.02).
                        double ox = -(b.Y - a.Y) / len * 0.02, oy = (b.X - a.X) / len * 0.02;
                        var mid = new Coordinate((a.X + b.X) / 2, (a.Y + b.Y) / 2);
                        stays = net.Count(net.CellAt(new Coordinate(mid.X + ox, mid.Y + oy))) > 0 ||
                                net.Count(net.CellAt(new Coordinate(mid.X - ox, mid.Y - oy))) > 0;
                    }
                    if (!stays) { merged++; continue; }
                    keep.Add((new XY(a.X, a.Y), new XY(b.X, b.Y)));
                }
                // Nothing removed means the net is stable, so further passes would only rebuild
                // the same result.
                if (merged == 0) break;
                lines = LotLines.Clean(keep, roadEdges, snap);
            }
            return lines;
        }

        // Bagi sel yang memuat 2+ teks persil; diulang selama masih ada garis baru.
        public static List<(XY A, XY B)> Divide(List<(XY A, XY B)> lines,
            IReadOnlyList<IReadOnlyList<XY>> roadEdges, IReadOnlyList<PointText> texts, double parallelMin, double snap)
        {
            // At most 3 passes; DivideOnce returns the same list instance when it adds nothing,
            // which is what stops the loop early.
            for (int pass = 0; pass < 3; pass++)
            {
                var next = DivideOnce(lines, roadEdges, texts, parallelMin, snap);
                if (ReferenceEquals(next, lines)) break;
                lines = next;
            }
            return lines;
        }

        static List<(XY A, XY B)> DivideOnce(List<(XY A, XY B)> lines,
            IReadOnlyList<IReadOnlyList<XY>> roadEdges, IReadOnlyList<PointText> texts, double parallelMin, double snap)
        {
            var net = Build(lines, roadEdges, texts);
            // Cells above Block are left whole even with several texts, so large open areas are
            // not sliced.
            var suspect = net.In.Where(kv => kv.Value.Count > 1 && kv.Key.Area <= Block).ToList();
            if (suspect.Count == 0) return lines;

            var road = roadEdges.Where(r => r.Count >= 2)
                .Select(r => Gf.CreateLineString(r.Select(p => new Coordinate(p.X, p.Y)).ToArray())).ToList();
            var added = new List<(XY A, XY B)>();
            foreach (var (cell, ts) in suspect.Select(kv => (kv.Key, kv.Value)))
            {
                // Sel dibelah berulang: tiap belahan yang masih memuat 2+ teks
                // masuk antrean lagi.
                var queue = new Queue<(Geometry Cell, List<PointText> Ts)>();
                queue.Enqueue((cell, ts));
                // Capped at 50 splits per cell so texts that no cut can separate cannot loop
                // forever.
                for (int step = 0; queue.Count > 0 && step < 50; step++)
                {
                    var cur = queue.Dequeue();
                    var cur_cell = cur.Cell;
                    var hs = cur.Ts;
                    // Halves with 0 or 1 text are finished; only crowded halves are split again.
                    if (hs.Count < 2) continue;
                    var centre = cur_cell.Centroid;

                    // Arah tepi jalan terdekat di sekitar pusat sel.
                    var nearest = road.OrderBy(r => r.Distance(centre)).FirstOrDefault();
                    double sx = 0, sy = 0;
                    if (nearest != null)
                    {
                        var along = new LengthIndexedLine(nearest);
                        double at = along.Project(centre.Coordinate);
                        var before = along.ExtractPoint(at - 2.0);
                        var after = along.ExtractPoint(at + 2.0);
                        sx = after.X - before.X; sy = after.Y - before.Y;
                    }
                    double len = Math.Sqrt(sx * sx + sy * sy);
                    // With no usable road direction the x axis is used so the split still
                    // proceeds.
                    if (len < 1e-6) { sx = 1; sy = 0; }
                    else { sx /= len; sy /= len; }

                    var pair = hs.SelectMany((a, i) => hs.Skip(i + 1).Select(b => (A: a, B: b)))
                        .OrderBy(x => Dist(x.A.Point, x.B.Point)).First();
                    double dx = pair.B.Point.X - pair.A.Point.X, dy = pair.B.Point.Y - pair.A.Point.Y;
                    // alongRoad is the pair's offset along the road, cross its offset across it.
                    // Example: road along x, texts 6 apart in x and 1 in y give alongRoad 6, cross 1,
                    // so with parallelMin above 1 the cut runs across the road.
                    double alongRoad = dx * sx + dy * sy, cross = -dx * sy + dy * sx;
                    double nx, ny;
                    // Teks berjejer sepanjang jalan → garis bagi tegak lurus jalan;
                    // selain itu garis bagi sejajar jalan.
                    if (Math.Abs(cross) < parallelMin && Math.Abs(alongRoad) > Math.Abs(cross)) { nx = sx; ny = sy; }
                    else { nx = -sy; ny = sx; }
                    double mx = (pair.A.Point.X + pair.B.Point.X) / 2.0, my = (pair.A.Point.Y + pair.B.Point.Y) / 2.0;

                    // Garis bagi melewati titik tengah pasangan teks terdekat; dari
                    // potongannya dengan sel diambil bagian yang paling dekat titik itu.
                    var guide = Gf.CreateLineString(new[] {
                        new Coordinate(mx + ny * 500, my - nx * 500), new Coordinate(mx - ny * 500, my + nx * 500) });
                    var mid = Gf.CreatePoint(new Coordinate(mx, my));
                    var cellLines = cur_cell.Intersection(guide);
                    // A concave cell can cut the guide into several pieces; only the piece nearest
                    // the midpoint is kept, so the cut stays between the two texts.
                    var best = Enumerable.Range(0, cellLines.NumGeometries).Select(cellLines.GetGeometryN).OfType<LineString>()
                        .OrderBy(l => l.Distance(mid)).FirstOrDefault();
                    if (best == null) continue;
                    var c2 = best.Coordinates;
                    added.Add((new XY(c2[0].X, c2[0].Y),
                        new XY(c2[c2.Length - 1].X, c2[c2.Length - 1].Y)));

                    var half = LotBuilder.HalfPlane(mx, my, nx, ny, 500);
                    var halves = new[] { cur_cell.Intersection(half), cur_cell.Difference(half) };
                    foreach (var side in halves)
                    {
                        // Covers rather than Contains keeps a text lying exactly on the cut in a
                        // half instead of losing it; such a text can appear in both halves.
                        queue.Enqueue((side, hs.Where(h => side.Covers(Gf.CreatePoint(new Coordinate(h.Point.X, h.Point.Y)))).ToList()));
                    }
                }
            }
            if (added.Count == 0) return lines;
            // New cuts are merged with the existing lines and cleaned so the next pass builds
            // cells from snapped, noded input.
            return LotLines.Clean(lines.Concat(added).ToList(), roadEdges, snap);
        }

        static double Dist(XY a, XY b) => Math.Sqrt(Math.Pow(a.X - b.X, 2) + Math.Pow(a.Y - b.Y, 2));
    }
}
