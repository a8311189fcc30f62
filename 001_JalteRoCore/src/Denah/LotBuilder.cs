using System;
using System.Collections.Generic;
using System.Linq;
using JalteRo.Core.Export;
using NetTopologySuite.Geometries;
using NetTopologySuite.Index.Strtree;
using NetTopologySuite.LinearReferencing;
using NetTopologySuite.Operation.Overlay;
using NetTopologySuite.Operation.OverlayNG;
using NetTopologySuite.Operation.Polygonize;

namespace JalteRo.Core.Denah;

public static class LotBuilder
{
  private static readonly GeometryFactory Gf = new(new PrecisionModel(), 0);
  private static readonly PrecisionModel Snap = new(10000); // 0.0001 m grid

  /// <summary>
  /// Lots for the HOMEPASS texts along the road edges: one per text where
  /// there is room, shared where there is not, and the wall lines between
  /// them that do not lie on a road edge.
  /// </summary>
  public static LotResult Build(IReadOnlyList<IReadOnlyList<XY>> roadEdges, IReadOnlyList<PointText> texts, LotOptions o)
  {
    var r = new LotResult();
    var roads = new List<Road>();
    foreach (var v in roadEdges)
    {
      var c = Dedup(v);
      if (c.Length < 2) continue;
      var line = Gf.CreateLineString(c);
      roads.Add(new Road { Line = line, Index = new LengthIndexedLine(line), Length = line.Length });
    }
    if (roads.Count == 0 || texts.Count == 0) return r;

    var roadTree = new STRtree<int>();
    for (var i = 0; i < roads.Count; i++) roadTree.Insert(roads[i].Line.EnvelopeInternal, i);

    // Blocks: the faces the road edges enclose, short gaps at loose ends
    // closed.
    var blocks = Blocks(roads, o.GapClose);
    var blockTree = new STRtree<Polygon>();
    foreach (var b in blocks) blockTree.Insert(b.EnvelopeInternal, b);
    Polygon? Block(XY at)
    {
      var p = new Coordinate(at.X, at.Y);
      return blockTree.Query(new Envelope(p)).FirstOrDefault(b => b.Covers(Gf.CreatePoint(p)));
    }

    var all = texts.Select(t => Assign(t, roads, roadTree, o.MaxRoadDistance)).ToList();

    // Houses by road and side, in order of station.
    var byRow = all.Where(h => h.Road >= 0).GroupBy(h => (h.Road, h.Side)).ToDictionary(g => g.Key, g => g.OrderBy(h => h.Station).ToList());

    var rows = new Dictionary<(int Road, int Side), List<List<House>>>();
    var far = all.Where(h => h.Road < 0).ToList();
    // Rows are walked in station order, so a column's first house is the earliest station in it;
    // every later house is measured against that one only, not against the previous house.
    foreach (var ((rdg, sd), hs) in byRow)
    {
      // A house too close to the column's first becomes a leftover; of two
      // at different offsets, the one nearer the road keeps the column.
      var cols = new List<List<House>>();
      foreach (var h in hs)
      {
        var b = cols.LastOrDefault();
        if (b is not null)
        {
          var ds = h.Station - b[0].Station;
          var dp = h.Off - b[0].Off;
          if (ds < o.SameBuilding || (ds < o.Frontage && Math.Abs(dp) >= o.ParallelMin))
          {
            // Only a house at least ParallelMin nearer the road displaces the column's first; the
            // displaced one joins the leftovers and is placed later.
            if (dp <= -o.ParallelMin)
            {
              far.Add(b[0]);
              b[0] = h;
            }
            else far.Add(h);
            continue;
          }
        }
        cols.Add([h]);
      }
      rows[(rdg, sd)] = cols;
    }

    // Lots: one per column.
    var lots = new List<Lot>();
    foreach (var ((rdg, sd), cols) in rows)
    {
      var road = roads[rdg];
      var stations = cols.Select(c => c.Average(h => h.Station)).ToList();
      var rowLots = new List<RowLot>();
      for (var i = 0; i < cols.Count; i++)
      {
        // Halfway to the neighbour each way, at most MaxHalfWidth each.
        var l = i == 0 ? stations[i] - o.HalfWidth : Math.Max((stations[i - 1] + stations[i]) / 2, stations[i] - o.MaxHalfWidth);
        var ri = i == cols.Count - 1 ? stations[i] + o.HalfWidth : Math.Min((stations[i] + stations[i+1]) / 2, stations[i] + o.MaxHalfWidth);
        // Clamped to the road's own length, so a lot never runs past either end of its edge.
        l = Math.Max(l, 0);
        ri = Math.Min(ri, road.Length);
        // A lot under half a metre wide after clamping goes back to the leftovers rather than
        // becoming a sliver.
        if (ri - l < 0.5)
        {
          far.AddRange(cols[i]);
          continue;
        }
        rowLots.Add(new RowLot { Houses = cols[i], Left = l, Right = ri, Station = stations[i] });
      }

      // Runs: split up where the carriageway turns; each gets its backs and
      // then its lot shapes.
      var runs = Runs(road, sd, rowLots, o);
      // All backs of the row are set before any box is built, because Box reads U0, U1, B0 and B1
      // from every lot.
      foreach (var run in runs) Backs(run, road, (rdg, sd), roads, roadTree, rows, o);

      foreach (var run in runs)
      foreach (var l in run.Lots)
      {
        // Block may be null for a house outside every enclosed face; Box then closes the shape
        // along the road itself.
        var f = Box(run, l, road, Block(l.At));
        if (f is null || f.Area < 0.5)
        {
          far.AddRange(l.Houses);
          continue;
        }
        var hs = l.Houses.Select(h => h.Text).ToList();
        lots.Add(new Lot { Houses = hs, Shape = Own(f, hs, l.At), At = l.At, Frame = run });
        if (l.Houses.Count > 1)
          r.Warnings.Add(new LotWarning($"{l.Houses.Count} HOMEPASS texts share one lot ({string.Join(", ", l.Houses.Select(h => h.Text.Text))}).", l.At));
      }
    }
    // Counted before leftovers are placed, so this holds only the houses seated in their row lots.
    r.RowHouses = lots.Sum(l => l.Houses.Count);

    // Overlapping lots settled between each other.
    Unoverlap(lots, o.ParallelMin);

    if (far.Count > 0)
    {
      var missed = new List<House>();

      // Leftover texts standing in a lot already made: a lot of their own
      // from the host's back, else cut between the two; failing both, the
      // host takes the text too. Texts near a road first, nearest first.
      foreach (var h in far.OrderBy(x => x.Road < 0 ? 1 : 0).ThenBy(x => x.Off).ToList())
      {
        var pt = new Coordinate(h.Text.Point.X, h.Text.Point.Y);
        // Only row lots carry a Frame; far boxes added later have none and are never used as a
        // host here.
        var host = lots.FirstOrDefault(l => l.Frame is not null && l.Shape.EnvelopeInternal.Contains(pt) && l.Shape.Covers(Gf.CreatePoint(pt)));
        if (host is null)
        {
          missed.Add(h);
          continue;
        }
        var f = host.Frame!;
        var vh = f.V(pt);
        var vo = host.Houses.Max(t => f.V(new Coordinate(t.Point.X, t.Point.Y)));
        Geometry? take = null, rest = null;
        // The leftover stands at least ParallelMin deeper than the host's deepest text, so the
        // host is cut parallel to the frontage at the midpoint depth and the text takes the back
        // part.
        if (vh - vo >= o.ParallelMin)
        {
          var mid = (vo + vh) / 2;
          var us = host.Shape.Coordinates.Select(f.U).ToList();
          // The cutter reaches 10 m past the shape on three sides, so it spans the whole back of
          // the host whatever its outline.
          var back = host.Shape.Coordinates.Max(f.V) + 10;
          var cutter = Gf.CreatePolygon(new[]
          {
            f.At(us.Min() - 10, mid), f.At(us.Max() + 10, mid), f.At(us.Max() + 10, back), f.At(us.Min() - 10, back), f.At(us.Min() - 10, mid)
          });
          take = Own(Op(host.Shape, cutter, SpatialFunction.Intersection), [h.Text], h.Text.Point);
          rest = Own(Op(host.Shape, cutter, SpatialFunction.Difference), host.Houses, host.At);
        }
        // If the depth cut leaves a piece under 1 m², Cut tries the general half-plane split
        // instead.
        if (take is null || rest is null || take.Area < 1 || rest.Area < 1)
        {
          if (Cut(host, h.Text, o.ParallelMin) is { } cut)
          {
            take = cut.Take;
            rest = cut.Remainder;
          }
        }
        // With neither cut usable, the text shares the host's lot and a warning is raised.
        if (take is null || rest is null || take.Area < 1 || rest.Area < 1)
        {
          host.Houses.Add(h.Text);
          r.Warnings.Add(new LotWarning($"{host.Houses.Count} HOMEPASS texts share one lot ({string.Join(", ", host.Houses.Select(t => t.Text))}).", h.Text.Point));
        }
        else
        {
          host.Shape = rest;
          lots.Add(new Lot { Houses = [h.Text], Shape = take, At = h.Text.Point, Frame = f });
          r.SplitHouses++;
        }
      }

      // The union of all lots made so far; far boxes are clipped against it and it grows as each
      // box is added.
      var cover = lots.Count > 0 ? Areal(NetTopologySuite.Operation.Union.UnaryUnionOp.Union(lots.Select(l => Areal(l.Shape)).ToList())) : Gf.CreateMultiPolygon();

      // The rest: boxes of their own, clipped to their block and clear of
      // the lots made.
      foreach (var (h, box) in FarBoxes(missed, roads, roadTree, o))
      {
        var pt = new Coordinate(h.Text.Point.X, h.Text.Point.Y);
        var inBlock = (Geometry)box;
        var bl = Block(h.Text.Point);
        if (bl is not null) inBlock = Op(inBlock, bl, SpatialFunction.Intersection);
        inBlock = Op(inBlock, cover, SpatialFunction.Difference);
        // Only the piece that covers the text is kept; a box split by the block edge or a lot
        // drops its other pieces.
        var part = Parts(inBlock).FirstOrDefault(p => p.Covers(Gf.CreatePoint(pt)));

        if (part is null)
        {
          // No room outside the lots: cut one from the lot the text stands in.
          var host = lots.FirstOrDefault(l => l.Shape.EnvelopeInternal.Contains(pt) && l.Shape.Covers(Gf.CreatePoint(pt)));
          if (host is not null && Cut(host, h.Text, o.ParallelMin) is { } cut)
          {
            host.Shape = cut.Remainder;
            lots.Add(new Lot { Houses = [h.Text], Shape = cut.Take, At = h.Text.Point, Frame = host.Frame });
            r.SplitHouses++;
            continue;
          }
        }

        // When Cut also fails, the largest remaining piece is used even though it does not cover
        // the text.
        if (part is null) part = Parts(inBlock).OrderByDescending(x => x.Area).FirstOrDefault();
        if (part is null || part.Area < 1)
        {
          r.Warnings.Add(new LotWarning($"HOMEPASS \"{h.Text.Text}\": no room for a lot - check the DENAH around it.", h.Text.Point));
          continue;
        }
        lots.Add(new Lot { Houses = [h.Text], Shape = part, At = h.Text.Point });
        // The new box joins the cover, so later boxes cannot overlap it.
        cover = Op(cover, part, SpatialFunction.Union);
        r.SplitHouses++;
        r.Warnings.Add(new LotWarning($"HOMEPASS \"{h.Text.Text}\" faces no road edge (more than {o.MaxRoadDistance:0} m away, or past the end of one) - its lot is a box of its own, check it.", h.Text.Point));
      }
    }

    // Too narrow single-house lots widened at a neighbour's expense.
    Widen(lots, o);

    // Borders.
    var bordersG = new List<Geometry>();
    foreach (var l in lots)
        foreach (var part in Parts(l.Shape).Where(p => p.Area > 0.5))
    {
      // Pieces of half a square metre and less are left out of both the borders and the reported
      // lots.
      bordersG.Add(part.ExteriorRing);
      r.Lots.Add((l.Houses, part.ExteriorRing.Coordinates.Select(c => new XY(c.X, c.Y)).ToList()));
    }
    if (bordersG.Count == 0) return r;

    // Walls: the lot borders and the roads noded together; the pieces that
    // do not lie on a road.
    var noded = NetTopologySuite.Operation.OverlayNG.UnaryUnionNG.Union(
      Gf.BuildGeometry(bordersG.Concat(roads.Select(rd => rd.Line)).ToList()), new PrecisionModel(1000));
    var outer = new List<(XY A, XY B)>();
    for (var i = 0; i < noded.NumGeometries; i++)
    {
      var c = noded.GetGeometryN(i).Coordinates;
      for (var k = 0; k + 1 < c.Length; k++)
      {
        var mid = new Coordinate((c[k].X+c[k+1].X)/2, (c[k].Y+c[k+1].Y)/2);
        var e = new Envelope(mid); e.ExpandBy(0.05);
        var pt2 = Gf.CreatePoint(mid);
        // A segment counts as on a road when its midpoint lies within 0.02 m of any road line.
        var onRoad = roadTree.Query(e).Any(j => roads[j].Line.Distance(pt2) < 0.02);
        if (!onRoad) outer.Add((new XY(c[k].X, c[k].Y), new XY(c[k + 1].X, c[k + 1].Y)));
      }
    }

    var unmerged = LotLines.Clean(outer, roadEdges, o.Snap);
    var pruned = LotCells.Prune(unmerged, roadEdges, texts, o.Snap);
    var fin = LotCells.Divide(pruned, roadEdges, texts, o.ParallelMin, o.Snap);
    r.Lines.AddRange(fin);
    return r;
  }

