/*
 * Places label boxes outside a polygon outline and links each item's anchor to its box with a
 * straight leader line. Place builds candidate spots along rings grown outward from the outline,
 * discards those too close to the outline, to obstacles or to fixed boxes, and ranks each item's
 * candidates by leader length plus a surcharge for the outer rows. A greedy assignment is then
 * improved by swap, move and displacement passes that all read and write the shared chosen array,
 * where -1 means unassigned. This runs once nearest-first and once farthest-first by anchor depth,
 * the run with lower total energy is kept, and the leftover overlaps, crossings and leaders
 * through boxes are counted.
 */
namespace JalteRo.Core.Annotation;

using JalteRo.Core.Export;
using NetTopologySuite.Geometries;
using NetTopologySuite.Operation.Buffer;
using NetTopologySuite.Operation.Distance;

/// <summary>土地の外周の外側に説明欄を置き、やじるしの根元から引き出し線で結ぶ。
///   線の交差・箱の重なり・線が箱を抜けることを罰点にして、合計の小さい置き方を選ぶ。
///</summary>
public static class InfoPlacer
{
    // 交差や重なり一つごとに足す罰点
    private const double Penalty = 10_000;
    // 外周から外側へ広げていく段数
    private const int Rows = 3;
    /// <summary>すでに置かれている箱と引き出し線。これらを避けて置く。</summary>
    public sealed record Fixed(IReadOnlyList<Spot> Boxes, IReadOnlyList<(XY From, XY To)> Leaders);

