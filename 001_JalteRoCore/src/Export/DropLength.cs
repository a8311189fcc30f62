/*
 * Measures drop lengths from fat blocks to home points over a graph built from cable polylines.
 * Network splits the polylines into nodes and edges at nearby poles and interior vertices, links
 * line ends to the nearest other line, and indexes edges and start nodes in STR trees. For each
 * fat, a start is placed on a node or an edge point, and one Dijkstra pass yields a function from
 * any edge point to its distance along the cable. Measure adds a straight leg from the home point,
 * either to a line snap or, failing that, through a pole near a line. Compute and Costs share this
 * path, and Costs keeps one graph for repeated queries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JalteRo.Core.Geo;
using NetTopologySuite.Geometries;
using NetTopologySuite.Index.Strtree;
using Polyfills;

namespace JalteRo.Core.Export;

/// <summary>
/// 引き落とし線の長さ。ファットから外部線を辿り、家点までの最短の長さを測る。
/// 家点は線上の点に直接つなぐか、線の近くにある電柱を経由してつなぐ。
/// </summary>
public static class DropLength
{
	/// <summary>
	/// ファットごとに、その家点それぞれについて最短の長さを返す(返値はファット・家点の順)。
	/// ファットの近くに線が無ければ、その家点はすべて <see cref="DropProblem.FatOffCable"/> になる。
	/// </summary>
	public static List<DropResult> Compute(
		IReadOnlyList<XY> poles,
		IEnumerable<IReadOnlyList<XY>> lines,
		IEnumerable<(FatBlock Fat, List<PointText> HomePoints)> byFat,
		double joinTolerance,
		double fatRadius,
		double maxStraight,
		double poleOnLine)
	{
		// The graph is built once and shared by every fat; only the Dijkstra pass in RoutesFrom is
		// repeated per fat.
		Network net = new(lines, poles, joinTolerance);
		List<DropResult> results = [];

		foreach ((FatBlock fat, List<PointText> homePoints) in byFat)
		{
			// 出発点は最寄りのノード、無ければ最寄りの線の上に置く(どちらも fatRadius 以内に無ければ到達できない扱い)。
			Func<OnEdge, double> routes;
			// A node within fatRadius wins over a closer edge point; the edge point is used only
			// when no indexed node is that near.
			if (net.NearestNode(fat.Point, fatRadius) is { } fatNode)
				routes = net.RoutesFrom(fatNode);
			else if (net.Nearest(fat.Point, fatRadius) is { } fatEdge)
				routes = net.RoutesFrom(fatEdge);
			else
			{
				// Every home point of this fat still gets exactly one result, with no length and
				// no attachment point.
				results.AddRange(homePoints.Select(h => new DropResult(h, fat, null, null, 0, false, DropProblem.FatOffCable)));
				continue;
			}

			foreach (PointText homePoint in homePoints)
				results.Add(Measure(net, routes, poles, homePoint, fat, maxStraight, poleOnLine));
		}

		return results;
	}

	/// <summary>
	/// ファットから家点までの長さを繰り返し問い合わせる手段。グラフは一度だけ作る。
	/// 考え方は <see cref="Measure"/> と同じ。
	/// </summary>
	public sealed class Costs
	{
		private readonly Network _net;
		private readonly IReadOnlyList<XY> _poles;
		private readonly double _fatRadius, _maxStraight, _poleOnLine;

		public Costs(IReadOnlyList<XY> poles, IEnumerable<IReadOnlyList<XY>> lines, double joinTolerance,
			double fatRadius, double maxStraight, double poleOnLine)
		{
			_net = new(lines, poles, joinTolerance);
			_poles = poles;
			(_fatRadius, _maxStraight, _poleOnLine) = (fatRadius, maxStraight, poleOnLine);
		}

		/// <summary>
		/// Returns null when the fat is not within _fatRadius of the cable; otherwise the Dijkstra
		/// pass runs here once and the returned function reuses it for each home point.
		/// </summary>
		public Func<XY, double>? From(XY fat)
		{
			Func<OnEdge, double> routes;
			if (_net.NearestNode(fat, _fatRadius) is { } fatNode)
				routes = _net.RoutesFrom(fatNode);
			else if (_net.Nearest(fat, _fatRadius) is { } fatEdge)
				routes = _net.RoutesFrom(fatEdge);
			else
				return null;

			FatBlock block = new("", fat, "");
			// The blocks carry empty texts because only Length is read; a missing length becomes
			// positive infinity so results compare as plain numbers.
			return home => Measure(_net, routes, _poles, new("", home, ""), block, _maxStraight, _poleOnLine).Length ?? double.PositiveInfinity;
		}
	}

	/// <summary>線の上の点。<paramref name="Edge"/> は線の区間(Network の順)、<paramref name="T"/> は区間の始まりからの道のり、<paramref name="Point"/> は線上の位置、<paramref name="Offset"/> は問い合わせた点からの距離。</summary>
	private readonly record struct OnEdge(int Edge, double T, XY Point, double Offset);

	private static DropResult Measure(
		Network net,
		Func<OnEdge, double> route,
		IReadOnlyList<XY> poles,
		PointText hp,
		FatBlock fat,
		double maxStraight,
		double poleOnLine)
	{
		// 家点から maxStraight 以内の線ごとの最寄り点を試し、線を辿った距離との和が最小のものを取る。
		DropResult? best = null;
		// Snaps come one per line, nearest first, and exclude edges that join lines, so the leg
		// always lands on a line itself.
		foreach ((OnEdge snap, double leg) in net.LineSnaps(hp.Point, maxStraight))
		{
			double route2 = route(snap);
			// A snap on cable not connected to the start is skipped rather than ending the search.
			if (double.IsPositiveInfinity(route2))
				continue;
			// Ties keep the earlier, closer snap. Example: leg 2 plus route 30 gives 32, leg 5
			// plus route 20 gives 25, so the second snap wins.
			if (best is not null && !(leg + route2 < best.Length))
				continue;
			best = new(hp, fat, leg + route2, snap.Point, leg, false, DropProblem.None);
		}

		// The pole path is tried only when no line snap within maxStraight reached the start,
		// including when snaps existed but were all disconnected.
		if (best is not null)
			return best;

		// 線上の点が無ければ、家点に近い電柱から順に、poleOnLine 以内に到達できる線がある最初の電柱を経由する。
		foreach (XY pole in poles.OrderBy(p => Planar.Distance(p, hp.Point)))
		{
			// The first pole by distance to the home point whose nearest edge within poleOnLine is
			// connected wins; the leg to that pole is not bounded by maxStraight.
			if (net.Nearest(pole, poleOnLine) is not { } onLine)
				continue;
			double line = route(onLine);
			if (double.IsPositiveInfinity(line))
				continue;
			double leg = Planar.Distance(pole, hp.Point);
			// Length is the leg to the pole, plus the pole's offset to the cable, plus the route.
			// Example: 4 + 1 + 50 = 55.
			return new(hp, fat, leg + onLine.Offset + line, pole, leg, true, DropProblem.None);
		}

		return new(hp, fat, null, null, 0, false, DropProblem.Unreachable);
	}

	/// <summary>
	/// 外部線をノードと辺に分けたグラフ(線を辿る長さの問い合わせに使う)。
	/// 電柱が線から joinTolerance 以内にあれば、その投影点に電柱のノードを置いて線を分ける。
	/// 線の端点は、joinTolerance 以内に別の線があれば、その線の最寄り点とつなぐ。
	/// </summary>
	private sealed class Network
	{
		/// <summary>
		/// Each edge keeps its end nodes, their points and the straight length between them; its
		/// list index is its id in _index and _edgeLine.
		/// </summary>
		private readonly List<(int A, int B, XY APoint, XY BPoint, double Length)> _edges = [];
		/// <summary>
		/// Adjacency per node, with both directions added for every edge; it stays the same length
		/// as _nodes because Node adds to both.
		/// </summary>
		private readonly List<List<(int Node, double Length)>> _adj = [];
		private readonly List<XY> _nodes = [];
		private readonly STRtree<int> _index = new();
		private readonly STRtree<int> _nodeIndex = new();
		private readonly List<List<int>> _lineEdges = [];
		/// <summary>
		/// Line index per edge, or -1 for an edge that joins two lines; LineSnaps uses it to keep
		/// one snap per line and to skip joins.
		/// </summary>
		private readonly List<int> _edgeLine = [];

		public Network(IEnumerable<IReadOnlyList<XY>> lines, IReadOnlyList<XY> poles, double joinTolerance)
		{
			List<List<XY>> polylines = [];
			foreach (IReadOnlyList<XY> raw in lines)
			{
				List<XY> v = [];
				foreach (XY point in raw)
					if (v.Count == 0 || Planar.Distance(v[^1], point) > 1e-9) v.Add(point);
				if (v.Count >= 2)
					polylines.Add(v);
			}

			// With no usable line the graph stays empty; queries then find no node or edge, so
			// every fat is treated as off cable.
			if (polylines.Count == 0)
				return;

			int Node(XY p)
			{
				_nodes.Add(p);
				_adj.Add([]);
				return _nodes.Count - 1;
			}

			void Edge(int a, int b, int line)
			{
				// Consecutive snaps that share one node would form a self-loop, so no edge is
				// added for them.
				if (a == b)
					return;
				XY ap = _nodes[a];
				XY bp = _nodes[b];
				double length = Planar.Distance(ap, bp);
				int e = _edges.Count;
				_edges.Add((a, b, ap, bp, length));
				_adj[a].Add((b, length));
				_adj[b].Add((a, length));
				_index.Insert(new(ap.X, bp.X, ap.Y, bp.Y), e);
				_edgeLine.Add(line);
				// Join edges pass -1 and stay out of _lineEdges; for a line edge the list must
				// already exist, which the loop below ensures by adding it before that line's
				// edges.
				if (line >= 0)
					_lineEdges[line].Add(e);
			}

			STRtree<int> poleIndex = new();
			for (int i = 0; i < poles.Count; i++) poleIndex.Insert(new(poles[i].X, poles[i].X, poles[i].Y, poles[i].Y), i);

			Dictionary<int, int> poleNode = [];
			List<List<(double At, int Node)>> snaps = [.. polylines.Select(_ => new List<(double, int)>())];
			// Distance along each polyline to each vertex. Example: (0,0), (3,4), (3,10) gives 0,
			// 5, 11; an At value is this plus the offset within a segment.
			List<double[]> cum = [.. polylines.Select(v =>
			{
				double[] sum = new double[v.Count];
				for (int i = 1; i < v.Count; i++)
					sum[i] = sum[i - 1] + Planar.Distance(v[i - 1], v[i]);
				return sum;
			})];

			// One node per pole, created on first use, so a pole near two lines connects them.
			int PoleNode(int pole)
				=> poleNode.TryGetValue(pole, out int node) ? node : poleNode[pole] = Node(poles[pole]);

			(double At, XY Point, double Off) ClosestOnLine(int line, XY p)
			{
				List<XY> v = polylines[line];
				(double At, XY Point, double Off) best = (0, v[0], double.PositiveInfinity);
				for (int i = 0; i + 1 < v.Count; i++)
				{
					XY snap = Planar.ClosestPointOnSegment(p, v[i], v[i + 1]);
					double off = Planar.Distance(p, snap);
					// Strict less-than keeps the earliest segment on ties.
					if (off < best.Off) best = (cum[line][i] + Planar.Distance(v[i], snap), snap, off);
				}
				return best;
			}

			// 線から joinTolerance 以内の電柱は、その投影点に電柱のノードを置く(同じ電柱は一つのノード)。
			for (int line = 0; line < polylines.Count; line++)
			{
				List<XY> v = polylines[line];
				for (int i = 0; i + 1 < v.Count; i++)
				{
					Envelope box = new(v[i].X, v[i + 1].X, v[i].Y, v[i + 1].Y);
					box.ExpandBy(joinTolerance);
					foreach (int pole in poleIndex.Query(box))
					{
						XY snap = Planar.ClosestPointOnSegment(poles[pole], v[i], v[i + 1]);
						// The node sits at the pole's own position; only its order along the line
						// comes from the projection, so the line's edges bend through the pole.
						if (Planar.Distance(snap, poles[pole]) <= joinTolerance)
							snaps[line].Add((cum[line][i] + Planar.Distance(v[i], snap), PoleNode(pole)));
					}
				}
			}

			STRtree<int> lineIndex = new();
			for (int line = 0; line < polylines.Count; line++)
			{
				Envelope env = new();
				foreach (XY p in polylines[line])
					env.ExpandToInclude(p.X, p.Y);
				lineIndex.Insert(env, line);
			}

			// 線の端点にノードを置き(既にノードがあればそれを使う)、joinTolerance 以内の別の線の最寄り点とつなぐ。
			List<(int A, int B)> links = [];
			for (int line = 0; line < polylines.Count; line++)
			{
				(XY End, double At)[] ends = [(polylines[line][0], 0d), (polylines[line][^1], cum[line][^1])];
				foreach ((XY end, double at) in ends)
				{
					// A node already on this line within joinTolerance of the end, both along the
					// line and in the plane, stands in for it, and the end then gets no node or
					// link; such nodes can be poles or join points left by lines processed
					// earlier.
					if (snaps[line].Any(s => Math.Abs(s.At - at) <= joinTolerance && Planar.Distance(_nodes[s.Node], end) <= joinTolerance))
						continue;

					int endNode = Node(end);
					snaps[line].Add((at, endNode));

					Envelope box = new(end.X, end.X, end.Y, end.Y);
					box.ExpandBy(joinTolerance);
					// Lines are found by bounding box, then checked by exact distance; only the
					// closest other line is joined.
					List<(int Line, (double At, XY Point, double Off) Hit)> hits = [.. lineIndex.Query(box)
						.Where(o => o != line)
						.Select(o => (o, ClosestOnLine(o, end)))
						.Where(x => x.Item2.Off <= joinTolerance)
						.OrderBy(x => x.Item2.Off)];
					if (hits.Count != 0)
					{
						(int other, (double otherAt, XY point, _)) = hits[0];
						// A new node is made on the other line at the closest point even if one
						// already sits there; the join edge's length is the gap from the end to
						// that point.
						int hitNode = Node(point);
						snaps[other].Add((otherAt, hitNode));
						links.Add((endNode, hitNode));
					}
				}
			}

			HashSet<int> vertexNodes = [];
			for (int line = 0; line < polylines.Count; line++)
			{
				_lineEdges.Add([]);
				// Interior vertices become nodes so edges follow the polyline's shape; sorting by
				// At then chains poles, ends, join points and vertices in order along the line.
				for (int i = 1; i + 1 < polylines[line].Count; i++)
				{
					int vertex = Node(polylines[line][i]);
					vertexNodes.Add(vertex);
					snaps[line].Add((cum[line][i], vertex));
				}
				List<(double At, int Node)> ordered = [.. snaps[line].OrderBy(s => s.At)];
				for (int i = 0; i + 1 < ordered.Count; i++)
					Edge(ordered[i].Node, ordered[i + 1].Node, line);
			}

			// Join edges carry line -1, so LineSnaps never snaps a home point onto a gap between
			// lines, though Candidates and Nearest can.
			foreach ((int a, int b) in links)
				Edge(a, b, -1);

			// Only nodes that have edges are indexed, so a start is never placed on a node that
			// leads nowhere. Interior line vertices are not indexed either.
			for (int n = 0; n < _nodes.Count; n++)
				if (_adj[n].Count > 0 && !vertexNodes.Contains(n))
					_nodeIndex.Insert(new(_nodes[n].X, _nodes[n].X, _nodes[n].Y, _nodes[n].Y), n);
		}

		/// <summary>
		/// <paramref name="p"/> に最も近い、辺を持つノード。ただし <paramref name="max"/> 以内。無ければ <c>null</c>
		/// (<see cref="Nearest"/> で線上の点に置く)。
		/// </summary>
		public int? NearestNode(XY p, double max)
		{
			// The square box only narrows the search; the exact distance filter below makes the
			// limit a circle.
			Envelope e = new(p.X - max, p.X + max, p.Y - max, p.Y + max);
			List<int> found = [.. _nodeIndex.Query(e).Where(n => Planar.Distance(_nodes[n], p) <= max)];
			return found.Count > 0 ? found.MinBy(n => Planar.Distance(_nodes[n], p)) : null;
		}

		public XY NodePoint(int n) => _nodes[n];

		/// <summary>ノード <paramref name="start"/> から線の上の点までの、線を辿った距離の問い合わせ。</summary>
		public Func<OnEdge, double> RoutesFrom(int start)
			=> Routes([(start, 0)]);

		private OnEdge On(int e, XY p)
		{
			(int a, int b, XY ap, XY bp, double length) = _edges[e];
			XY near = Planar.ClosestPointOnSegment(p, ap, bp);
			// T is measured from the edge's A node, matching how the route function adds T to
			// dist[a] and length minus T to dist[b].
			return new(e, Planar.Distance(ap, near), near, Planar.Distance(p, near));
		}

		/// <summary>
		/// <paramref name="p"/> から <paramref name="max"/> 以内の辺の上の点(近さ順)。
		/// </summary>
		public IEnumerable<(OnEdge Snap, double Offset)> Candidates(XY p, double max)
		{
			if (_edges.Count == 0) return [];
			Envelope e = new(p.X - max, p.X + max, p.Y - max, p.Y + max);
			return _index.Query(e).Select(ed => On(ed, p)).Where(o => o.Offset <= max).OrderBy(o => o.Offset).Select(o => (o, o.Offset)).ToList();
		}

		/// <summary>
		/// 線ごとに、<paramref name="p"/> に最も近い点(<paramref name="max"/> 以内、近さ順)。
		/// 線どうしをつなぐ辺は含めない。
		/// </summary>
		public IEnumerable<(OnEdge Snap, double Offset)> LineSnaps(XY p, double max)
		{
			if (_edges.Count == 0) return [];
			Dictionary<int, OnEdge> best = [];
			Envelope e = new(p.X - max, p.X + max, p.Y - max, p.Y + max);
			// Edges are visited in index order and replaced only on a strictly smaller offset, so
			// a tie on one line keeps the lower edge index.
			foreach (int ed in _index.Query(e).OrderBy(ed => ed))
			{
				int line = _edgeLine[ed];
				if (line < 0) continue;
				OnEdge o = On(ed, p);
				if (o.Offset > max) continue;
				if (!best.TryGetValue(line, out OnEdge b) || o.Offset < b.Offset) best[line] = o;
			}
			return best.Values.OrderBy(o => o.Offset).Select(o => (o, o.Offset)).ToList();
		}

		/// <summary><paramref name="p"/> に最も近い、<paramref name="max"/> 以内の辺の上の点。無ければ <c>null</c>。</summary>
		public OnEdge? Nearest(XY p, double max)
			=> Candidates(p, max).Select(c => (OnEdge?)c.Snap).FirstOrDefault();

		/// <summary>線の上の点 <paramref name="start"/> からの、線を辿った距離の問い合わせ(<see cref="RoutesFrom(int)"/> の格好)。</summary>
		public Func<OnEdge, double> RoutesFrom(OnEdge start)
		{
			(int a, int b, _, _, double length) = _edges[start.Edge];
			// A start on an edge seeds both end nodes with their distance along it. Example:
			// length 10 and T 3 seed A with 3 and B with 7.
			return Routes([(a, start.T), (b, length - start.T)], start);
		}

		private Func<OnEdge, double> Routes(IEnumerable<(int Node, double Dist)> seeds, OnEdge? start = null)
		{
			// Dijkstra runs once here; the returned function only reads dist, and nodes never
			// reached stay at positive infinity.
			double[] dist = [.. Enumerable.Repeat(double.PositiveInfinity, _adj.Count)];
			PriorityQueue<int, double> queue = new();

			void Reach(int n, double d)
			{
				// Only strict improvements are queued; stale queue entries are skipped below when
				// their key exceeds the recorded distance.
				if (d >= dist[n]) return;
				dist[n] = d;
				queue.Enqueue(n, d);
			}

			foreach ((int n, double d) in seeds)
				Reach(n, d);

			while (queue.TryDequeue(out int at, out double d))
			{
				if (d > dist[at]) continue;
				foreach ((int next, double b) in _adj[at])
					Reach(next, d + b);
			}

			return at => {
				(int a, int b, _, _, double length) = _edges[at.Edge];
				// 出発点と同じ辺の上では、辺に沿った直接の距離も見る。
				double route = Math.Min(dist[a] + at.T, dist[b] + length - at.T);
				// Only on the start edge can the path stay off both end nodes. Example: start T 3,
				// query T 8 on an edge of length 10: via A 11, via B 9, direct 5, so 5.
				return start is { } s && at.Edge == s.Edge ? Math.Min(route, Math.Abs(at.T - s.T)) : route;
			};
		}
	}
}