  // --- types -------------------------------------------------------------

  private sealed class Road
  {
    public LineString Line = null!;
    public LengthIndexedLine Index = null!;
    public double Length;
    /// <summary>
    /// The station is clamped to [0, Length], so tangents taken near an end stay on the line.
    /// </summary>
    public Coordinate At(double s) => Index.ExtractPoint(Math.Max(0, Math.Min(Length, s)));
  }
  private sealed class House
  {
    public PointText Text = null!;
    public int Road = -1, Side;
    public double Station, Off;
  }
  private sealed class RowLot
  {
    public List<House> Houses = null!;
    public double Left, Right, Station;
    /// <summary>
    /// U0 and U1 are the lot ends along the run frame; B0 and B1 are the back depths at those ends,
    /// in the same frame.
    /// </summary>
    public double U0, U1, B0, B1;
    public XY At => Houses[0].Text.Point;
  }

  /// <summary>
  /// A run of lots: their lines parallel within <see cref="LotOptions.RunAngle"/>,
  /// every mark inside <see cref="LotOptions.RunBow"/> of the line joining the
  /// ends, in a frame along that line.
  /// </summary>
  private sealed class Run
  {
    public Coordinate O = null!;
    public double TX, TY, NX, NY;
    public List<RowLot> Lots { get; } = [];
    /// <summary>
    /// TX,TY is a unit vector and NX,NY its normal, so U and V are distances along and away from
    /// the road in metres.
    /// </summary>
    public double U(Coordinate p) => (p.X - O.X) * TX + (p.Y - O.Y) * TY;
    public double V(Coordinate p) => (p.X - O.X) * NX + (p.Y - O.Y) * NY;
    public Coordinate At(double u, double v) => new(O.X + u * TX + v * NX, O.Y + u * TY + v * NY);
  }