    /// <summary>
    /// Returns one spot per item, in item order. PolygonOf reads the first point of region, so
    /// region must hold points that form a ring; avoid rings with fewer than three points are
    /// ignored.
    /// </summary>
    public static Result Place(
        IReadOnlyList<Item> items,
        IReadOnlyList<XY> region,
        double distance,
        double gap,
        IEnumerable<IReadOnlyList<XY>>? avoid = null,
        Fixed? placed = null)
    {
        if (items.Count == 0)
        {
            return new Result([], 0, 0, 0);
        }

        // Clamping to at least 1 keeps the distance - 1 thresholds below from going negative.
        distance = Math.Max(distance, 1);
        var outline = PolygonOf(region);
        var distFor = new IndexedFacetDistance(outline);                  // 外周への距離
        // Each obstacle ring becomes a polygon once here, so it is not rebuilt for every candidate
        // box.
        var obstacles = avoid?.Where(r => r.Count >= 3).Select(PolygonOf).ToList() ?? [];
        var fixedBoxes = placed?.Boxes ?? [];
        var fixedLeaders = placed?.Leaders ?? [];

        gap = Math.Max(gap, 1);
        // Used as the margin passed to Through, so it grows a box by half a gap on each side; with
        // gap 4, a box 40 wide is tested as 44 wide.
        var clear = gap / 2;                                               // 引き出し線と箱のあいだに取る余白
        // Uses the largest short side so the outer rows clear the biggest box; for sizes 40x20 and
        // 30x30 with gap 4, step is 30 + 4 = 34, giving rings at distance, distance + 34 and
        // distance + 68.
        var step = items.Max(i => Math.Min(i.Width, i.Height)) + gap;     // 段ごとに外へずらす幅
        // 外周に沿って候補を取る間隔。短いへりにも候補が乗るよう、箱の短い辺の1/3を目安に2〜10に収める
        var offStep = Math.Max(2, Math.Min(10, items.Min(i => Math.Min(i.Width, i.Height)) / 3));
        var spots = new List<Spot>();
        var extras = new List<double>();
        // Items of the same size share one candidate list of indices into spots, so candidates are
        // built once per distinct size.
        var byShape = new Dictionary<(double W, double H), List<int>>();

        foreach (var shape in items.Select(i => (i.Width, i.Height)).Distinct())
        {
            var cand = new List<int>();
            foreach (var row in Enumerable.Range(0, Rows))
            {
                var d = distance + row * step;
                foreach (var (q, nx, ny) in Ring(outline, d, offStep))
                {
                    foreach (var s in Variants(q, nx, ny, shape.Width, shape.Height))
                    {
                        // 外周からの距離を測るとき、箱の面も勘定に入れる
                        var box = BoxOf(s);
                        // Distance is measured to the outline's boundary segments using the whole
                        // box area, so a box whose far corner swings back toward the outline is
                        // dropped; the 1-unit slack lets boxes touching a ring at exactly distance
                        // pass.
                        if (distFor.IsWithinDistance(box, distance - 1))
                            continue;
                        // The envelope distance is a cheap first test; the exact polygon distance
                        // is computed only when the envelopes come that close.
                        if (obstacles.Any(o => o.EnvelopeInternal.Distance(box.EnvelopeInternal) < distance
                                               && o.Distance(box) < distance - 1))
                            continue;
                        // 前に置いたものの字と面が、重ねて置けないほど近い場所は入れない
                        if (fixedBoxes.Any(f => Overlap(f, s, gap)))
                            continue;

                        cand.Add(spots.Count);
                        spots.Add(s);
                        // 外の段ほど割高にする
                        extras.Add(row * gap * 2);
                    }
                }
            }
            byShape[shape] = cand;
        }

        // One size with no candidate sends every item to Fallback, not just the items of that
        // size, and the counts are reported as zero.
        if (byShape.Values.Any(l => l.Count == 0))
        {
            // 置ける場所の無い大きさがあれば、全部を外周の右へ出す
            return new Result(items.Select(it => Fallback(it, outline, distance)).ToList(), 0, 0, 0);
        }

        // near[i] lists item i's candidates and key[i] their leader length plus row surcharge;
        // Array.Sort orders both arrays by key. Penalties only add to this value, so a key is a
        // lower bound for Eval and lets later searches stop early.
        var near = new int[items.Count][];
        var key = new double[items.Count][];
        for (var i = 0; i < items.Count; i++)
        {
            var c = byShape[(items[i].Width, items[i].Height)];
            near[i] = [.. c];
            key[i] = [.. c.Select(k => Distance(items[i].Anchor, spots[k].Attach) + extras[k])];
            Array.Sort(key[i], near[i]);
        }

        // Depth is the anchor's distance to the outline's exterior ring, used only to fix the two
        // placement orders.
        var depth = items.Select(it =>
        {
            var pt = Gf.CreatePoint(new Coordinate(it.Anchor.X, it.Anchor.Y));
            return outline.ExteriorRing.Distance(pt);
        }).ToArray();

        // 外周に近い順と遠い順の両方で置いてみて、罰点の合計が小さい方を採る
        var chosen = new int[items.Count];
        var bestEnergy = double.MaxValue;
        int[]? best = null;
        var orders = new List<int>[]
        {
            Enumerable.Range(0, items.Count).OrderBy(i => depth[i]).ToList(),
            Enumerable.Range(0, items.Count).OrderByDescending(i => depth[i]).ToList(),
        };
        // Energy of item i at candidate c on its own: leader length, row surcharge, and Penalty
        // for each conflict with its own box or with fixed leaders and boxes.
        double Cost(int i, int c)
        {
            var s = spots[c];
            var a = items[i].Anchor;
            var d = Distance(a, s.Attach) + extras[c];
            // 自分の引き出し線が自分の箱を抜けるのを避ける
            if (Through(a, s.Attach, s))
                d += Penalty;
            // 固定された引き出し線と交わる所、その線が箱を抜ける所を避ける
            foreach (var l in fixedLeaders)
            {
                if (Cross(a, s.Attach, l.From, l.To) || Through(l.From, l.To, s, clear))
                    d += Penalty;
            }
            // 引き出し線が固定された箱を抜ける所を避ける
            foreach (var f in fixedBoxes)
            {
                if (Through(a, s.Attach, f, clear))
                    d += Penalty;
            }
            return d;
        }
        // Conflicts between two placed items: crossing leaders and each leader passing through the
        // other's box. Overlap between the two boxes is not counted here; FreeSpot and TotalEnergy
        // handle it.
        double Pair(int i, int ci, int j, int cj)
        {
            var di = spots[ci];
            var dj = spots[cj];
            var ai = items[i].Anchor;
            var aj = items[j].Anchor;
            var e = 0.0;
            if (Cross(ai, di.Attach, aj, dj.Attach)) e += Penalty;
            if (Through(ai, di.Attach, dj, clear)) e += Penalty;   // 他人の引き出し線を横切る
            if (Through(aj, dj.Attach, di, clear)) e += Penalty;
            return e;
        }
        // 単独の罰点に、すでに決まっている他の箱との罰点を足す。limit を超えたら打ち切る
        double Eval(int i, int c, int skip = -1, double limit = double.MaxValue)
        {
            var sum = Cost(i, c);
            // Once sum reaches limit the loop stops, so the returned value may be partial but is
            // already at least limit, which is all callers compare against.
            for (var k = 0; k < items.Count && sum < limit; k++)
            {
                if (k != i && k != skip && chosen[k] != -1)
                    sum += Pair(i, c, k, chosen[k]);
            }
            return sum;
        }
        bool FreeSpot(int i, int c, int skip = -1)
        {
            var s = spots[c];
            for (var k = 0; k < items.Count; k++)
            {
                if (k != i && k != skip && chosen[k] != -1 && Overlap(spots[chosen[k]], s, gap))
                    return false;
            }
            return true;
        }
        // Scans candidates in key order and stops when a key cannot beat the current limit. Spots
        // overlapping an assigned box are skipped, and the limit tightens with each improvement.
        // Returns the best candidate index, or -1 if none beats limit by more than 1e-6.
        int BetterThan(int i, double limit)
        {
            var picked = -1;
            for (var n = 0; n < near[i].Length && key[i][n] < limit - 1e-6; n++)
            {
                var c = near[i][n];
                if (!FreeSpot(i, c)) continue;
                var e = Eval(i, c, limit: limit);
                if (e < limit - 1e-6)
                {
                    limit = e;
                    picked = c;
                }
            }
            return picked;
        }
        // 置き方全体の罰点。箱どうしの重なりは特に重くする
        double TotalEnergy()
        {
            var sum = 0.0;
            for (var i = 0; i < items.Count; i++)
            {
                sum += Cost(i, chosen[i]);
                for (var k = i + 1; k < items.Count; k++)
                {
                    sum += Pair(i, chosen[i], k, chosen[k]);
                    if (Overlap(spots[chosen[i]], spots[chosen[k]], gap)) sum += 100_000;
                }
            }
            return sum;
        }
        // Greedy assignment in the given order, then up to 100 improvement passes over chosen.
        int[] Run(IEnumerable<int> order)
        {
            for (var i = 0; i < items.Count; i++) chosen[i] = -1;
            foreach (var i in order)
            {
                var c = BetterThan(i, double.MaxValue);
                // When every candidate overlaps an assigned box, the cheapest candidate is taken
                // anyway so no item stays unassigned.
                chosen[i] = c != -1 ? c : near[i][0];
            }

            var own = new double[items.Count];
            for (var pass = 0; pass < 100; pass++)
            {
                var changed = false;

                // own[i] holds only the pair penalties of i with the other items.
                for (var i = 0; i < items.Count; i++)
                    own[i] = Eval(i, chosen[i]) - Cost(i, chosen[i]);
                for (var i = 0; i < items.Count; i++)
                    for (var k = i + 1; k < items.Count; k++)
                    {
                        // Swaps are tried only between items of the same size, because only they
                        // share a candidate list.
                        if (items[i].Width != items[k].Width || items[i].Height != items[k].Height)
                            continue;
                        var a = chosen[i];
                        var b = chosen[k];
                        var before = Distance(items[i].Anchor, spots[a].Attach)
                                     + Distance(items[k].Anchor, spots[b].Attach);
                        var after = Distance(items[i].Anchor, spots[b].Attach)
                                    + Distance(items[k].Anchor, spots[a].Attach);
                        // 距離が縮まず、どちらにも他との罰点が無いなら替えない
                        if (after >= before - 1e-6 && own[i] < 1 && own[k] < 1) continue;
                        // Each Eval skips the partner, and its mutual term is added once through
                        // Pair, so both totals count the same set of terms.
                        var now = Eval(i, a, k) + Eval(k, b, i) + Pair(i, a, k, b);
                        var alt = Eval(i, b, k) + Eval(k, a, i) + Pair(i, b, k, a);
                        if (alt < now - 1e-6)
                        {
                            (chosen[i], chosen[k]) = (b, a);
                            // Setting own to Penalty keeps later pairs involving i or k from
                            // passing the distance-only skip, since their pair terms have changed.
                            own[i] = own[k] = Penalty;
                            changed = true;
                        }
                    }

                for (var i = 0; i < items.Count; i++)
                {
                    // The extra 100_000 for a spot that overlaps another box lets BetterThan
                    // accept any free spot with lower energy; BetterThan itself returns only free
                    // spots.
                    var due = Eval(i, chosen[i]) + (FreeSpot(i, chosen[i]) ? 0 : 100_000);
                    var moved = BetterThan(i, due);
                    if (moved != -1)
                    {
                        chosen[i] = moved;
                        changed = true;
                    }
                }

                // ここまでで何も動かなかったときだけ、他の一つの箱をどかして空いた場所へ移ることを試す
                var already = changed;
                // Item i may take a candidate overlapped by exactly one other box of the same
                // size; that box j is then re-placed. before counts the pair term once, since
                // Eval(j, cj, i) skips i.
                for (var i = 0; i < items.Count && !already; i++)
                {
                    var s0 = chosen[i];
                    var cur = Eval(i, s0);
                    for (var n = 0; n < near[i].Length && key[i][n] < cur - 1e-6; n++)
                    {
                        var alt = near[i][n];
                        var owner = -1;
                        foreach (var k in Enumerable.Range(0, items.Count))
                        {
                            if (k == i || !Overlap(spots[chosen[k]], spots[alt], gap)) continue;
                            if (owner != -1 || items[k].Width != items[i].Width || items[k].Height != items[i].Height)
                            {
                                owner = -2;
                                break;
                            }

                            owner = k;
                        }

                        if (owner < 0) continue;   // 重なる相手が一つで、同じ大きさのときだけ試す
                        var j = owner;
                        var cj = chosen[j];
                        var before = cur + Eval(j, cj, i);
                        // after skips j because j is about to move; passing before as the limit
                        // lets Eval stop early once the move cannot pay off.
                        var after = Eval(i, alt, j, before);
                        if (after >= before - 1e-6) continue;
                        chosen[i] = alt;
                        chosen[j] = -1;
                        // j must find a spot with energy below before - after, so the combined
                        // energy strictly drops; if it cannot, both items go back to their old
                        // spots.
                        var re = BetterThan(j, before - after);
                        if (re != -1)
                        {
                            chosen[j] = re;
                            changed = true;
                            break;
                        }
                        chosen[i] = s0;
                        chosen[j] = cj;
                    }
                }

                // A pass in which nothing changed ends the loop early.
                if (!changed) break;
            }
            // A copy is returned because chosen is reset by the next Run.
            return (int[])chosen.Clone();
        }

        bestEnergy = double.MaxValue;
        best = null;
        foreach (var o in orders)
        {
            var res = Run(o);
            var eng = TotalEnergy();
            if (eng < bestEnergy)
            {
                bestEnergy = eng;
                best = res;
            }
        }
        // best is set by the first run, since any finite energy is below double.MaxValue.
        chosen = best!;
        var result = chosen.Select(c => spots[c]).ToList();

        // 残った重なり・交差・箱を抜ける線を数えて返す
        var overlaps = 0;
        var crossings = 0;
        var through = 0;
        for (var i = 0; i < items.Count; i++)
        {
            // gap - 1e-6 keeps boxes exactly one gap apart from counting as an overlap.
            if (fixedBoxes.Any(f => Overlap(f, result[i], gap - 1e-6))) overlaps++;
            for (var k = i + 1; k < items.Count; k++)
            {
                if (Overlap(result[i], result[k], gap - 1e-6)) overlaps++;
                if (Cross(items[i].Anchor, result[i].Attach, items[k].Anchor, result[k].Attach)) crossings++;
                // A margin of -0.5 shrinks the box, so leaders that only graze its edge are not
                // counted.
                if (Through(items[i].Anchor, result[i].Attach, result[k], -0.5)) through++;
                if (Through(items[k].Anchor, result[k].Attach, result[i], -0.5)) through++;
            }
        }
        return new Result(result, overlaps, crossings, through);
    }

