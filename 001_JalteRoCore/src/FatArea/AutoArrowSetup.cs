using NetTopologySuite.Geometries;
using NetTopologySuite.Index.Strtree;
using JalteRo.Core.Export;
using JalteRo.Core.Geo;
using Polyfills;

namespace JalteRo.Core.FatArea;

/// <summary>
/// Planning only - nothing here changes the drawing. It reads the drawing's poles, FAT blocks, ARROW lines,
/// HOMEPASS points, FAT AREAs, roads and cables (AutoArrowInput), and answers Plan: which arrows to draw from
/// which FAT or pole, with the warnings; and Places: where a missing pole would go.
/// </summary>
public sealed class AutoArrowSetup
{
	private readonly AutoArrowOptions _o;
	private readonly AutoArrowInput _in;
	private readonly Export.DropLength.Costs _costs;
	private readonly List<Site> _sites = [];
	/// <summary>Homepass point -> the site its existing arrow starts at.</summary>
	private readonly Dictionary<PointText, Site> _linked = [];
	/// <summary>(homepass, site) for every homepass without an arrow that lies inside exactly one FAT AREA: the site
	/// most of the area's arrowed homepass use, else a FAT block in the area, else the nearest FAT block within
	/// reach of the area.</summary>
	private readonly List<(PointText H, Site S)> _byArea = [];
	private readonly List<FatAreaWarning> _areaWarnings = [];
	private readonly List<(PointText H, XY P)> _inTwoAreas = [];
	private readonly List<PointText> _free = [];
	private readonly Dictionary<PointText, List<(int J, double FeedDrop, double Straight, double Score)>> _options = [];
	/// <summary>Every road-facing side the free homepass has. A homepass the roads don't reach has no entry - it
	/// scores at every nearby pole on its distance alone.</summary>
	private readonly Dictionary<PointText, List<HouseFront>> _fronts = [];
	private readonly Dictionary<PointText, double> _nearestPole = [];
	private readonly Dictionary<int, Func<XY, double>?> _routes = [];
	private readonly List<(XY A, XY B)> _roadSegments = [];

	/// <summary>Homepass points inside the area being worked on.</summary>
	public int Homepass { get; }
	/// <summary>Of those, the ones an ARROW line already ends at.</summary>
	public int WithArrow { get; }
	/// <summary>Sites that already have at least one arrow.</summary>
	public int FatsWithArrows { get; }
	public int Poles => _in.Poles.Count;
	/// <summary>Pole-to-pole spans: the segments of the drawing's cable lines, or the spans derived from poles and
	/// roads when there are none.</summary>
	public int Spans { get; }
	/// <summary>True when the drawing has cable lines and the drop costs are measured along them; false when the
	/// network is derived from poles and roads.</summary>
	public bool UsesCables { get; }
	/// <summary>The free homepass whose frontage places them on a road: the poles the drop limit reaches from that
	/// road are their candidates, and arrows to the other side of the road are not.</summary>
	public int Facing => _fronts.Count;
	/// <summary>The free homepass whose road the data shows nothing for: every pole in the drop limit is a
	/// candidate, whatever side of the road it is on.</summary>
	public int FacingUnknown => _free.Count - _fronts.Count;
	/// <summary>Homepass labels that appear twice, the second copy shifted by the same offset (over 50 m) as more than
	/// ten others - a block of homepass that was copy-pasted.</summary>
	public int CopiedHomepass { get; }
	/// <summary>How many homepass the arrow plan decides about: the free ones and those placed by their FAT AREA.</summary>
	public int ToAssign => _free.Count + _byArea.Count;