  private sealed class Lot
  {
    public List<PointText> Houses = null!;
    public Geometry Shape = null!;
    public XY At;
    public Run? Frame;
  }

  /// <summary>
  /// A text inside another lot gets a lot of its own, cut out of that lot
  /// halfway to the nearest of its texts - parallel to the frontage when the
  /// two stand apart in depth, across it otherwise.
  /// </summary>
  private static (Geometry Take, Geometry Remainder)? Cut(Lot host, PointText h, double parallelMin)
  {
    // The host text nearest the new one; Cut assumes the host holds at least one text.
    var o = host.Houses.OrderBy(t => (t.Point.X - h.Point.X) * (t.Point.X - h.Point.X) + (t.Point.Y - h.Point.Y) * (t.Point.Y - h.Point.Y)).First();
    var dx = h.Point.X - o.Point.X;
    var dy = h.Point.Y - o.Point.Y;
    // Too close to tell the two apart: no cut can give one a lot to itself.
    if (dx * dx + dy * dy < 4) return null;
    // The frame the houses' lots were cut in, else the first side of the
    // shape's minimum rectangle.
    double tx, ty;
    if (host.Frame is { } f) { tx = f.TX; ty = f.TY; }
    else
    {
      var mr = new NetTopologySuite.Algorithm.MinimumDiameter(host.Shape).GetMinimumRectangle().Coordinates;
      var side = mr.Length > 1 ? mr[0].Distance(mr[1]) : 0;
      if (side < 1e-6) { tx = 1; ty = 0; } else { tx = (mr[1].X - mr[0].X) / side; ty = (mr[1].Y - mr[0].Y) / side; }
    }
    var u = dx * tx + dy * ty;
    var v = -dx * ty + dy * tx;
    double nx, ny;
    // The cut runs parallel to the frontage when the texts differ by at least ParallelMin in depth
    // or more in depth than along; otherwise it runs across.
    if (Math.Abs(v) >= parallelMin || Math.Abs(v) >= Math.Abs(u)) { nx = -ty * Math.Sign(v); ny = tx * Math.Sign(v); }
    else { nx = tx * Math.Sign(u); ny = ty * Math.Sign(u); }
    var half = HalfPlane((h.Point.X + o.Point.X) / 2, (h.Point.Y + o.Point.Y) / 2, nx, ny);
    var take = Own(Op(host.Shape, half, SpatialFunction.Intersection), [h], h.Point);
    var rest = Own(Op(host.Shape, half, SpatialFunction.Difference), host.Houses, host.At);
    // The text must end up inside its own piece, since Own may keep another part when the half
    // plane splits the shape.
    if (take.Area < 1 || rest.Area < 1 || !take.Covers(Gf.CreatePoint(new Coordinate(h.Point.X, h.Point.Y))))
      return null;
    return (take, rest);
  }