    // すき間に置けなかったとき。土地の外へ出してでも進める
    private static Spot Fallback(Item it, Polygon outline, double distance)
    {
        // Boxes go distance to the right of the outline's bounding box, centred vertically on the
        // anchor, with the leader attached at the box's left middle.
        var p = outline.EnvelopeInternal;
        return new Spot(p.MaxX + distance, it.Anchor.Y - it.Height / 2, it.Width, it.Height,
            new XY(p.MaxX + distance, it.Anchor.Y));
    }

    private static IEnumerable<(XY Q, double Nx, double Ny)> Ring(Polygon outline, double d, double step)
    {
        // 外周を d だけ太らせた輪郭に沿って、step 間隔で点と外向きの法線を返す
        var grown = BufferOp.Buffer(outline, d, new BufferParameters { QuadrantSegments = 4 });
        // A buffer can come back as several polygons; each part is walked along its exterior ring
        // only, and parts that are not polygons are dropped.
        var pieces = Enumerable.Range(0, grown.NumGeometries)
            .Select(grown.GetGeometryN).OfType<Polygon>().ToList();
        foreach (var poly in pieces)
        {
            var coords = poly.ExteriorRing.Coordinates;
            for (var k = 0; k + 1 < coords.Length; k++)
            {
                var dx = coords[k + 1].X - coords[k].X;
                var dy = coords[k + 1].Y - coords[k].Y;
                var len = Math.Sqrt(dx * dx + dy * dy);
                if (len < 1e-9) continue;
                var tx = dx / len;
                var ty = dy / len;
                // Rotating the tangent (tx, ty) to (ty, -tx) gives one of the two normals; the
                // probe below picks the outward one.
                var nx = ty;
                var ny = -tx;
                // 法線のどちらが土地の外側かは、ポリゴンの向きで決まる
                var probe = new Coordinate((coords[k].X + coords[k + 1].X) / 2 + nx * 1e-2,
                                           (coords[k].Y + coords[k + 1].Y) / 2 + ny * 1e-2);
                // A point 0.01 along the normal that falls inside the grown polygon means the
                // normal points inward, so it is flipped.
                if (poly.Contains(Gf.CreatePoint(probe))) { nx = -nx; ny = -ny; }

                // t restarts at 0 on each segment, so every vertex yields a point, and a segment
                // shorter than step yields only its start.
                for (var t = 0.0; t < len; t += step)
                    yield return (new XY(coords[k].X + tx * t, coords[k].Y + ty * t), nx, ny);
            }
        }
    }