	internal AutoArrowSetup(AutoArrowInput input, AutoArrowOptions o)
	{
		_in = input;
		_o = o;
		double tol = o.Tolerance;

		var poleTree = new STRtree<int>();
		for (int i = 0; i < input.Poles.Count; i++) poleTree.Insert(Env(input.Poles[i], 0), i);
		var hpTree = new STRtree<PointText>();
		foreach (var h in input.Homepass) hpTree.Insert(Env(h.Point, 0), h);

		int? PoleAt(XY p, double max)
		{
			int? found = null;
			double best = double.PositiveInfinity;
			foreach (int i in poleTree.Query(Env(p, max)))
			{
				double d = Planar.Distance(input.Poles[i], p);
				if (d <= max && d < best) { found = i; best = d; }
			}
			return found;
		}
		PointText? PointAt(XY p) => hpTree.Query(Env(p, tol))
			.Where(h => Planar.Distance(h.Point, p) < tol)
			.OrderBy(h => Planar.Distance(h.Point, p))
			.FirstOrDefault();

		Dictionary<int, Site> poleSite = [];
		var fatSites = new List<Site>();
		foreach (var f in input.Fats)
		{
			int? i = PoleAt(f.Point, tol);
			// A FAT block within the tolerance of a pole is placed on that pole, so its arrows,
			// spans and drop costs are measured from the pole and not from the block's insertion
			// point.
			var s = new Site { Point = i is int k ? input.Poles[k] : f.Point, Existing = true, Fat = f };
			_sites.Add(s); fatSites.Add(s);
			// When two FAT blocks sit on the same pole, the first one read owns the pole, and
			// arrows that start at that pole with no block nearer are given to it.
			if (i is int k0 && !poleSite.ContainsKey(k0)) poleSite[k0] = s;
		}
		Site SiteOf(XY src)
		{
			var near = fatSites
				.Where(s => Planar.Distance(s.Fat!.Point, src) < tol || Planar.Distance(s.Point, src) < tol)
				.OrderBy(s => Planar.Distance(s.Point, src))
				.FirstOrDefault();
			if (near is not null) return near;
			if (PoleAt(src, tol) is int it)
			{
				if (!poleSite.TryGetValue(it, out var site))
				{
					site = new Site { Point = input.Poles[it], Existing = true };
					poleSite[it] = site;
					_sites.Add(site);
				}
				return site;
			}
			// Only non-fillable anchors are reused here, so arrows starting at the same bare point
			// share one anchor and are never mixed into a fillable site.
			var anchor = _sites.FirstOrDefault(s => !s.Fillable && Planar.Distance(s.Point, src) < tol);
			if (anchor is null)
			{
				anchor = new Site { Point = src, Existing = true, Fillable = false };
				_sites.Add(anchor);
			}
			return anchor;
		}

		// An arrow's homepass is the HOMEPASS point at its end, or at its start when the end has none; the other
		// end is the site it comes from: a FAT block there, else the pole there, else a bare anchor point.
		foreach (var a in input.Arrows)
		{
			var end = PointAt(a.End);
			var src = a.Start;
			// An arrow may be drawn either way round: when no HOMEPASS sits at its end, the start
			// is tried and the end becomes the source.
			if (end is null) { end = PointAt(a.Start); src = a.End; }
			if (end is not null)
			{
				var s = SiteOf(src);
				// A homepass reached by several arrows keeps only the first one, so it counts once
				// in WithArrow and in one site's Old.
				if (!_linked.ContainsKey(end)) { _linked[end] = s; s.Old.Add(end); }
			}
		}
		bool InArea(XY p) => input.Area is null || Planar.PointInPolygon(p, input.Area);
		var inArea = input.Homepass.Where(h => InArea(h.Point)).ToList();
		Homepass = inArea.Count;
		WithArrow = inArea.Count(_linked.ContainsKey);
		CopiedHomepass = Copied(inArea);
		FatsWithArrows = _sites.Count(s => s.Old.Count > 0);
		foreach (var h in inArea.Where(h => !_linked.ContainsKey(h)))
		{
			var inside = input.FatAreas.Where(r => Planar.PointInPolygon(h.Point, r.Ring)).ToList();
			if (inside.Count == 0) _free.Add(h);
			else if (inside.Count > 1) _inTwoAreas.Add((h, h.Point));
			else
			{
				var ring = inside[0].Ring;
				// A homepass in one FAT AREA goes to the fillable site most of the area's arrowed
				// homepass already use. Anchor-only sites never win. On a tie, the group met first
				// is taken.
				var site = _linked
					.Where(kv => Planar.PointInPolygon(kv.Key.Point, ring) && kv.Value.Fillable)
					.GroupBy(kv => kv.Value)
					.OrderByDescending(g => g.Count())
					.Select(g => g.Key)
					.FirstOrDefault()
					?? fatSites.FirstOrDefault(s => Planar.PointInPolygon(s.Point, ring) || Planar.PointInPolygon(s.Fat!.Point, ring))
					?? GuessByNeighbours(ring);
				if (site is null) _areaWarnings.Add(new FatAreaWarning($"HOMEPASS \"{h.Text}\" is inside a FAT AREA with no FAT block and no ARROW line from a FAT - no arrow drawn.", h.Point));
				else _byArea.Add((h, site));
			}
		}
		Site? GuessByNeighbours(List<XY> ring)
		{
			var mid = new XY(ring.Average(q => q.X), ring.Average(q => q.Y));
			// The fallback FAT must lie within the pole-to-homepass limit of the area's outline or
			// inside it. Among those, the one nearest the average of the ring's points wins, and
			// the ring's points are not weighted by area.
			return fatSites.Where(s => RingDistance(s.Point, ring) <= o.MaxPoleToHomepass).OrderBy(s => Planar.Distance(s.Point, mid)).FirstOrDefault();
		}

		var roads = new List<(XY A, XY B)>();
		foreach (var r in input.Roads)
			for (int i = 0; i + 1 < r.Count; i++) roads.Add((r[i], r[i + 1]));
		_roadSegments.AddRange(roads);
		var spans = PoleRoadNetwork.Spans(input.Poles, input.Roads, o.MaxSpan, o.RoadReach, 2);
		var network = spans.Union(PoleRoadNetwork.AlongLines(input.Poles, input.Cables, o.JoinTolerance)).ToList();
		IEnumerable<IReadOnlyList<XY>> cables;
		if (input.Cables.Count > 0)
		{
			UsesCables = true;
			cables = input.Cables;
			Spans = input.Cables.Sum(c => Math.Max(0, c.Count - 1));
		}
		else
		{
			Spans = spans.Count;
			cables = spans.Select(s => (IReadOnlyList<XY>)new[] { input.Poles[s.Item1], input.Poles[s.Item2] }).ToList();
		}
		_costs = new Export.DropLength.Costs(input.Poles, cables, o.JoinTolerance, o.FatRadius, o.MaxPoleToHomepass, o.PoleOnLine);

		// The distance from each homepass still to be placed to its nearest pole, however far.
		foreach (var h in _free.Concat(_byArea.Select(x => x.H)))
			_nearestPole[h] = PoleAt(h.Point, double.MaxValue / 4) is int i ? Planar.Distance(input.Poles[i], h.Point) : double.PositiveInfinity;
		var freeTree = new STRtree<PointText>();
		foreach (var h in _free) freeTree.Insert(Env(h.Point, 0), h);
		var existingAt = new HashSet<int>(poleSite.Keys);
		// A pole already carrying an existing site, or lying under one, gets no second site. Every
		// other pole becomes a new, non-existing site that the plan may open.
		foreach (var site in _sites.Where(s => s.Existing)) if (PoleAt(site.Point, tol) is int i) existingAt.Add(i);
		for (int i = 0; i < input.Poles.Count; i++) if (!existingAt.Contains(i)) _sites.Add(new Site { Point = input.Poles[i] });
		foreach (var kv in HouseFacing.Fronts(_free, input.Denah.Count > 0 ? input.Denah : input.Roads, input.Roads, 1))
			if (kv.Value.Count > 0) _fronts[kv.Key] = kv.Value;
		// The poles reachable along the road network from each road-facing side of a homepass: a homepass with a
		// known front is only offered those poles.
		var roadPoles = new RoadPoles(input.Poles, network, input.Roads, o.RoadReach, o.MaxSpan, o.JunctionReach, 35);
		var roadOf = _fronts.ToDictionary(kv => kv.Key, kv => kv.Value
			.SelectMany(f => roadPoles.For(f, o.MaxDrop)).ToHashSet());
		var poleSiteOf = _sites.Select(s => PoleAt(s.Point, tol)).ToList();
		foreach (var h in _free) _options[h] = [];
		if (_free.Count > 0)
			for (int j = 0; j < _sites.Count; j++)
			{
				var s = _sites[j];
				if (!s.Fillable) continue;
				var near = freeTree.Query(Env(s.Point, o.MaxDrop)).Where(h => Planar.Distance(h.Point, s.Point) <= o.MaxDrop).ToList();
				if (near.Count == 0) continue;
				foreach (var h in near)
				{
					// A homepass with a known front may only use a site whose pole the road search
					// returned. A site with no pole under it is then always rejected. A homepass
					// without fronts skips this filter.
					if (roadOf.TryGetValue(h, out var facing)
						&& !(poleSiteOf[j] is int p && facing.Contains(p))) continue;
					double straight = Planar.Distance(h.Point, s.Point);
					double feed = Drop(j, h.Point);
					if (feed > o.MaxDrop) continue;
					// The reach is measured from the road the home faces: along its frontage to the road, then the
					// route from there to the pole - the best of its fronts.
					double reach = feed;
					// For example, a front 8 m from the home plus a 30 m route from that front
					// gives a reach of 38 m. The smallest value over all fronts is tested against
					// MaxDrop, and the score is taken from it.
					if (_fronts.TryGetValue(h, out var fs)) reach = fs.Min(f => Planar.Distance(h.Point, f.Front) + Drop(j, f.Front));
					if (reach > o.MaxDrop) continue;
					_options[h].Add((j, feed, straight, AutoArrowPlanner.Score(straight, reach)));
				}
			}
	}