  /// <summary>
  /// Width of a shape: the short side of its minimum rotated rectangle.
  /// </summary>
  private static double Width(Geometry g) => g.IsEmpty ? 0 : new NetTopologySuite.Algorithm.MinimumDiameter(g).Length;

  /// <summary>
  /// Single-house lots narrower than <see cref="LotOptions.MinWidth"/>: joined
  /// with the single-house neighbour they share the longest border with and
  /// split again along or across the frame, where that leaves the narrower of
  /// the two wider than before (by more than 0.3) and each text in its own lot.
  /// </summary>
  private static void Widen(List<Lot> lots, LotOptions o)
  {
    if (o.MinWidth <= 0) return;
    // The list is taken once up front; lots widened earlier in the loop are checked again in its
    // body, because a neighbour's change can alter them.
    foreach (var place in lots.Where(l => l.Houses.Count == 1 && Width(l.Shape) < o.MinWidth).ToList())
    {
      var w0 = Width(place.Shape);
      if (w0 >= o.MinWidth) continue;
      // The neighbour sharing the longest border, more than half a metre.
      var env = place.Shape.EnvelopeInternal;
      Lot? other = null;
      // A neighbour qualifies only with more than 0.5 m of shared border.
      var best = 0.5;
      foreach (var l in lots)
        if (!ReferenceEquals(l, place) && l.Houses.Count == 1 && l.Shape.EnvelopeInternal.Intersects(env))
        try
        {
          var d = Op(place.Shape.Boundary, l.Shape.Boundary, SpatialFunction.Intersection, false).Length;
          if (d > best) { best = d; other = l; }
        }
        catch (Exception) { }
      if (other is null) continue;
      var ko = place.Houses[0].Point;
      var ke = other.Houses[0].Point;
      if ((ko.X - ke.X) * (ko.X - ke.X) + (ko.Y - ke.Y) * (ko.Y - ke.Y) < 4) continue;
      var comb = Op(place.Shape, other.Shape, SpatialFunction.Union);
      var f = place.Frame ?? other.Frame;
      double tx, ty;
      if (f is not null) { tx = f.TX; ty = f.TY; }
      else
      {
        var mr = new NetTopologySuite.Algorithm.MinimumDiameter(comb).GetMinimumRectangle().Coordinates;
        var side = mr.Length > 1 ? mr[0].Distance(mr[1]) : 0;
        if (side < 1e-6) { tx = 1; ty = 0; } else { tx = (mr[1].X - mr[0].X) / side; ty = (mr[1].Y - mr[0].Y) / side; }
      }
      // A split is kept only if its narrower half beats the narrower of the two old widths by more
      // than 0.3.
      var goal = Math.Min(w0, Width(other.Shape)) + 0.3;
      Geometry? take = null, rest = null;
      var mx = (ko.X + ke.X) / 2; var my = (ko.Y + ke.Y) / 2;
      foreach (var (nx, ny) in new[] { (tx, ty), (-ty, tx) })
      {
        var u = (ko.X - mx) * nx + (ko.Y - my) * ny;
        // Skipped when the two texts are under half a metre apart along this direction, where the
        // midline could not separate them.
        if (Math.Abs(u) < 0.5) continue;
        var half = HalfPlane(mx, my, nx * Math.Sign(u), ny * Math.Sign(u));
        var a = Own(Op(comb, half, SpatialFunction.Intersection), place.Houses, ko);
        var b = Own(Op(comb, half, SpatialFunction.Difference), other.Houses, ke);
        // Each text must stay in its own half.
        if (!a.Covers(Gf.CreatePoint(new Coordinate(ko.X, ko.Y)))
         || !b.Covers(Gf.CreatePoint(new Coordinate(ke.X, ke.Y)))) continue;
        var s = Math.Min(Width(a), Width(b));
        if (s > goal) { goal = s; take = a; rest = b; }
      }
      if (take is not null && rest is not null)
      {
        place.Shape = take;
        other.Shape = rest;
      }
    }
  }

  /// <summary>
  /// The square of side <paramref name="big"/> on the
  /// <paramref name="nx"/>,<paramref name="ny"/> side of the line through the
  /// point - a half plane for shapes of lot size.
  /// </summary>
  internal static Polygon HalfPlane(double x, double y, double nx, double ny, double big = 200)
  {
    var tx = -ny;
    var ty = nx;
    return Gf.CreatePolygon(new[]
    {
      new Coordinate(x - tx * big, y - ty * big),
      new Coordinate(x + tx * big, y + ty * big),
      new Coordinate(x + tx * big + nx * big, y + ty * big + ny * big),
      new Coordinate(x - tx * big + nx * big, y - ty * big + ny * big),
      new Coordinate(x - tx * big, y - ty * big)
    });
  }

  // --- sides of the carriageway ---------------------------------------

  private static double DistanceTo(XY at, Point c) => Math.Sqrt((at.X - c.X) * (at.X - c.X) + (at.Y - c.Y) * (at.Y - c.Y));

  /// <summary>
  /// The angle between two directions, 0 to 180.
  /// </summary>
  private static double Between(double ax, double ay, double bx, double by)
  {
    var a = Math.Abs(Math.Atan2(ay, ax) - Math.Atan2(by, bx)) * 180 / Math.PI;
    // Atan2 differences can reach 360 degrees, so the short way round is taken.
    return Math.Min(a, 360 - a);
  }

