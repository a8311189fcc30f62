/*
 * Walks the cables as networks of touching lines. Each pass of the outer loop picks a starting end
 * and runs a breadth-first search over the unvisited cables, giving each cable a direction and its
 * along-line offset from the start. FDT numbers are then pushed from children up to their parents.
 * Last, each query point is matched to the best cable it lies on and returned as a Spot.
 */
using JalteRo.Core.Geo;
namespace JalteRo.Core.Export;

/// <summary>
/// SF Drop Cable / SF Sub Feeder Cable の施工順（どのFDTに何番目にあるか）。
/// ケーブルを端から順につないでいくので、施工順は幾何学だけで決まる。
/// </summary>
public static class SfRoute
{
    /// <summary>この距離（m）以内の端点二つを「同じ点」とみなす</summary>
    public const double Tolerance = 5;

    /// <summary>各点について、それが乗るケーブルのFDT番号、連結群の順番、群の起点からの線上距離を求める。どのケーブルにも乗らない点は null</summary>
    /// <param name="jcs">番号付きのJCの座標。番号の大きいJCに接する端から優先して辿り始める</param>
    public static List<Spot?> Order(IReadOnlyList<PolylineData> cables, IReadOnlyList<(XY Pt, int FdtNumber)> fdts, IReadOnlyList<XY> points, IReadOnlyList<(XY Pt, int JcNumber)>? jcs = null)
    {
        // The indices k used below refer to this filtered list.
        var c = cables.Where(x => x.Vertices.Count > 1).ToList();
        var n = c.Count;
        // -2 means not yet visited, -1 marks a network root, and any other value is the index of
        // the cable it was reached from.
        var parent = Enumerable.Repeat(-2, n).ToArray();
        var start = new double[n];
        var reversed = new bool[n];
        var fdtNumber = new int[n];
        var network = new int[n];
        var len = c.Select(x => Planar.Length(x.Vertices)).ToArray();
        var networkCount = 0;
        while (true)
        {
            var ends = Enumerable.Range(0, n).Where(k => parent[k] == -2)
                .SelectMany(k => new[] { (k, fwd: false, p: c[k].Vertices[0]), (k, fwd: true, p: c[k].Vertices[^1]) }).ToList();
            // The loop ends once every cable belongs to a network.
            if (ends.Count == 0) break;
            // A free end is one that touches no FDT and no other cable. If there is none, any end
            // may be used.
            var free = ends.Where(e => !fdts.Any(f => Same(f.Pt, e.p)) && !Enumerable.Range(0, n).Any(k => k != e.k && DistanceTo(e.p, c[k].Vertices) < Tolerance)).ToList();
            // Tie-breaks for the start: highest JC number at the end, then the end farthest from
            // its nearest FDT, then the smallest X and Y, so the result is deterministic.
            var f = (free.Count > 0 ? free : ends).OrderByDescending(e => jcs == null ? 0 : jcs.Where(j => Same(j.Pt, e.p)).Select(j => j.JcNumber).DefaultIfEmpty(0).Max())
                .ThenByDescending(e => fdts.Count == 0 ? 0 : fdts.Min(f => Planar.Distance(f.Pt, e.p))).ThenBy(e => e.p.X).ThenBy(e => e.p.Y).First();
            parent[f.k] = -1;
            // Starting from the last vertex flips the cable, so Along measures from that end.
            reversed[f.k] = f.fwd;
            network[f.k] = networkCount;
            var q = new Queue<int>();
            q.Enqueue(f.k);
            while (q.Count > 0)
            {
                var j = q.Dequeue();
                for (var k = 0; k < n; k++)
                {
                    if (parent[k] != -2) continue;
                    var s = c[k].Vertices[0]; var t = c[k].Vertices[^1];
                    var a = DistanceTo(s, c[j].Vertices) < Tolerance; var b = DistanceTo(t, c[j].Vertices) < Tolerance;
                    if (!a && !b) continue;
                    // When both ends touch j, the end lying earlier along j becomes the start.
                    // Example: j starts at 100 m and the child's start touches j 30 m along it, so
                    // start[k] is 130.
                    var rev = a && b ? Along(t, j) < Along(s, j) : b;
                    parent[k] = j; reversed[k] = rev; start[k] = start[j] + Along(rev ? t : s, j); network[k] = networkCount;
                    q.Enqueue(k);
                }
            }
            networkCount++;
        }
        for (var k = 0; k < n; k++)
            fdtNumber[k] = fdts.Where(f => DistanceTo(f.Pt, c[k].Vertices) < Tolerance).Select(f => f.FdtNumber).DefaultIfEmpty(int.MaxValue).Min();
        var changed = true;
        // Repeats until nothing changes, so each parent ends with the lowest FDT number in its
        // subtree; numbers never flow from parent to child.
        while (changed)
        {
            changed = false;
            for (var k = 0; k < n; k++)
                if (parent[k] >= 0 && fdtNumber[k] < fdtNumber[parent[k]]) { fdtNumber[parent[k]] = fdtNumber[k]; changed = true; }
        }
        // どのFDTにも触れないものは最も近いFDTに入れる
        for (var k = 0; k < n; k++)
            if (fdtNumber[k] == int.MaxValue) fdtNumber[k] = fdts.Count == 0 ? 0 : fdts.MinBy(f => DistanceTo(f.Pt, c[k].Vertices)).FdtNumber;

        // The output keeps the order and count of points. A point farther than Tolerance from
        // every cable gives null.
        return points.Select<XY, Spot?>(p =>
        {
            var hit = Enumerable.Range(0, n).Select(k => (k, d: DistanceTo(p, c[k].Vertices))).Where(x => x.d < Tolerance).ToList();
            if (hit.Count == 0) return null;
            // Along distances are rounded to 0.5 m only for comparing, so 12.1 and 12.2 both count
            // as 12 and the lower FDT number decides; the unrounded distance is returned.
            var (k, _, along) = hit.Select(x => (x.k, x.d, s: start[x.k] + Along(p, x.k))).OrderBy(x => Math.Round(x.s * 2) / 2).ThenBy(x => fdtNumber[x.k]).ThenBy(x => x.d).First();
            return new Spot(fdtNumber[k], network[k], along);
        }).ToList();

        double Along(XY p, int k)
        {
            var a = Planar.PositionAlong(p, c[k].Vertices);
            return reversed[k] ? len[k] - a : a;
        }
    }

    /// <summary>
    /// Returns double.MaxValue for fewer than two vertices.
    /// </summary>
    private static double DistanceTo(XY p, IReadOnlyList<XY> v)
    {
        var d = double.MaxValue;
        for (var i = 0; i + 1 < v.Count; i++) d = Math.Min(d, Planar.DistanceToSegment(p, v[i], v[i + 1]));
        return d;
    }

    /// <summary>線上の施工順。<b>FdtNumber</b>はこの箇所が属するFDTの番号、<b>Network</b>は辿った連結群の順番、<b>Distance</b>は群の起点からの線上距離</summary>
    public readonly record struct Spot(int FdtNumber, int Network, double Distance);

    /// <summary>
    /// Points exactly Tolerance apart count as different.
    /// </summary>
    private static bool Same(XY a, XY b) => Planar.Distance(a, b) < Tolerance;
}