	private static int Copied(List<PointText> houses)
	{
		var shifts = houses
			.Where(h => h.Text.Trim().Length > 0)
			.GroupBy(h => h.Text.Trim(), StringComparer.OrdinalIgnoreCase)
			.Where(g => g.Count() == 2)
			.Select(g => g.OrderBy(h => h.Point.X).ThenBy(h => h.Point.Y).ToList())
			.Select(p => new XY(p[1].Point.X - p[0].Point.X, p[1].Point.Y - p[0].Point.Y))
			.Where(d => Math.Sqrt(d.X * d.X + d.Y * d.Y) > 50)
			.ToList();
		// A shift counts when more than ten shifts, including itself, lie within 20 m of it. At
		// least eleven pairs must therefore share roughly the same offset before any of them is
		// reported.
		return shifts.Count(d => shifts.Count(e => Planar.Distance(d, e) < 20) > 10);
	}

	/// <summary>
	/// The distance is 0 inside the ring. Outside it is measured to the segments between
	/// consecutive ring points, so the closing edge is included only when the ring repeats its
	/// first point.
	/// </summary>
	private static double RingDistance(XY p, List<XY> ring) =>
		Planar.PointInPolygon(p, ring) ? 0
			: Enumerable.Range(0, ring.Count - 1)
				.Min(i => Planar.DistanceToSegment(p, ring[i], ring[i + 1]));

