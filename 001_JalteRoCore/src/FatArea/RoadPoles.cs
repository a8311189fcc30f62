/*
 * Picks the poles that serve one house front by walking a graph of poles and spans. The
 * constructor indexes road segments, poles and spans in STR trees. It also stores each span on
 * both of its poles with the span's folded angle and length, and flags junction poles. For seeds
 * the walk with poles and spans near the front's road point. It then follows spans that keep their
 * direction, up to maxAlong, and takes short branches off junction poles. When any roads exist,
 * Straight and Sideways test the seeds against them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JalteRo.Core.Export;
using JalteRo.Core.Geo;
using NetTopologySuite.Geometries;
using NetTopologySuite.Index.Strtree;

namespace JalteRo.Core.FatArea;

/// <summary>Finds the poles along the road in front of a house: straight pole lines are followed, and at junctions a short branch is taken.</summary>
public sealed class RoadPoles
{
    readonly IReadOnlyList<XY> _poles;
    /// <summary>
    /// One list per pole, with an entry for each span at that pole: the pole at the other end, the
    /// span's angle in [0, 180) and its length.
    /// </summary>
    readonly List<(int Pole, double Angle, double Length)>[] _adj;
    readonly bool[] _junction;
    readonly List<(int, int)> _spans;
    readonly bool _hasRoads;
    readonly double _turn;
    readonly double _roadReach;
    readonly double _maxSpan;
    readonly double _junctionReach;
    /// <summary>
    /// Fixed tolerance for Sideways: each sample point must lie within this distance of a road
    /// segment.
    /// </summary>
    const double InRoad = 5;
    readonly STRtree<int> _spanTree = new();
    readonly STRtree<int> _poleTree = new();
    readonly STRtree<(XY, XY)> _road = new();

    public RoadPoles(IReadOnlyList<XY> poles, List<(int, int)> spans, IReadOnlyList<IReadOnlyList<XY>> roads,
        double roadReach = 9, double maxSpan = 60, double junctionReach = 30, double turn = 35)
    {
        _junctionReach = junctionReach;
        _poles = poles;
        _spans = spans;
        _turn = turn;
        _roadReach = roadReach;
        _maxSpan = maxSpan;
        foreach (var road in roads)
        {
            for (int s = 0; s + 1 < road.Count; s++)
            {
                // Envelope orders its bounds itself, so a segment drawn in any direction still
                // gets a correct box.
                _road.Insert(new Envelope(road[s].X, road[s + 1].X, road[s].Y, road[s + 1].Y), (road[s], road[s + 1]));
                _hasRoads = true;
            }
        }

        _adj = new List<(int, double, double)>[poles.Count];
        for (int p = 0; p < poles.Count; p++)
        {
            _adj[p] = [];
            _poleTree.Insert(new Envelope(poles[p].X, poles[p].X, poles[p].Y, poles[p].Y), p);
        }

        for (int s = 0; s < spans.Count; s++)
        {
            var (a, b) = spans[s];
            double angle = LineAngle(poles[a], poles[b]);
            double length = Planar.Distance(poles[a], poles[b]);
            _adj[a].Add((b, angle, length));
            _adj[b].Add((a, angle, length));
            _spanTree.Insert(new Envelope(poles[a].X, poles[b].X, poles[a].Y, poles[b].Y), s);
        }

        // a pole is a junction when two of its spans turn against each other
        _junction = new bool[poles.Count];
        for (int p = 0; p < poles.Count; p++)
        {
            var adj = _adj[p];
            // With turn 35, spans at 0° and 90° differ by 90, so the pole is a junction. Spans at
            // 10° and 170° differ by only 20, so it is not. A pole with a single span compares
            // that span with itself, which gives 0, so it is never a junction.
            _junction[p] = adj.Any(x => adj.Any(y => AngleDiff(x.Angle, y.Angle) > turn));
        }
    }

    /// <summary>
    /// Returns pole indexes. maxAlong caps the summed span length walked along straight lines from
    /// a seed.
    /// </summary>
    public HashSet<int> For(HouseFront front, double maxAlong)
    {
        var hit = new HashSet<int>();
        double frontAngle = LineAngle(new XY(0, 0), front.Along);
        double reach = front.Width / 2 + _roadReach;
        XY road = front.Road;
        var best = new Dictionary<int, double>();
        var queue = new Queue<(int Pole, double Angle, double Dist)>();
        var branches = new Queue<(int Pole, double Angle, double Dist)>();
        double span = _maxSpan;

        foreach (int k in _poleTree.Query(new Envelope(road.X - span, road.X + span, road.Y - span, road.Y + span)))
        {
            var rel = new XY(_poles[k].X - road.X, _poles[k].Y - road.Y);
            // along is rel projected on front.Along, and across is its perpendicular part, taken
            // as an absolute value.
            double along = rel.X * front.Along.X + rel.Y * front.Along.Y;
            double across = Math.Abs(-rel.X * front.Along.Y + rel.Y * front.Along.X);
            // A pole farther across than reach is kept only if the path from its foot point stays
            // in a road. A pole farther along than reach is kept only if the road runs straight
            // out to it.
            if (across > Math.Max(reach, front.Width / 2 + _junctionReach) || Math.Abs(along) > span) continue;
            if (Math.Abs(along) > reach && !Straight(road, front.Along, along, front.Width / 2 + 3)) continue;
            if (across > reach && !Sideways(new XY(road.X + front.Along.X * along, road.Y + front.Along.Y * along), _poles[k])) continue;
            queue.Enqueue((k, frontAngle, Math.Abs(along)));
        }

        // Roughly parallel spans that pass within reach of the road point seed both of their ends.
        // Each end starts with its distance from the foot point.
        foreach (int s in _spanTree.Query(new Envelope(road.X - reach, road.X + reach, road.Y - reach, road.Y + reach)))
        {
            var (a, b) = _spans[s];
            double angle = LineAngle(_poles[a], _poles[b]);
            if (AngleDiff(angle, frontAngle) > _turn || Planar.DistanceToSegment(road, _poles[a], _poles[b]) > reach) continue;
            XY foot = Planar.ClosestPointOnSegment(road, _poles[a], _poles[b]);
            queue.Enqueue((a, angle, Planar.Distance(foot, _poles[a])));
            queue.Enqueue((b, angle, Planar.Distance(foot, _poles[b])));
        }

        while (queue.Count > 0)
        {
            var (pole, angle, dist) = queue.Dequeue();
            // A pole is expanded again only when it is reached with a shorter distance, so the
            // loop terminates.
            if (best.TryGetValue(pole, out double seen) && seen <= dist) continue;
            best[pole] = dist;
            hit.Add(pole);
            foreach (var (next, nextAngle, length) in _adj[pole])
            {
                if (AngleDiff(nextAngle, angle) <= _turn)
                {
                    if (dist + length <= maxAlong) queue.Enqueue((next, nextAngle, dist + length));
                }
                else if (_junction[pole])
                {
                    // A turning neighbour close to the current line, and within twice reach of
                    // this pole, is hit directly. A turning span up to junctionReach long starts a
                    // branch walk instead.
                    if (OffLine(_poles[next], _poles[pole], angle) <= reach && Planar.Distance(_poles[pole], _poles[next]) <= 2 * reach)
                        hit.Add(next);
                    if (length <= _junctionReach) branches.Enqueue((next, nextAngle, length));
                }
            }
        }

        // Branch walks keep their own distance table. They follow straight spans only, stop once
        // junctionReach is used up, and never open further branches.
        var branchBest = new Dictionary<int, double>();
        while (branches.Count > 0)
        {
            var (pole, angle, dist) = branches.Dequeue();
            if (branchBest.TryGetValue(pole, out double seen) && seen <= dist) continue;
            branchBest[pole] = dist;
            hit.Add(pole);
            foreach (var (next, nextAngle, length) in _adj[pole])
            {
                if (AngleDiff(nextAngle, angle) <= _turn && dist + length <= _junctionReach)
                    branches.Enqueue((next, nextAngle, dist + length));
            }
        }

        return hit;
    }

    /// <summary>True when every step along the direction stays on a road (or there are no roads at all).</summary>
    bool Straight(XY from, XY dir, double length, double half)
    {
        if (!_hasRoads) return true;
        // The line is sampled about every 2 units: length 9 gives ceil(4.5) = 5 steps of 1.8.
        // Sampling starts at step 1, so the start point itself is not tested. A negative length
        // walks backwards along dir.
        int steps = Math.Max(1, (int)Math.Ceiling(Math.Abs(length) / 2));
        for (int step = 1; step <= steps; step++)
        {
            double t = length * step / steps;
            var p = new XY(from.X + dir.X * t, from.Y + dir.Y * t);
            if (!_road.Query(new Envelope(p.X - half, p.X + half, p.Y - half, p.Y + half))
                      .Any(s => Planar.DistanceToSegment(p, s.Item1, s.Item2) <= half))
                return false;
        }
        return true;
    }

    /// <summary>True when the way from the road point to the pole stays inside a road (or there are no roads at all).</summary>
    bool Sideways(XY from, XY to)
    {
        if (!_hasRoads) return true;
        double distance = Planar.Distance(from, to);
        int steps = Math.Max(1, (int)Math.Ceiling(distance / 2));
        // Here step starts at 0, so both the road point and the pole are tested.
        for (int step = 0; step <= steps; step++)
        {
            double t = (double)step / steps;
            var p = new XY(from.X + (to.X - from.X) * t, from.Y + (to.Y - from.Y) * t);
            if (!_road.Query(new Envelope(p.X - InRoad, p.X + InRoad, p.Y - InRoad, p.Y + InRoad))
                      .Any(s => Planar.DistanceToSegment(p, s.Item1, s.Item2) <= InRoad))
                return false;
        }
        return true;
    }

    static double OffLine(XY p, XY origin, double angle)
    {
        double rad = angle * Math.PI / 180;
        // Perpendicular distance from p to the line through origin that runs at the given angle in
        // degrees.
        return Math.Abs(-(p.X - origin.X) * Math.Sin(rad) + (p.Y - origin.Y) * Math.Cos(rad));
    }

    /// <summary>Direction of a line in degrees, folded into [0, 180).</summary>
    static double LineAngle(XY a, XY b)
    {
        double angle = Math.Atan2(b.Y - a.Y, b.X - a.X) * 180 / Math.PI;
        if (angle < 0) angle += 180;
        // -30° becomes 150°. Atan2 returns π for a line pointing along -X, which gives 180 here
        // and is folded to 0.
        return angle >= 180 ? angle - 180 : angle;
    }

    static double AngleDiff(double a, double b)
    {
        // Angles are undirected, so 10 and 170 give 160, which folds to 20. The result always lies
        // in [0, 90].
        double diff = Math.Abs(a - b) % 180;
        return diff > 90 ? 180 - diff : diff;
    }
}