  private static House Assign(PointText t, List<Road> roads, STRtree<int> tree, double reach)
  {
    var h = new House { Text = t };
    var at = new Coordinate(t.Point.X, t.Point.Y);
    var e = new Envelope(at);
    e.ExpandBy(reach);
    var best = double.MaxValue;
    foreach (var i in tree.Query(e))
    {
      var road = roads[i];
      var s = road.Index.Project(at);
      var foot = road.Index.ExtractPoint(s);
      var off = foot.Distance(at);
      // Offsets equal to the best so far are skipped, so on a tie the road queried first wins.
      if (off > reach || off >= best) continue;
      // On an open edge, a foot at either end means the text lies past the end; it is kept only
      // when it sits within 1 m of the line.
      if (!road.Line.IsClosed && off > 1 && (s < 0.01 || s > road.Length - 0.01)) continue;
      // Another road edge between the text and this foot: not its road.
      if (off > 0.1)
      {
        // The path stops 0.1 m short of the foot, so the road being tested does not block itself.
        var p = new Coordinate(foot.X + (at.X - foot.X) * 0.1 / off, foot.Y + (at.Y - foot.Y) * 0.1 / off);
        var path = Gf.CreateLineString([at, p]);
        if (tree.Query(path.EnvelopeInternal).Any(j => roads[j].Line.Intersects(path))) continue;
      }
      // Side from the local direction of the line.
      var (tx, ty) = Tangent(road, s, .5);
      var cc = tx * (at.Y - foot.Y) - ty * (at.X - foot.X);
      best = off;
      h.Road = i;
      h.Station = s;
      h.Off = off;
      // Positive cross product puts the text to the left of the line direction, giving side 1; on
      // the line itself it is also 1.
      h.Side = cc >= 0 ? 1 : -1;
    }
    return h;
  }

  /// <summary>
  /// Direction of the line at station <paramref name="s"/>, measured between
  /// the points <paramref name="h"/> before and after it.
  /// </summary>
  private static (double X, double Y) Tangent(Road r, double s, double h = .5)
  {
    var a = r.At(s - h); var b = r.At(s + h);
    var tx = b.X - a.X; var ty = b.Y - a.Y; var l = Math.Sqrt(tx * tx + ty * ty);
    return l < 1e-9 ? (1, 0) : (tx / l, ty / l);
  }

  // --- rows ---------------------------------------------------------------

  private static List<Run> Runs(Road road, int side, List<RowLot> row, LotOptions o)
  {
    var runs = new List<Run>();
    Run? cur = null;
    foreach (var l in row)
    {
      if (cur is not null)
      {
        var test = new Run();
        test.Lots.AddRange(cur.Lots);
        test.Lots.Add(l);
        Frame(test, road, side);
        // The candidate run is kept only if every lot's direction stays within RunAngle of the
        // chord and the lot's ends and station lie within RunBow of it.
        if (test.Lots.All(q =>
        {
          var (tx, ty) = Tangent(road, q.Station, 2);
          return Between(tx, ty, test.TX, test.TY) < o.RunAngle && new[] { q.Left, q.Station, q.Right }.All(s => Math.Abs(test.V(road.At(s))) <= o.RunBow);
        }))
        {
          cur = test;
          // The growing run replaces the last entry, so each run appears once in the list.
          runs[^1] = cur;
          continue;
        }
      }
      cur = new Run();
      cur.Lots.Add(l);
      Frame(cur, road, side);
      runs.Add(cur);
    }
    return runs;
  }

  private static void Frame(Run run, Road road, int side)
  {
    var f = run.Lots[0];
    var e = run.Lots[^1];
    run.O = road.At(f.Left);
    var p = road.At(e.Right);
    var cx = p.X - run.O.X;
    var cy = p.Y - run.O.Y;
    var cl = Math.Sqrt(cx * cx + cy * cy);
    // For one lot, or ends under 1 m apart, the chord direction is unreliable, so the tangent at
    // the station is used.
    if (run.Lots.Count == 1 || cl < 1)
    {
      // A single lot: its own station's direction.
      (cx, cy) = Tangent(road, f.Station, 2);
    }
    else
    {
      cx /= cl;
      cy /= cl;
    }
    run.TX = cx;
    run.TY = cy;
    // The normal points to the row's side, so positive V is always away from the road into the
    // lots.
    run.NX = -cy * side;
    run.NY = cx * side;
  }

  /// <summary>
  /// Backs of a run's lots: the depth measured at both ends of each lot,
  /// lots of like depth grouped into bands and fitted, then every back kept
  /// at least 3 m behind the lot's houses.
  /// </summary>
  private static void Backs(Run run, Road road, (int Road, int Side) own, List<Road> roads, STRtree<int> tree, Dictionary<(int, int), List<List<House>>> rows, LotOptions o)
  {
    var ends = new Dictionary<RowLot, (double A, double B)>();
    foreach (var l in run.Lots)
    {
      var pl = road.At(l.Left); var pr = road.At(l.Right);
      l.U0 = run.U(pl);
      l.U1 = run.U(pr);
      var depthLeft = Depth(pl, run.NX, run.NY, road, l.Left, own, roads, tree, rows, o);
      var depthRight = Depth(pr, run.NX, run.NY, road, l.Right, own, roads, tree, rows, o);
      var a = run.V(pl) + depthLeft; // run local frame: u along, v positive to the own side
      var b = run.V(pr) + depthRight;
      ends[l] = (a, b);
    }
    // Bands: neighbouring lots whose mean depths lie within one depth step.
    var bands = new List<List<RowLot>>();
    foreach (var l in run.Lots)
    {
      var m = (ends[l].A + ends[l].B) / 2;
      var band = bands.LastOrDefault();
      // Each lot is compared with the band's last lot, so depth can drift along a band one step at
      // a time.
      if (band is not null && Math.Abs(m - (ends[band[^1]].A + ends[band[^1]].B) / 2) <= o.DepthStep) band.Add(l);
      else bands.Add([l]);
    }
    foreach (var band in bands) Fit(band, ends, o);
    foreach (var l in run.Lots)
    {
      // Applied after the fit, so no fitted back runs closer than 3 m behind the deepest house.
      var back = l.Houses.Max(h => run.V(new Coordinate(h.Text.Point.X, h.Text.Point.Y))) + 3;
      l.B0 = Math.Max(l.B0, back);
      l.B1 = Math.Max(l.B1, back);
    }
  }