	/// <summary>A square index envelope reaching <paramref name="r"/> either way from <paramref name="p"/>.</summary>
	private static Envelope Env(XY p, double r) => new(p.X - r, p.X + r, p.Y - r, p.Y + r);

	/// <summary>The drop for house <paramref name="house"/> being fed from site <paramref name="j"/>: the route
	/// along cables and roads between the two, memoised per site because every homepass on it asks.</summary>
	private double Drop(int j, XY house)
	{
		if (!_routes.TryGetValue(j, out var route)) _routes[j] = route = _costs.From(_sites[j].Point);
		// When the cost network gives no route from the site, the straight-line distance stands in
		// for the drop.
		return route is not null ? route(house) : Planar.Distance(house, _sites[j].Point);
	}

	/// <summary>
	/// The homepass no pole serves - farther than the pole limit from every pole, or with no pole in the drop
	/// limit - grouped where they lie within that limit of each other (each taken at the road it faces), and one
	/// place for a new pole per group: on the nearest road segment to the group's centre.
	/// </summary>
	public List<MissingPolePlace> Places(ISet<PointText>? skip = null)
	{
		var far = _o.MaxPoleToHomepass;
		var list = _free.Concat(_byArea.Select(x => x.H)).Where(h => (skip is null || !skip.Contains(h))
			&& (_nearestPole[h] > far || (_options.TryGetValue(h, out var p) && p.Count == 0))).ToList();
		var parent = Enumerable.Range(0, list.Count).ToArray();
		// This is union-find with path compression. Each homepass joins any other within the pole
		// limit, so groups chain: A–B and B–C merge even when A and C are far apart.
		int Find(int i) => parent[i] == i ? i : parent[i] = Find(parent[i]);
		var tree = new STRtree<int>();
		for (int i = 0; i < list.Count; i++) tree.Insert(Env(GroupPoint(list[i]), 0), i);
		for (int i = 0; i < list.Count; i++)
			foreach (int k in tree.Query(Env(GroupPoint(list[i]), far)))
				if (k > i && Planar.Distance(GroupPoint(list[i]), GroupPoint(list[k])) <= far) parent[Find(k)] = Find(i);
		var result = new List<MissingPolePlace>();
		foreach (var group in Enumerable.Range(0, list.Count).GroupBy(Find))
		{
			var members = group.Select(i => list[i]).ToList();
			var centre = new XY(members.Average(h => GroupPoint(h).X), members.Average(h => GroupPoint(h).Y));
			// On the nearest road segment when the drawing has roads, else at the group's centre.
			var at = _roadSegments.Count == 0 ? centre
				: _roadSegments.Select(s => Planar.ClosestPointOnSegment(centre, s.A, s.B)).MinBy(q => Planar.Distance(q, centre));
			result.Add(new MissingPolePlace(at, members,
				members.Max(h => _nearestPole[h]),
				members.Any(h => _options.TryGetValue(h, out var p) && p.Count == 0),
				members.Any(h => _fronts.ContainsKey(h) && _options[h].Count == 0)));
		}
		return result.OrderByDescending(p => p.NoArrow).ThenByDescending(p => p.Homepass.Count).ToList();

		// Grouping and the pole place use the road point of a homepass's first front, so homes
		// facing one road cluster along it. Homes without a front use their own point.
		XY GroupPoint(PointText h) => _fronts.TryGetValue(h, out var fs) ? fs[0].Road : h.Point;
	}