    /// <summary>
    /// A normal with both components above 0.2 yields two boxes; a normal of about (0.7, 0.7) gives
    /// one to the right, attached at its left middle, and one above, attached at its bottom middle.
    /// </summary>
    private static IEnumerable<Spot> Variants(XY q, double nx, double ny, double w, double h)
    {
        // 法線の向きに応じて、点の外側へ箱を出す
        if (Math.Abs(nx) > 0.2)
        {
            yield return nx > 0 ? new Spot(q.X, q.Y - h / 2, w, h, q) : new Spot(q.X - w, q.Y - h / 2, w, h, q);
        }
        if (Math.Abs(ny) > 0.2)
        {
            yield return ny > 0 ? new Spot(q.X - w / 2, q.Y, w, h, q) : new Spot(q.X - w / 2, q.Y - h, w, h, q);
        }
    }

    private static Polygon PolygonOf(IReadOnlyList<XY> ring)
    {
        var pts = ring.Select(p => new Coordinate(p.X, p.Y)).ToList();
        // The ring is closed by repeating its first point when the caller left it open.
        if (!pts[0].Equals2D(pts[^1])) pts.Add(pts[0]);
        var poly = Gf.CreatePolygon(pts.ToArray());
        // 自己交差した外周は Buffer(0) で直す。直せなければそのまま使う
        return poly.IsValid ? poly : poly.Buffer(0) as Polygon ?? poly;
    }

