/*
 * Holds the pure logic for annotating junction closures (jcs) on a shared route drawing. JcFeeds
 * builds a graph from jc points, Fdt points and cable ends, and links nodes that lie next to each
 * other along each cable. It then grows breadth-first trees from the jcs with the most cores and
 * pushes Fdt ids up from the leaves, dropping ids whose cable only passes through a jc. Place sets
 * label boxes greedily, largest first, keeping them off the route, off other boxes and off earlier
 * leader lines, with SegmentToBox as the shared distance test. CountFromDs matches Fats to each
 * Fdt by id prefix, and Cores, Coordinate and Fill are small string helpers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using JalteRo.Core.Export;
using JalteRo.Core.Geo;

namespace JalteRo.Core.Annotation;

/// <summary>
/// 共架接頭函序圖註記之純邏輯 :
/// 接頭函序 · 編號佈局 · 纜線 / 方框幾何分離 · 標籤填入 · 單筆計數。
/// </summary>
public static class SfAnnotation {
    /// <summary>纜線段 :Vertices 為共架路由之節點座標列。</summary>
    public sealed record Cable(string FdtId, string Capacity, IReadOnlyList<XY> Vertices);

    /// <summary>
    /// 算出各接頭之饋入 Fdt。回傳依 jcs 列序、每列依 Fdt Id 遞增之 Fdt Id;
    /// 無法追溯者為空列。
    /// <para>
    /// 以纜線上直接相鄰之節點建圖,由芯數大之接頭優先做廣度優先展開成樹;
    /// 每個接頭收集其子樹內之 Fdt,並剔除僅經過該接頭之纜線所屬 Fdt。
    /// </para>
    /// </summary>
    public static List<List<string>> JcFeeds(IReadOnlyList<(XY Point, string Cores)> jcs
        , IReadOnlyList<Cable> cables, IReadOnlyList<(string Id, XY Point)> fdts, double tol = 5.0) {
        // The first jcs.Count nodes are the jcs in input order, so node index j is jc j; the root
        // loop and the final below[j] and passing[j] lookups depend on this.
        var nodes = new List<XY>();
        var kind = new List<(int J, int F)>();   // 節點種類 :J>=0 接頭 / F>=0 Fdt
        for (int j = 0; j < jcs.Count; j++) { nodes.Add(jcs[j].Point); kind.Add((j, -1)); }
        for (int k = 0; k < fdts.Count; k++) {
            // An Fdt within tol of an existing node shares that node, and kind keeps both the jc
            // and the Fdt index; only jcs and earlier Fdts are searched at this point.
            int hit = Find(fdts[k].Point);
            if (hit >= 0) kind[hit] = (kind[hit].J, k);
            else { nodes.Add(fdts[k].Point); kind.Add((-1, k)); }
        }
        // 纜端也是路由樞紐;若纜端沒對到任何節點則補上以維持連通性。
        foreach (var c in cables.Where(c => c.Vertices.Count > 1)) {
            // Cable ends are added as nodes before adj and passing are sized below, so a graph
            // built later would miss them.
            Find(c.Vertices[0], true);
            // With add set, a cable end that is not near any node is appended with kind (-1, -1),
            // so it can join cables as a plain junction.
            Find(c.Vertices[^1], true);
        }
        // These lists are sized only after every node exists; nodes is never grown below this
        // point, so the indexes stay valid.
        var adj = nodes.Select(_ => new List<int>()).ToList();
        var passing = nodes.Select(_ => new HashSet<string>(StringComparer.OrdinalIgnoreCase)).ToList();
        foreach (var c in cables.Where(c => c.Vertices.Count > 1)) {
            double total = Planar.Length(c.Vertices);
            var hits = new List<(double S, int N)>();
            // Every node within tol of any segment of the cable counts as a hit, at a cost of
            // nodes times segments for each cable.
            for (int n = 0; n < nodes.Count; n++) {
                double d0 = double.MaxValue;
                for (int i = 0; i + 1 < c.Vertices.Count; i++)
                    d0 = Math.Min(d0, Planar.DistanceToSegment(nodes[n], c.Vertices[i], c.Vertices[i + 1]));
                // Distance to the line decides membership, and PositionAlong then gives the sort
                // key along the cable.
                if (d0 >= tol) continue;
                double s = Planar.PositionAlong(nodes[n], c.Vertices);
                hits.Add((s, n));
                // 位於纜上非端點之節點 = 經過該節點
                if (Planar.Distance(nodes[n], c.Vertices[0]) >= tol
                    && Planar.Distance(nodes[n], c.Vertices[^1]) >= tol
                    && c.FdtId.Length > 0)
                    passing[n].Add(c.FdtId);
            }
            // Sorting by arc position links only consecutive nodes. For example, hits at s = 0, 30
            // and 80 give the edges 0–30 and 30–80 but not 0–80.
            hits = hits.OrderBy(s => s.S).ToList();
            for (int i = 0; i + 1 < hits.Count; i++) {
                // 纜上直接相鄰之節點相連
                if (hits[i].N != hits[i + 1].N) {
                    // A node hit twice in a row is skipped to avoid a self-edge; a repeated edge
                    // from another cable is harmless because BFS checks parent.
                    adj[hits[i].N].Add(hits[i + 1].N);
                    adj[hits[i + 1].N].Add(hits[i].N);
                }
            }
        }

        // 由芯數大之 JC 優先出發,以廣度優先建樹。
        var parent = Enumerable.Repeat(-2, nodes.Count).ToArray();   // -2 未拜訪 / -1 根
        // order records the BFS visit order, in which every child comes after its parent.
        var order = new List<int>();
        // Roots are taken by core count, highest first, with ties broken by index. For example, a
        // "432" jc is tried before a "288芯" jc. A jc already reached from an earlier root is
        // skipped, so each node joins exactly one tree.
        foreach (int root in Enumerable.Range(0, jcs.Count)
            .OrderByDescending(RootPriority).ThenBy(j => j)) {
            if (parent[root] != -2) continue;
            parent[root] = -1;
            var q = new Queue<int>(); q.Enqueue(root);
            while (q.Count > 0) {
                int x = q.Dequeue(); order.Add(x);
                // parent is set before the node is enqueued, so no node is queued twice even when
                // adj holds duplicates.
                foreach (int y in adj[x].Where(m => parent[m] == -2)) {
                    parent[y] = x; q.Enqueue(y);
                }
            }
        }
        // 由葉往根,將子樹內之 Fdt 併入父節點。
        var below = nodes.Select(_ => new HashSet<string>(StringComparer.OrdinalIgnoreCase)).ToList();
        // Walking order backwards handles every child before its parent, so each below set is
        // complete before it is merged upward.
        for (int i = order.Count - 1; i >= 0; i--) {
            int x = order[i];
            // A node that is both a jc and an Fdt includes its own Fdt.
            if (kind[x].F >= 0) below[x].Add(fdts[kind[x].F].Id);
            if (parent[x] >= 0) below[parent[x]].UnionWith(below[x]);
        }
        // A jc with nothing reachable yields an empty list, and the ids are sorted ordinally.
        return Enumerable.Range(0, jcs.Count).Select(j =>
            below[j].Where(f => !passing[j].Contains(f))
                    .OrderBy(f => f, StringComparer.Ordinal).ToList()).ToList();

        // Find returns the first node within tol, not the nearest one, so with close nodes the
        // input order decides the match.
        int Find(XY p, bool add = false) {
            for (int n = 0; n < nodes.Count; n++) if (Planar.Distance(nodes[n], p) < tol) return n;
            if (!add) return -1;
            nodes.Add(p);
            kind.Add((-1, -1));
            return nodes.Count - 1;
        }

        // 根之優先順序 :接頭芯數。
        int RootPriority(int j) => Cores(jcs[j].Cores);
    }

    /// <summary>把容量等字串(如 <c>432</c>、<c>288芯</c>)解析為整數芯數;無法解析回傳 0。</summary>
    public static int Cores(string capacity) {
        // Only leading digits are read. "288芯" gives 288, while "芯288", an empty string or a value
        // too large for int gives 0.
        string n = new string(capacity.TakeWhile(char.IsDigit).ToArray());
        return int.TryParse(n, NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) ? v : 0;
    }

    /// <summary>座標字串化(緯度°,經度°);無座標回傳 <c>-</c>。</summary>
    public static string Coordinate(LonLat? ll) => ll is null ? "-"
        : string.Format(CultureInfo.InvariantCulture, "{0:0.000000}°,{1:0.000000}°", ll.Value.Lat, ll.Value.Lon);

    /// <summary>將 <c>{key}</c> 佔位符以對應值取代(<c>\t</c> 先轉為 Tab 字元)。</summary>
    public static string Fill(string template, IReadOnlyDictionary<string, string> values) {
        // The literal two-character sequence backslash-t is converted before substitution, so such
        // text inside values is left as it is.
        string s = template.Replace("\\t", "\t");
        // Keys are replaced in dictionary order, so a value that contains another {key} may be
        // replaced again by a later pass.
        foreach (var (key, value) in values) s = s.Replace("{" + key + "}", value);
        return s;
    }

    /// <summary>
    /// 依圖面資料,對每個 Fdt 計算其所屬 Fat 之住戶數合計與 Fat 數。
    /// </summary>
    public static Dictionary<string, (int Count, int Cores)> CountFromDs(DrawingData ds,
        IEnumerable<(string Id, XY Point)> fdts) {
        // The map is keyed by the Fat object itself, and ToDictionary throws if the same Fat
        // appears twice.
        var hpByFat = DsAssembler.HomepassByFat(ds).ToDictionary(x => x.Fat, x => x.Texts.Count);
        var result = new Dictionary<string, (int Count, int Cores)>(StringComparer.OrdinalIgnoreCase);
        foreach (var (fdtId, at) in fdts) {
            string key = fdtId.Trim();
            // When several Fdts share the trimmed id, the one nearest the given point is the
            // master.
            var master = ds.Fdts.Where(f => f.Id.Trim().Equals(key, StringComparison.OrdinalIgnoreCase))
                                .MinBy(f => Planar.Distance(f.Point, at));
            // An id with no matching Fdt gets no entry in the result.
            if (master is null) continue;
            var fats = ds.Fats.Where(f => {
                // Key "A1" matches "A1-3" and "A1.2" but not "A10" or "A1" itself.
                if (f.Id.Trim().Length <= key.Length || !f.Id.Trim().StartsWith(key, StringComparison.OrdinalIgnoreCase)) return false;
                char c = f.Id.Trim()[key.Length];
                return c is '-' or '.';            // Fdt 前綴之後須接 '-' 或 '.'
            }).GroupBy(f => f.Id.Trim(), StringComparer.OrdinalIgnoreCase)
              .Select(g => g.MinBy(f => Planar.Distance(f.Point, master.Point))!).ToList();
            // Count holds the homepass total and Cores holds the number of Fats; a Fat missing
            // from hpByFat adds 0.
            result[key] = (fats.Sum(f => hpByFat.GetValueOrDefault(f)), fats.Count);
        }
        return result;
    }

    /// <summary>編號佈局 :面積大之方框優先置放,取引線最短且不壓線、不重疊之位置。</summary>
    public static List<Placed> Place(IReadOnlyList<Box> boxes,
        IReadOnlyList<IReadOnlyList<XY>> route, double clearance, double gap, double step) {
        var segs = new List<(XY A, XY B)>();
        foreach (var c in route) {
            // A one-vertex route becomes a zero-length segment, so a lone point still enforces
            // clearance.
            if (c.Count == 1) segs.Add((c[0], c[0]));
            for (int i = 0; i + 1 < c.Count; i++) segs.Add((c[i], c[i + 1]));
        }
        var placed = new List<Placed>();
        var leaders = new List<(XY A, XY B)>();
        // Results are stored by input index even though boxes are placed in area order.
        var result = new Placed[boxes.Count];
        foreach (int idx in Enumerable.Range(0, boxes.Count)
            .OrderByDescending(i => boxes[i].Width * boxes[i].Height).ThenBy(i => i)) {
            var b = boxes[idx];
            // 方框緣離路線至少 clearance;
            // 以 step 為單位向外擴層,四個方向各側移 -6..6 步尋找不相交位置。
            Placed? best = null;
            double bestDist = double.MaxValue;
            // The search stops after the first ring that has any valid candidate, so a nearer ring
            // always wins. For example, clearance 10 and step 5 give d = 20 at r = 2.
            for (int r = 0; r < 40 && best is null; r++) {
                double d = clearance + r * step;
                for (int k = -6; k <= 6; k++) {
                    double u = k * step;
                    // The candidates sit above, below, right of and left of the anchor, and u
                    // slides each one along its side.
                    foreach (var c in new[] {
                        new Placed(b.Anchor.X - b.Width / 2 + u, b.Anchor.Y + d, b.Width, b.Height),
                        new Placed(b.Anchor.X - b.Width / 2 + u, b.Anchor.Y - d - b.Height, b.Width, b.Height),
                        new Placed(b.Anchor.X + d, b.Anchor.Y - b.Height / 2 + u, b.Width, b.Height),
                        new Placed(b.Anchor.X - d - b.Width, b.Anchor.Y - b.Height / 2 + u, b.Width, b.Height)}) {
                        double dist = Planar.Distance(b.Anchor, c.EdgeToward(b.Anchor));
                        // The cheap length check runs before the costlier collision checks.
                        if (dist >= bestDist) continue;
                        if (placed.Any(o => Overlap(o, c, gap))) continue;
                        if (segs.Any(sg => SegmentToBox(sg.A, sg.B, c) < clearance)) continue;
                        // 引線不得靠近已置放之方框,新方框亦不得靠近既有引線(門檻 gap/2)
                        var edge = c.EdgeToward(b.Anchor);
                        if (placed.Any(o => SegmentToBox(b.Anchor, edge, o) < gap / 2)) continue;
                        if (leaders.Any(l => SegmentToBox(l.A, l.B, c) < gap / 2)) continue;
                        best = c; bestDist = dist;
                    }
                }
            }
            // After 40 empty rings the box goes above the anchor with no collision checks.
            var pb = best ?? new Placed(b.Anchor.X - b.Width / 2,
                b.Anchor.Y + clearance + 40 * step, b.Width, b.Height);
            placed.Add(pb);
            // The new leader is recorded so that later boxes keep gap/2 away from it.
            leaders.Add((b.Anchor, pb.EdgeToward(b.Anchor)));
            result[idx] = pb;
        }
        return result.ToList();
    }

    /// <summary>線段是否碰觸或穿過方框。</summary>
    public static bool Hits(XY a, XY b, Placed box) => SegmentToBox(a, b, box) < 1e-9;

    /// <summary>
    /// Boxes closer than gap count as overlapping, and because the test is strict, boxes that just
    /// touch with a gap of 0 do not.
    /// </summary>
    static bool Overlap(Placed a, Placed b, double gap) =>
        a.X < b.Right + gap && b.X < a.Right + gap && a.Y < b.Top + gap && b.Y < a.Top + gap;

    /// <summary>
    /// 線段到方框最短距離 :端點在內部或與框緣相交回 0,否則回傳最近距離。
    /// </summary>
    static double SegmentToBox(XY a, XY b, Placed box) {
        bool In(XY p) => p.X >= box.X && p.X <= box.Right && p.Y >= box.Y && p.Y <= box.Top;
        // The inside test includes the box edges.
        if (In(a) || In(b)) return 0;
        var c1 = new XY(box.X, box.Y); var c2 = new XY(box.Right, box.Y);
        var c3 = new XY(box.Right, box.Top); var c4 = new XY(box.X, box.Top);
        var edges = new[] { (c1, c2), (c2, c3), (c3, c4), (c4, c1) };
        foreach (var e in edges)
            if (Planar.SegmentsIntersect(a, b, e.Item1, e.Item2)) return 0;
        // When nothing crosses, the shortest gap lies either from an endpoint to the box or from a
        // box corner to the segment.
        double best = Math.Min(DistanceToBox(a, box), DistanceToBox(b, box));
        foreach (var c in new[] { c1, c2, c3, c4 }) best = Math.Min(best, Planar.DistanceToSegment(c, a, b));
        return best;
    }

    static double DistanceToBox(XY p, Placed box) {
        // dx is 0 when p lies within the box's x range, and dy works the same way.
        double dx = Math.Max(Math.Max(box.X - p.X, 0), p.X - box.Right);
        double dy = Math.Max(Math.Max(box.Y - p.Y, 0), p.Y - box.Top);
        return Math.Sqrt(dx * dx + dy * dy);
    }

    /// <summary>待置放之外框 :錨點(接頭)與尺寸。</summary>
    public sealed record Box(XY Anchor, double Width, double Height);

    /// <summary>已置放外框(左下角點 + 尺寸)。</summary>
    public readonly record struct Placed(double X, double Y, double Width, double Height) {
        /// <summary>右緣:左緣加上寬度。</summary>
        public double Right => X + Width;
        /// <summary>頂緣:底緣加上高度。</summary>
        public double Top => Y + Height;
        /// <summary>中心點座標。</summary>
        public XY Center => new(X + Width / 2, Y + Height / 2);
        /// <summary>
        /// 由外框中心朝目標點延伸,取外框上之引線端點。以寬高正規化後
        /// 比較水平與垂直方向,水平主導時落於左右緣中點,否則落於上下緣中點。
        /// </summary>
        /// <param name="p">目標點(通常為接頭)。</param>
        /// <returns>引線端點座標。</returns>
        public XY EdgeToward(XY p) {
            var c = Center;
            // Take a box of width 100 and height 20 centered at (0,0), with p at (30,15): rx is
            // 0.3 and ry is 0.75, so the end point is the top midpoint (0,10).
            double rx = (p.X - c.X) / Width, ry = (p.Y - c.Y) / Height;
            return Math.Abs(rx) > Math.Abs(ry)
                ? new XY(rx > 0 ? Right : X, c.Y)
                : new XY(c.X, ry > 0 ? Top : Y);
        }
    }
}