	/// <summary>
	/// Planning only: the plan, reading the same inputs the drawing step gets. Nothing is changed, and the
	/// Command that changes things builds its own from its own input.
	/// </summary>
	public AutoArrowPlan Plan(ISet<PointText>? skip = null)
	{
		bool IsSkipped(PointText h) => skip is not null && skip.Contains(h);
		// Skipped counts only homepass the plan would have decided about. A skipped homepass that
		// already has an arrow is not counted.
		var plan = new AutoArrowPlan { Skipped = _free.Concat(_byArea.Select(x => x.H)).Count(IsSkipped) };
		int c = _o.MaxHomepassPerFat;
		plan.Warnings.AddRange(_areaWarnings);
		foreach (var (h, p) in _inTwoAreas)
			plan.Warnings.Add(new FatAreaWarning($"HOMEPASS \"{h.Text}\" is inside two or more FAT AREAs - no arrow drawn, fix the overlap.", p));

		// Homepass per site: the ones it already has, then those its FAT AREA gives it.
		int[] total = _sites.Select(s => s.Old.Count).ToArray();
		int[] added = new int[_sites.Count];
		var assigned = new List<(PointText H, int J, bool New)>();
		foreach (var (h, s) in _byArea.Where(x => !IsSkipped(x.H)))
		{
			int j = _sites.IndexOf(s);
			total[j]++;
			added[j]++;
			assigned.Add((h, j, false));
		}

		var hs = _free.Where(h => !IsSkipped(h)).ToList();
		foreach (var h in hs.Where(h => _options[h].Count == 0))
		{
			plan.NoArrow.Add(h);
			plan.Warnings.Add(new FatAreaWarning(_fronts.ContainsKey(h)
				? $"HOMEPASS \"{h.Text}\" has no pole on the road it faces within the {_o.MaxDrop:0.#} m drop limit - no arrow drawn (a pole is missing on its road)."
				: $"HOMEPASS \"{h.Text}\" has no pole within the {_o.MaxDrop:0.#} m drop limit - no arrow drawn (a pole is missing).", h.Point));
		}

		// The free homepass go to sites: existing ones with room first, new FATs on poles where they pay off.
		int n = hs.Count;
		int m = _sites.Count;
		var opts = hs.Select(h => _options[h].Where(x => _sites[x.J].Fillable).Select(x => (J: x.J, Score: x.Score)).ToList()).ToList();
		// score by site, so the swap search looks up instead of scanning
		var scoreOf = opts.Select(l => l.ToDictionary(x => x.J, x => x.Score)).ToList();
		int[] cap = new int[m];
		// Existing sites offer only what is left under the per-FAT limit, never below zero. For
		// example, limit 16 with 13 already there gives 3. A new site on a pole offers the full
		// limit.
		for (int j = 0; j < m; j++) cap[j] = _sites[j].Existing ? Math.Max(0, c - total[j]) : c;
		var open = new bool[m];
		// Only existing, fillable sites with room start open. New sites open only when the greedy
		// pass or a later move puts homepass on them.
		for (int j = 0; j < m; j++) open[j] = _sites[j].Existing && _sites[j].Fillable && cap[j] > 0;
		var at = Enumerable.Repeat(-1, n).ToArray();
		var room = (int[])cap.Clone();
		double Cost()
		{
			double s = 0;
			// An unplaced homepass that had a choice pays UnplacedCost. One with no options costs
			// nothing, because no assignment could change it. Each open new site adds FatCost.
			for (int i = 0; i < n; i++) s += at[i] < 0 ? (opts[i].Count > 0 ? AutoArrowPlanner.UnplacedCost : 0) : scoreOf[i][at[i]];
			for (int j = 0; j < m; j++) if (open[j] && !_sites[j].Existing) s += _o.FatCost;
			return s;
		}
		// Room left per site from the current assignment; a new site left with nobody is closed again.
		void RecountRoom()
		{
			Array.Copy(cap, room, m);
			for (int i = 0; i < n; i++) if (at[i] >= 0) room[at[i]]--;
			// Room is rebuilt from scratch each call, so it always matches `at`. A new site that
			// ends up empty is closed so it stops paying FatCost.
			for (int j = 0; j < m; j++) if (open[j] && !_sites[j].Existing && room[j] == cap[j]) open[j] = false;
		}

		// The homepass each site could feed, cheapest first.
		var backers = new Dictionary<int, List<(int I, double Score)>>();
		for (int i = 0; i < n; i++) foreach (var (j, s) in opts[i]) { if (!backers.TryGetValue(j, out var l)) backers[j] = l = []; l.Add((i, s)); }
		foreach (var l in backers.Values) l.Sort((a, b) => a.Score.CompareTo(b.Score));
		// Greedy start: the homepass with the fewest choices first, each taking the site that also carries the most
		// still unplaced homepass that can use it (the cheapest on a tie).
		foreach (int i in Enumerable.Range(0, n).OrderBy(i => opts[i].Count))
		{
			if (at[i] >= 0 || opts[i].Count == 0) continue;
			(int site, List<int> carried, double was)? best = null;
			foreach (var (j, s) in opts[i])
				if (room[j] > 0)
				{
					var carried = new List<int> { i };
					double was = s;
					foreach (var (b, sb) in backers[j])
					{
						// The homepass carried never exceed the site's room. The one being placed
						// is always first, and the cheapest unplaced backers fill what is left.
						if (carried.Count >= room[j]) break;
						if (b == i || at[b] >= 0) continue;
						carried.Add(b);
						was += sb;
					}
					// Carrying more homepass beats a lower score. Cost breaks only exact ties in
					// the count, which pulls homes onto fewer sites.
					if (best is null || carried.Count > best.Value.carried.Count || (carried.Count == best.Value.carried.Count && was < best.Value.was))
						best = (j, carried, was);
				}
			if (best is { } r)
			{
				open[r.site] = true;
				foreach (int h in r.carried) at[h] = r.site;
				room[r.site] -= r.carried.Count;
			}
		}
		RecountRoom();
		double cost = Cost();
		// At most ten rounds of reassign-and-prune run. The loop stops as soon as a round fails to
		// lower the total cost by more than 1e-6.
		for (int pass = 0; pass < 10 && n > 0; pass++)
		{
			var sites = Enumerable.Range(0, m).Where(j => open[j]).ToList();
			var k = new Dictionary<int, int>();
			for (int idx = 0; idx < sites.Count; idx++) k[sites[idx]] = idx;
			// Only open sites can take homepass in the flow. A homepass whose options are all
			// closed stays unplaced this round.
			var weights = opts.Select(l => (IReadOnlyList<(int J, double C)>)l.Where(x => k.ContainsKey(x.J)).Select(x => (k[x.J], x.Score)).ToList()).ToList();
			// Full capacities are passed, not room, because the flow reassigns every homepass,
			// including those the greedy start had placed.
			var part = MinCostFlow.Assign(weights, sites.Select(j => cap[j]).ToList(), AutoArrowPlanner.UnplacedCost);
			for (int i = 0; i < n; i++) at[i] = part[i] < 0 ? -1 : sites[part[i]];
			RecountRoom();
			// A new site's homepass move together to a closed new site all of them reach, when that costs less.
			foreach (int j in Enumerable.Range(0, m).Where(j => open[j] && !_sites[j].Existing).ToList())
			{
				var group = Enumerable.Range(0, n).Where(i => at[i] == j).ToList();
				if (group.Count == 0) continue;
				double best = group.Sum(i => scoreOf[i][j]);
				int to = j;
				// Only the first member's options are tried as targets, so a target must appear in
				// every member's options to pass the check below.
				foreach (var (alt, _) in opts[group[0]])
				{
					if (alt == j || open[alt] || _sites[alt].Existing) continue;
					double sum = 0;
					bool ok = true;
					foreach (int i in group)
					{
						if (!scoreOf[i].TryGetValue(alt, out var sc)) { ok = false; break; }
						sum += sc;
					}
					// The 1e-6 margin keeps equal-cost moves from swapping back and forth.
					if (ok && sum < best - 1e-6) { best = sum; to = alt; }
				}
				if (to != j)
				{
					open[j] = false; open[to] = true;
					foreach (int i in group) at[i] = to;
				}
			}
			RecountRoom();
			// A new site is closed when its homepass all fit on other open sites for less extra than a new FAT
			// costs - the least used first.
			foreach (int j in Enumerable.Range(0, m).Where(j => open[j] && !_sites[j].Existing && room[j] > 0).OrderBy(j => cap[j] - room[j]).ToList())
			{
				var users = Enumerable.Range(0, n).Where(i => at[i] == j).ToList();
				var trial = (int[])room.Clone();
				var carried = new List<(int I, int To)>();
				double extra = 0;
				bool ok = true;
				// Homepass with the fewest other open sites are re-placed first, so the scarce
				// choices are not taken by those with more options.
				foreach (int i in users.OrderBy(i => opts[i].Count(x => open[x.J] && x.J != j)))
				{
					var to = opts[i].Where(x => x.J != j && open[x.J] && trial[x.J] > 0)
						.OrderBy(x => x.Score).Select(x => (int?)x.J).FirstOrDefault();
					if (to is not int t) { ok = false; break; }
					trial[t]--; carried.Add((i, t)); extra += scoreOf[i][t] - scoreOf[i][j];
				}
				// Closing pays off only when every user finds room elsewhere and the extra score
				// is less than the FatCost saved.
				if (ok && extra < _o.FatCost)
				{
					foreach (var (i, t) in carried) at[i] = t;
					// room takes the trial counts, and the closed site's room is reset to full,
					// keeping room consistent without calling RecountRoom.
					open[j] = false; room = trial; room[j] = cap[j];
				}
			}
			RecountRoom();
			double again = Cost();
			// Cost includes FatCost for open new sites, so closing sites counts as progress here.
			if (again >= cost - 1e-6) break;
			cost = again;
		}
		RecountRoom();

		// Crossing arrows: swap the two homepass' sites when each can use the other's, else move one of them to a
		// site with room where it crosses fewer arrows.
		int CrossingsOf(int house, int site, STRtree<int> tree)
		{
			var a = _sites[site].Point;
			return tree.Query(SegEnv(a, hs[house].Point)).Count(q => q != house && at[q] >= 0 && at[q] != site
				&& Crosses(a, hs[house].Point, _sites[at[q]].Point, hs[q].Point));
		}
		bool MoveOff(int house, int to, STRtree<int> tree)
		{
			// A move needs room, must be one of the homepass's options, and must strictly lower
			// its crossings. Equal counts are refused so moves cannot cycle.
			if (room[to] <= 0 || !scoreOf[house].ContainsKey(to) || CrossingsOf(house, to, tree) >= CrossingsOf(house, at[house], tree)) return false;
			room[at[house]]++;
			room[to]--;
			at[house] = to;
			return true;
		}
		// The segment tree is built once per pass and is stale after a change. The done set keeps
		// any homepass from being changed twice within a pass. At most fifty passes run, and the
		// loop stops when a pass untangles nothing.
		for (int pass = 0; pass < 50; pass++)
		{
			var tree = new STRtree<int>();
			for (int i = 0; i < n; i++)
				if (at[i] >= 0) tree.Insert(SegEnv(_sites[at[i]].Point, hs[i].Point), i);
			var done = new HashSet<int>();
			int untangled = 0;
			for (int i = 0; i < n; i++)
			{
				if (at[i] < 0 || done.Contains(i)) continue;
				foreach (int q in tree.Query(SegEnv(_sites[at[i]].Point, hs[i].Point)))
				{
					if (q == i || done.Contains(q) || at[q] < 0 || at[q] == at[i]
						|| !Crosses(_sites[at[i]].Point, hs[i].Point, _sites[at[q]].Point, hs[q].Point)) continue;
					// A swap leaves both sites' room counts unchanged, so only a one-sided move
					// adjusts room.
					if (scoreOf[i].ContainsKey(at[q]) && scoreOf[q].ContainsKey(at[i])) (at[i], at[q]) = (at[q], at[i]);
					else if (!MoveOff(i, at[q], tree) && !MoveOff(q, at[i], tree)) continue;
					done.Add(i);
					done.Add(q);
					untangled++;
					break;
				}
			}
			if (untangled == 0) break;
		}

		for (int i = 0; i < n; i++)
		{
			if (at[i] < 0)
			{
				if (opts[i].Count > 0)
					plan.Warnings.Add(new FatAreaWarning($"HOMEPASS \"{hs[i].Text}\" - every pole within the drop limit is full ({c} homepass) - no arrow drawn.", hs[i].Point));
			}
			else
			{
				total[at[i]]++;
				added[at[i]]++;
				assigned.Add((hs[i], at[i], true));
			}
		}

		// The planned arrows first, then the existing ones, so a planned arrow is marked when it crosses either.
		var segs = new List<(XY A, XY B, int J, int Index)>();
		foreach (var (h, j, _) in assigned) segs.Add((_sites[j].Point, h.Point, j, segs.Count));
		int planned = segs.Count;
		// Existing arrows get index -1 and come after the planned ones, so only the first
		// `planned` segments are marked. They still count as crossings.
		foreach (var (h, s) in _linked) segs.Add((s.Point, h.Point, _sites.IndexOf(s), -1));
		var segTree = new STRtree<int>();
		for (int i = 0; i < segs.Count; i++) segTree.Insert(SegEnv(segs[i].A, segs[i].B), i);
		for (int i = 0; i < planned; i++)
		{
			var (h, j, _) = assigned[i];
			double drop = Drop(j, h.Point);
			// A route with no way through gives infinity, and the straight distance is reported in
			// its place.
			if (double.IsPositiveInfinity(drop)) drop = Planar.Distance(h.Point, _sites[j].Point);
			double straight = Planar.Distance(h.Point, _sites[j].Point);
			var mark = ArrowMark.None;
			// Only one mark is kept per arrow, in this order: far from every pole first, then
			// crossing, then long drop. A crossing with an arrow from the same site is not
			// counted.
			if (_nearestPole[h] > _o.MaxPoleToHomepass) mark = ArrowMark.Far;
			else if (segTree.Query(SegEnv(segs[i].A, segs[i].B)).Any(q => q != i && segs[q].J != j && Crosses(segs[i].A, segs[i].B, segs[q].A, segs[q].B))) mark = ArrowMark.Crossed;
			else if (drop > _o.CheckDrop) mark = ArrowMark.Long;
			plan.Arrows.Add(new PlannedArrow(_sites[j].Point, h, drop, straight, mark));
		}

		for (int j = 0; j < m; j++)
		{
			if (added[j] == 0) continue;
			var s = _sites[j];
			plan.Fats.Add(new PlannedFat(s.Point, total[j], added[j], s.Existing, s.Fat?.Id ?? ""));
			string name = s.Fat?.Id is { Length: > 0 } id ? "FAT " + id : "The FAT pole";
			// Only existing sites can exceed the limit, since a new site's capacity is the limit
			// itself. The excess comes from FAT AREA placements, which ignore capacity.
			if (s.Existing && total[j] > c)
				plan.Warnings.Add(new FatAreaWarning($"{name} now has {total[j]} homepass (max {c}).", s.Point));
			// This warning applies only when the site's old homepass lie in some FAT AREA and the
			// plan added free homepass, which by definition lie in none.
			if (s.Existing && s.Old.Count > 0 && assigned.Any(x => x.New && x.J == j)
				&& _in.FatAreas.Any(r => s.Old.Any(h => Planar.PointInPolygon(h.Point, r.Ring))))
				plan.Warnings.Add(new FatAreaWarning($"{name} got {assigned.Count(x => x.New && x.J == j)} homepass outside its FAT AREA - run FAT Area (KJTFATAREA) again for it.", s.Point));
		}
		return plan;
	}