  /// <summary>
  /// Backs for a band of lots: a line fitted through the measured ends. Where
  /// a lot misses the line by more than half a depth step, the band is cut at
  /// the worst one and each half is fit again.
  /// </summary>
  private static void Fit(List<RowLot> g, Dictionary<RowLot, (double A, double B)> ends, LotOptions o)
  {
    if (g.Count == 1)
    {
      var (x, y) = ends[g[0]];
      // A single lot whose two ends differ by more than DepthStep gets a level back at their mean.
      if (Math.Abs(x - y) > o.DepthStep) { x = y = (x + y) / 2; }
      g[0].B0 = x;
      g[0].B1 = y;
      return;
    }
    // Least squares of back depth against U across both ends of every lot.
    var pts = g.SelectMany(l => new[] { (l.U0, ends[l].A), (l.U1, ends[l].B) }).ToList();
    var mu = pts.Average(p => p.Item1);
    var mv = pts.Average(p => p.Item2);
    var den = pts.Sum(p => (p.Item1 - mu) * (p.Item1 - mu));
    var slope = den < 1e-9 ? 0.0 : pts.Sum(p => (p.Item1 - mu) * (p.Item2 - mv)) / den;
    double Back(double u) => mv + slope * (u - mu);
    int cut = -1;
    var err = o.DepthStep / 2;
    for (var i = 0; i < g.Count; i++)
    {
      var m = Math.Max(Math.Abs(Back(g[i].U0) - ends[g[i]].A), Math.Abs(Back(g[i].U1) - ends[g[i]].B));
      if (m > err) { err = m; cut = i; }
    }
    if (cut >= 0)
    {
      // A cut at the first lot still leaves it alone on one side, so each recursion is strictly
      // smaller.
      var i = Math.Max(1, cut);
      Fit(g.GetRange(0, i), ends, o);
      Fit(g.GetRange(i, g.Count - i), ends, o);
      return;
    }
    foreach (var l in g) { l.B0 = Back(l.U0); l.B1 = Back(l.U1); }
  }

  /// <summary>
  /// Depth from a foot on the road to the next road edge along the normal,
  /// at most <see cref="LotOptions.MaxDepth"/> away: the whole way (up to
  /// <see cref="LotOptions.DefaultDepth"/>) unless lots face back from there,
  /// in which case the two sides meet halfway.
  /// </summary>
  private static double Depth(Coordinate foot, double nx, double ny, Road road, double s, (int Road, int Side) own, List<Road> roads, STRtree<int> tree, Dictionary<(int, int), List<List<House>>> rows, LotOptions o)
  {
    // Starting 0.05 m out keeps the ray off the lot's own road edge.
    var a = new Coordinate(foot.X + nx * 0.05, foot.Y + ny * 0.05);
    var b = new Coordinate(foot.X + nx * o.MaxDepth, foot.Y + ny * o.MaxDepth);
    var ray = Gf.CreateLineString([a, b]);
    var best = double.MaxValue;
    var bestRoad = -1;
    Coordinate? bestP = null;
    foreach (var j in tree.Query(ray.EnvelopeInternal))
    {
      var pts = roads[j].Line.Intersection(ray).Coordinates;
      foreach (var c in pts)
      {
        var d = c.Distance(foot);
        // Hits within 0.1 m of the foot are ignored for the same reason.
        if (d > 0.1 && d < best) { best = d; bestRoad = j; bestP = c; }
      }
    }
    if (bestRoad < 0 || bestP is null) return o.DefaultDepth;
    var hitRoad = roads[bestRoad];
    var s2 = hitRoad.Index.Project(bestP);
    var (tx, ty) = Tangent(hitRoad, s2, .5);
    // Which side of the hit road the foot lies on, found the same way as in Assign.
    var cc = tx * (foot.Y - bestP.Y) - ty * (foot.X - bestP.X) >= 0 ? 1 : -1;
    // No row of lots facing back within 30 m of the hit (the own row near
    // the foot does not count): the lot takes the whole way.
    if (!(rows.TryGetValue((bestRoad, cc), out var nr) && (bestRoad != own.Road || cc != own.Side || Math.Abs(s2 - s) >= 30)
     && nr.Any(c => Math.Abs(c.Average(h => h.Station) - s2) < 30))) return Math.Min(best, o.DefaultDepth);
    // A row facing back across the same road edge: the two sides meet at half the distance.
    if (bestRoad == own.Road) return best / 2;
    var g = (LineString)road.Index.ExtractLine(Math.Max(0, s - 60), Math.Min(road.Length, s + 60));
    var h = (LineString)hitRoad.Index.ExtractLine(Math.Max(0, s2 - 60), Math.Min(hitRoad.Length, s2 + 60));
    var lo = 0.0;
    var hi = best;
    // Bisection for the point equally far from both edges' nearby stretches (60 m each way); 40
    // halvings are far finer than the 0.0001 m grid.
    for (var it = 0; it < 40; it++)
    {
      var m = (lo + hi) / 2;
      var pm = Gf.CreatePoint(new Coordinate(foot.X + nx * m, foot.Y + ny * m));
      if (h.Distance(pm) > g.Distance(pm)) lo = m; else hi = m;
    }
    return (lo + hi) / 2;
  }

  private static Geometry? Box(Run run, RowLot l, Road road, Polygon? block)
  {
    if (l.U1 - l.U0 < 0.5) return null;
    // Back straight from one end's depth to the other's.
    var c0 = run.At(l.U0, l.B0);
    var c1 = run.At(l.U1, l.B1);
    var road2 = ((LineString)road.Index.ExtractLine(l.Left, l.Right)).Coordinates;
    try
    {
      if (block is not null)
      {
        // The front reaches 1 m past the road, or past the origin line, so clipping to the block
        // yields a clean front along the road.
        var y = Math.Min(0, road2.Min(run.V)) - 1;
        if (l.B0 <= y || l.B1 <= y) return null;
        var places = Gf.CreatePolygon(new[] { run.At(l.U0, y), run.At(l.U1, y), c1, c0, run.At(l.U0, y) });
        return Op(places, block, SpatialFunction.Intersection);
      }
      {
        var pts = new List<Coordinate>(road2) { c1, c0 };
        pts.Add(pts[0]);
        var whole = Gf.CreatePolygon(pts.ToArray());
        // A self-crossing ring is repaired with a zero buffer.
        return whole.IsValid ? whole : Safe(whole.Buffer(0));
      }
    }
    catch (Exception) { return null; }
  }

  // --- houses the rows left out ---------------------------------------