    /// <summary>
    /// Axis-aligned rectangle from X, Y to Right, Top, closed on its first corner.
    /// </summary>
    private static Polygon BoxOf(Spot s) =>
        Gf.CreatePolygon([
            new Coordinate(s.X, s.Y), new Coordinate(s.Right, s.Y),
            new Coordinate(s.Right, s.Top), new Coordinate(s.X, s.Top),
            new Coordinate(s.X, s.Y)
        ]);

    /// <summary>説明欄の位置と大きさ、引き出し線の付く点。</summary>
    public readonly record struct Spot(double X, double Y, double Width, double Height, XY Attach)
    {
        public double Right => X + Width;
        public double Top => Y + Height;
    }

    /// <summary>説明欄を付けるもの。Anchor から引き出し線を出す。</summary>
    public sealed record Item(XY Anchor, double Width, double Height);

    /// <summary>置いた位置と、残った重なり・交差・箱を抜ける線の数。</summary>
    public sealed record Result(List<Spot> Spots, int Overlaps, int Crossings, int ThroughBoxes);

    private static readonly GeometryFactory Gf = new();

    private static double Distance(XY a, XY b) => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));

    // 字のあいだ。図形として交わらなくても、ここまで寄れば読めない
    private static bool Overlap(Spot a, Spot b, double gap) =>
        a.X < b.Right + gap && b.X < a.Right + gap && a.Y < b.Top + gap && b.Y < a.Top + gap;

    /// <summary>
    /// True only for a proper crossing: each segment's endpoints must lie strictly on opposite
    /// sides of the other within 1e-9, so shared endpoints, touching or collinear segments do not
    /// count.
    /// </summary>
    public static bool Cross(XY a, XY b, XY c, XY d)
    {
        static double O(XY o, XY p, XY q) => (p.X - o.X) * (q.Y - o.Y) - (p.Y - o.Y) * (q.X - o.X);
        var d1 = O(c, d, a);
        var d2 = O(c, d, b);
        var d3 = O(a, b, c);
        var d4 = O(a, b, d);
        return ((d1 > 1e-9 && d2 < -1e-9) || (d1 < -1e-9 && d2 > 1e-9))
               && ((d3 > 1e-9 && d4 < -1e-9) || (d3 < -1e-9 && d4 > 1e-9));
    }

    /// <summary>線分が、margin だけ広げた箱を抜けるか。</summary>
    public static bool Through(XY a, XY b, Spot box, double margin = -0.5)
    {
        // 退化した箱だと切り出しが逆向きになり、どの線分でも通ったことになる
        double x0 = box.X - margin, x1 = box.Right + margin, y0 = box.Y - margin, y1 = box.Top + margin;
        if (x0 >= x1 || y0 >= y1) return false;
        // Rejects segments whose bounding box stays wholly on one side of the box.
        if (Math.Max(a.X, b.X) <= x0 || Math.Min(a.X, b.X) >= x1 ||
            Math.Max(a.Y, b.Y) <= y0 || Math.Min(a.Y, b.Y) >= y1) return false;

        // Liang-Barsky clipping: t0 and t1 bound the part of the segment from a to b inside the
        // box, and the segment passes through while that range stays non-empty.
        double t0 = 0, t1 = 1, dx = b.X - a.X, dy = b.Y - a.Y;
        return Clip(-dx, a.X - x0, ref t0, ref t1) && Clip(dx, x1 - a.X, ref t0, ref t1)
               && Clip(-dy, a.Y - y0, ref t0, ref t1) && Clip(dy, y1 - a.Y, ref t0, ref t1);
    }

    private static bool Clip(double p, double q, ref double t0, ref double t1)
    {
        // A segment parallel to this edge is inside that slab only when q is non-negative.
        if (Math.Abs(p) < 1e-12) return q >= 0;
        var r = q / p;
        // Negative p means the segment enters across this edge, raising t0; positive p means it
        // leaves, lowering t1.
        if (p < 0) t0 = Math.Max(t0, r);
        else t1 = Math.Min(t1, r);
        return t0 <= t1;
    }
}