	/// <summary>The bounding box of a segment.</summary>
	private static NetTopologySuite.Geometries.Envelope SegEnv(XY a, XY b) => new(a.X, b.X, a.Y, b.Y);

	/// <summary>Whether two collinear-free segments cross properly (touching at an end doesn't count).</summary>
	public static bool Crosses(XY a, XY b, XY c, XY d)
	{
		double Cross(XY o, XY p, XY q) => (p.X - o.X) * (q.Y - o.Y) - (p.Y - o.Y) * (q.X - o.X);
		double c1 = Cross(c, d, a), c2 = Cross(c, d, b), c3 = Cross(a, b, c), c4 = Cross(a, b, d);
		// Strict signs mean a shared endpoint, a touch or a collinear overlap never counts as a
		// crossing.
		return c1 * c2 < 0 && c3 * c4 < 0;
	}

	/// <summary>One FAT as the drawing layer sees it: where it is and the homepass that are to be fed from it.</summary>
	internal sealed class Site
	{
		public required XY Point { get; init; }
		/// <summary>True for a site already in the drawing - a FAT block, or a pole or point an existing arrow
		/// starts at.</summary>
		public bool Existing { get; init; }
		/// <summary>The FAT block when the site is one; its id names the FAT in the plan.</summary>
		public FatBlock? Fat { get; init; }
		/// <summary>False for a point whose only job is to anchor an old line - an arrow-only site with no block,
		/// which nothing counts or draws but which those lines are kept against.</summary>
		public bool Fillable { get; init; } = true;
		/// <summary>The homepass whose arrows already start at this site in the drawing.</summary>
		public List<PointText> Old { get; } = [];
	}
}