  /// <summary>
  /// Boxes for the texts no lot took: texts within 15 m of each other are
  /// grouped and laid along the nearest road within 400 m (or the group's
  /// own layout, three texts and more); each gets <see cref="LotOptions.HalfWidth"/>
  /// each way along and <see cref="LotOptions.DefaultDepth"/>/4 each way
  /// across, overlapping boxes split halfway.
  /// </summary>
  private static List<(House, Polygon)> FarBoxes(List<House> far, List<Road> roads, STRtree<int> tree, LotOptions o)
  {
    var res = new List<(House, Polygon)>();
    var par = Enumerable.Range(0, far.Count).ToArray();
    // Union-find with path halving; texts within 15 m (225 squared) share a group.
    int F(int i) { while (par[i] != i) i = par[i] = par[par[i]]; return i; }
    for (var i = 0; i < far.Count; i++)
    for (var j = i + 1; j < far.Count; j++)
    {
      var dx = far[i].Text.Point.X - far[j].Text.Point.X;
      var dy = far[i].Text.Point.Y - far[j].Text.Point.Y;
      if (dx * dx + dy * dy <= 225) par[F(i)] = F(j);
    }
    var hw = o.HalfWidth;
    var hd = o.DefaultDepth / 4;
    foreach (var g in Enumerable.Range(0, far.Count).GroupBy(F).Select(x => x.Select(i => far[i]).ToList()))
    {
      var mid = new Coordinate(g.Average(h => h.Text.Point.X), g.Average(h => h.Text.Point.Y));
      var tx = 1.0; var ty = 0.0;
      var pt = Gf.CreatePoint(mid);
      {
        var reach = 50.0;
        // The search reach doubles from 50 m: 50, 100, 200, 400.
        while (reach <= 400)
        {
          var near = new Envelope(mid);
          near.ExpandBy(reach);
          var cand = tree.Query(near).Select(i => (Road: i, Dist: roads[i].Line.Distance(pt))).Where(c => c.Dist <= reach).OrderBy(c => c.Dist).ToList();
          if (cand.Count > 0)
          {
            (tx, ty) = Tangent(roads[cand[0].Road], roads[cand[0].Road].Index.Project(mid), 2);
            break;
          }
          reach *= 2;
        }
      }
      // Three texts and more: their own layout, where they agree on one.
      if (g.Count >= 3 && Layout(g) is { } layout) { tx = layout.TX; ty = layout.TY; }
      var nx = -ty; var ny = tx;
      var u = g.Select(h => (h.Text.Point.X - mid.X) * tx + (h.Text.Point.Y - mid.Y) * ty).ToArray();
      var v = g.Select(h => (h.Text.Point.X - mid.X) * nx + (h.Text.Point.Y - mid.Y) * ny).ToArray();
      Coordinate P(double uu, double vv) => new(mid.X + uu * tx + vv * nx, mid.Y + uu * ty + vv * ny);
      var xy = g.Select((_, i) => new[] { u[i] - hw, u[i] + hw, v[i] - hd, v[i] + hd }).ToArray();
      for (var i = 0; i < g.Count; i++)
      for (var j = i + 1; j < g.Count; j++)
      {
        var p = xy[i]; var q = xy[j];
        if (p[1] <= q[0] || q[1] <= p[0] || p[3] <= q[2] || q[3] <= p[2]) continue;
        // Overlap is split along the axis where the texts lie further apart relative to the box
        // size on that axis.
        var along = Math.Abs(u[i] - u[j]) / hw >= Math.Abs(v[i] - v[j]) / hd;
        var a = along ? 0 : 2;
        var m = along ? (u[i] + u[j]) / 2 : (v[i] + v[j]) / 2;
        var (first, second) = (along ? u[i] : v[i]) <= (along ? u[j] : v[j]) ? (p, q) : (q, p);
        first[a + 1] = Math.Min(first[a + 1], m);
        second[a] = Math.Max(second[a], m);
      }
      for (var i = 0; i < g.Count; i++)
      {
        var s = xy[i];
        // Boxes squeezed under 0.1 m on either side are dropped, and their text gets no far box.
        if (s[1] - s[0] < 0.1 || s[3] - s[2] < 0.1) continue;
        res.Add((g[i], Gf.CreatePolygon(new[] { P(s[0], s[2]), P(s[1], s[2]), P(s[1], s[3]), P(s[0], s[3]), P(s[0], s[2]) })));
      }
    }
    return res;
  }

  /// <summary>
  /// The texts' common direction: the fourfold angle mean - the four
  /// orientations of a grid count as one - of the direction from each text to
  /// its nearest neighbour more than half a metre away; none where they do
  /// not agree well enough.
  /// </summary>
  private static (double TX, double TY)? Layout(List<House> g)
  {
    double cx = 0, cy = 0;
    foreach (var h in g)
    {
      var r = g.Where(x => !ReferenceEquals(x, h))
               .Select(x => (DX: x.Text.Point.X - h.Text.Point.X, DY: x.Text.Point.Y - h.Text.Point.Y))
               .Where(x => x.DX * x.DX + x.DY * x.DY > 0.25)
               .OrderBy(x => x.DX * x.DX + x.DY * x.DY).FirstOrDefault();
      // A text with no neighbour over half a metre away leaves the default (0, 0) and casts no
      // vote.
      if (r.DX == 0 && r.DY == 0) continue;
      // Multiplying by four makes directions 90 degrees apart count as one, so a grid's rows and
      // columns agree.
      var a = 4 * Math.Atan2(r.DY, r.DX);
      cx += Math.Cos(a);
      cy += Math.Sin(a);
    }
    // The mean vector must reach half the group size; weaker agreement gives no layout.
    if (Math.Sqrt(cx * cx + cy * cy) < 0.5 * g.Count) return null;
    var ang = Math.Atan2(cy, cx) / 4;
    return (Math.Cos(ang), Math.Sin(ang));
  }

  // --- geometry helpers --------------------------------------------------

  /// <summary>
  /// Overlaps of half a square metre and more: where both lots hold a house
  /// in it, it is cut between them; otherwise it goes to the lot holding a
  /// house in it, else to the lot whose point is nearer its centroid.
  /// </summary>
  private static void Unoverlap(List<Lot> lots, double parallelMin)
  {
    var tree = new STRtree<int>();
    for (var i = 0; i < lots.Count; i++) tree.Insert(lots[i].Shape.EnvelopeInternal, i);
    for (var i = 0; i < lots.Count; i++)
    {
      foreach (var j in tree.Query(lots[i].Shape.EnvelopeInternal).Where(j => j > i))
      {
        Geometry both;
        try { both = Op(lots[i].Shape, lots[j].Shape, SpatialFunction.Intersection); }
        catch (Exception) { continue; }
        if (both.Area < 0.5) continue;
        var c = both.Centroid;
        // By default the lot whose point is nearer the overlap's centroid keeps it.
        var winner = DistanceTo(lots[i].At, c) <= DistanceTo(lots[j].At, c);
        var mine = lots[i].Houses.Any(h => both.Covers(Gf.CreatePoint(new Coordinate(h.Point.X, h.Point.Y))));
        var others = lots[j].Houses.Any(h => both.Covers(Gf.CreatePoint(new Coordinate(h.Point.X, h.Point.Y))));
        if (mine && others)
        {
          if (Cut(new Lot { Houses = lots[i].Houses, Shape = both, At = lots[i].At, Frame = lots[i].Frame }, lots[j].Houses[0], parallelMin) is { } cut)
          {
            lots[i].Shape = Own(Op(lots[i].Shape, cut.Take, SpatialFunction.Difference), lots[i].Houses, lots[i].At);
            lots[j].Shape = Own(Op(lots[j].Shape, cut.Remainder, SpatialFunction.Difference), lots[j].Houses, lots[j].At);
            continue;
          }
          // Uncuttable: the nearer centroid still wins.
        }
        else if (mine || others)
          winner = mine; // own houses outstand the other lot's
        // The loser is the one that gives up the overlap.
        var loser = winner ? j : i;
        lots[loser].Shape = Own(Op(lots[loser].Shape, both, SpatialFunction.Difference), lots[loser].Houses, lots[loser].At);
      }
    }
  }

  /// <summary>
  /// A shape in several pieces keeps the pieces holding its houses, else the
  /// piece nearest its point.
  /// </summary>
  private static Geometry Own(Geometry shape, List<PointText> houses, XY at)
  {
    var parts = Parts(shape).ToList();
    if (parts.Count <= 1) return shape;
    var mine = parts.Where(p => houses.Any(h => p.Covers(Gf.CreatePoint(new Coordinate(h.Point.X, h.Point.Y))))).ToList();
    // With no house in any piece, only the piece nearest the point is kept.
    if (mine.Count == 0) mine.Add(parts.OrderBy(p => p.Distance(Gf.CreatePoint(new Coordinate(at.X, at.Y)))).First());
    return mine.Count == 1 ? mine[0] : Gf.CreateMultiPolygon(mine.ToArray());
  }

  private static List<Polygon> Blocks(List<Road> roads, double gap)
  {
    var g = new List<Geometry>(roads.Select(r => r.Line));
    var tree = new STRtree<int>();
    for (var i = 0; i < roads.Count; i++) tree.Insert(roads[i].Line.EnvelopeInternal, i);
    for (var i = 0; i < roads.Count; i++)
    {
      var l = roads[i].Line;
      // Closed edges have no loose ends to join.
      if (l.IsClosed) continue;
      foreach (var end in new[] { l.StartPoint, l.EndPoint })
      {
        var e = new Envelope(end.Coordinate);
        e.ExpandBy(gap);
        var near = tree.Query(e).Where(j => j != i).Select(j => roads[j].Line)
          .Select(n => (Line: n, Dist: n.Distance(end))).Where(x => x.Dist > 1e-9 && x.Dist <= gap)
          .OrderBy(x => x.Dist).FirstOrDefault().Line;
        if (near is null) continue;
        var p = NetTopologySuite.Operation.Distance.DistanceOp.NearestPoints(near, end)[0];
        g.Add(Gf.CreateLineString(new[] { end.Coordinate, p }));
      }
    }
    var all = NetTopologySuite.Operation.OverlayNG.UnaryUnionNG.Union(Gf.BuildGeometry(g), new PrecisionModel(10000));
    var poly = new Polygonizer();
    poly.Add(all);
    // Faces of 1 m² and less are dropped as artefacts of noding.
    return poly.GetPolygons().OfType<Polygon>().Where(p => p.Area > 1).ToList();
  }

  private static Geometry Safe(Geometry g)
  {
    try { return g.IsValid ? g : g.Buffer(0); } catch (Exception) { return g; }
  }

  // --- overlay helpers: NG, naive fallback --------------------------------

  private static Geometry Op(Geometry a, Geometry b, SpatialFunction f, bool areal = true)
  {
    if (areal)
    {
      a = Areal(a);
      b = Areal(b);
    }
    Geometry r;
    // Snap-rounded overlay first, then the robust overlay if that throws.
    try { r = OverlayNG.Overlay(a, b, f, Snap); }
    catch (Exception) { r = OverlayNGRobust.Overlay(a, b, f); }
    return areal ? Areal(r) : r;
  }

  /// <summary>
  /// Anything that is not a polygon or multipolygon becomes a multipolygon of
  /// its polygon parts.
  /// </summary>
  private static Geometry Areal(Geometry g)
  {
    return g is Polygon or MultiPolygon
      ? g
      : Gf.CreateMultiPolygon(Parts(g).ToArray());
  }

  /// <summary>
  /// Flattens to polygons; collections walked recursively (the overlay can
  /// nest a GeometryCollection inside one).
  /// </summary>
  private static IEnumerable<Polygon> Parts(Geometry g)
  {
    return g is Polygon p
      ? p.IsEmpty ? [] : [p]
      : g is GeometryCollection gc
      ? Enumerable.Range(0, gc.NumGeometries).SelectMany(i => Parts(gc.GetGeometryN(i))).ToArray()
      : [];
  }

  private static Coordinate[] Dedup(IReadOnlyList<XY> v)
  {
    var r = new List<Coordinate>();
    foreach (var c in v)
      if (r.Count == 0 || r[^1].Distance(new Coordinate(c.X, c.Y)) > 1e-6)
        r.Add(new Coordinate(c.X, c.Y));
    return r.ToArray();
  }
}
