using System;
using System.Collections.Generic;
using System.Linq;
using JalteRo.Core.Export;
using JalteRo.Core.Geo;

namespace JalteRo.Core.Poles;

/// <summary>Nadawanie numerów słupom na podstawie ich fizycznej kolejności na osi trasy.</summary>
public sealed class AutoPolePlanner
{
    public double BlockTolerance { get; init; } = 10.0;
    public double SlingTolerance { get; init; } = 5.0;

    /// <summary>
    /// Kolejność słupów wg pierwszego przejścia wzdłuż osi zamiast rzutu na oś.
    /// </summary>
    public bool TrueOrder { get; init; }

    private readonly List<PoleBlockInfo> _blocks;
    private readonly List<List<XY>> _slings;
    private readonly List<List<XY>> _cables;
    private readonly Func<PoleKind, int, int, string> _name;
    private readonly HashSet<PoleKind> _enabled;
    private readonly Dictionary<PoleKind, int> _counter;
    private readonly HashSet<object> _numbered = new();
    private readonly HashSet<List<XY>> _processedSlings =
        new(ReferenceEqualityComparer.Instance);
    private readonly List<PlannedLabel> _plan = new();

    public int SkippedLabeled { get; private set; }

    /// <summary>
    /// Właściciel zawijasa-przełazu: polilinia, na której ten zawijas jest numerowany.
    /// </summary>
    public Func<List<XY>, List<XY>?>? CrossSlingOwner { get; init; }

    /// <param name="numberNew">Numeruj słupy nowe.</param>
    /// <param name="numberExisting">Numeruj słupy istniejące.</param>
    /// <param name="startNew">Pierwszy numer słupów nowych.</param>
    /// <param name="startExisting">Pierwszy numer słupów istniejących.</param>
    /// <remarks>
    /// Separacja numeracji: istniejące mają własny ciąg od <paramref name="startExisting"/>,
    /// nowe od <paramref name="startNew"/>.
    /// </remarks>
    public AutoPolePlanner(
        List<PoleBlockInfo> blocks,
        List<List<XY>> slings,
        List<List<XY>> cables,
        Func<PoleKind, int, int, string> name,
        int startNew,
        int startExisting,
        bool numberNew,
        bool numberExisting)
    {
        _blocks = blocks;
        _slings = slings;
        _cables = cables;
        _name = name;
        // New and existing poles keep separate counters, each starting at its own value.
        _counter = new Dictionary<PoleKind, int>
        {
            [PoleKind.New] = startNew,
            [PoleKind.Existing] = startExisting,
        };
        // A kind left out of this set is still walked and marked, but gets no label.
        _enabled = new HashSet<PoleKind>();
        if (numberNew) _enabled.Add(PoleKind.New);
        if (numberExisting) _enabled.Add(PoleKind.Existing);
    }

    /// <param name="fdt">Stacja (FDT/SKB) - punkt startowy obejścia.</param>
    /// <param name="route">Odcinki trasy od FDT.</param>
    public List<PlannedLabel> Plan(XY fdt, IEnumerable<RoutePart> route)
    {
        foreach (RoutePart part in route)
            NumberPolyline(part.Vertices, fdt, part.Segment);
        // This returns the same list on every call, so calling Plan again adds to the earlier plan
        // and keeps the counters running.
        return _plan;
    }

    private void NumberPolyline(List<XY> pline, XY fdt, int segment) => Walk(pline, fdt, segment);

    /// <summary>Numeruje zawijas raz, idąc od punktu styku z polilinią nadrzędną.</summary>
    private void NumberSling(List<XY> sling, List<XY> parent, int segment, XY? at = null)
    {
        // The reference comparer means two slings with equal vertices are still treated as
        // separate. Add returns false for a sling already walked, so a sling reached from several
        // poles or tees is numbered once, and a loop of slings cannot recurse forever.
        if (!_processedSlings.Add(sling)) return;
        // Without an explicit point, the walk starts at the sling vertex closest to any parent
        // vertex.
        Walk(sling, at ?? ConnectionPoint(sling, parent), segment, parent);
    }

    /// <param name="from">Punkt, od którego polilinia jest orientowana.</param>
    private void Walk(List<XY> pline, XY from, int segment, List<XY>? parent = null)
    {
        List<PoleBlockInfo> blocks = BlocksOn(pline, from);

        // Przełaz: pomijamy stanowiska leżące przy ciągach kablowych innych niż nadrzędny
        if (parent != null && IsCrossCableSling(pline))
            blocks = blocks.Where(b => !_cables.Any(c => c != parent &&
                c.Any(p => b.Position.Distance(p) < BlockTolerance))).ToList();

        List<XY> v = Oriented(pline, from);
        List<(List<XY> Sling, XY Pt, double Along)> tees = TeesOn(pline, v, blocks, parent);
        int t = 0;

        foreach (PoleBlockInfo b in blocks)
        {
            double along = TrueOrder ? FirstPassAlong(b.Position, v) : Project(b.Position, v).Along;
            // Tees are numbered before the first block lying further along the axis, so a branch
            // gets its numbers at the point where it leaves the route and not after the whole
            // route.
            while (t < tees.Count && tees[t].Along < along)
            {
                NumberSling(tees[t].Sling, pline, segment, tees[t].Pt);
                t++;
            }

            // A block near several polylines is numbered on the first walk that reaches it. Slings
            // leaving it are followed only on that first visit.
            if (!_numbered.Contains(b.Id))
            {
                Number(b, segment);
                // The parent is excluded so that a sling does not walk straight back into the
                // polyline it came from.
                foreach (List<XY> sling in SlingsAt(pline, b.Position, from, blocks).Where(s => s != parent))
                    NumberSling(sling, pline, segment);
            }
        }

        // Tees lying past the last block on this polyline are numbered only after all of its
        // blocks.
        while (t < tees.Count)
        {
            NumberSling(tees[t].Sling, pline, segment, tees[t].Pt);
            t++;
        }
    }

    /// <summary>Zawijasy dochodzące do stanowisk tej polilinii, z końcem leżącym na osi
    /// i jego miejscem na osi, posortowane wzdłuż osi.</summary>
    private List<(List<XY> Sling, XY Pt, double Along)> TeesOn(List<XY> pline, List<XY> v,
        List<PoleBlockInfo> routeBlocks, List<XY>? parent)
    {
        var result = new List<(List<XY> Sling, XY Pt, double Along)>();
        // Without at least one segment there is no axis to project onto, so there are no tees.
        if (v.Count < 2) return result;

        foreach (List<XY> s in _slings)
        {
            if (s.Count < 2 || ReferenceEquals(s, pline) || ReferenceEquals(s, parent))
                continue;
            // Slings already walked from another pole or tee are not added as tees again.
            if (_processedSlings.Contains(s))
                continue;

            // A sling counts as a tee only if it reaches a block of this route. The cross sling
            // rule from SkipCross also applies here.
            if (!s.Any(p => routeBlocks.Any(b => b.Position.Distance(p) < SlingTolerance)) ||
                SkipCross(s, pline))
                continue;

            foreach (XY end in new[] { s[0], s[^1] })
            {
                (double tDist, double tAlong) = Project(end, v);
                if (tDist < SlingTolerance)
                {
                    result.Add((s, end, tAlong));
                    // Only the first end found on the axis is used, so a sling adds one tee at
                    // most.
                    break;
                }
            }
        }

        return result.OrderBy(x => x.Along).ToList();
    }

    /// <summary>Odcinek najbliżej punktu wzdłuż polilinii: (odległość, odcięta).</summary>
    private static (double Dist, double Along) Project(XY pt, List<XY> v)
    {
        double best = double.MaxValue;
        double bestAlong = 0;
        double cum = 0;
        for (int k = 0; k + 1 < v.Count; k++)
        {
            double dx = v[k + 1].X - v[k].X, dy = v[k + 1].Y - v[k].Y;
            double l2 = (dx * dx) + (dy * dy);
            // A zero-length segment projects to its start point.
            double t = l2 > 0
                ? ((pt.X - v[k].X) * dx + (pt.Y - v[k].Y) * dy) / l2
                : 0;
            t = Polyfills.Polyfill.Clamp(t, 0, 1);
            XY proj = new XY(v[k].X + t * dx, v[k].Y + t * dy);
            double d = Planar.Distance(pt, proj);
            double seg = Math.Sqrt(l2);
            // With strict <, a tie keeps the earlier segment. For v = (0,0),(10,0),(10,10) and pt
            // = (12,5), the first segment gives d ≈ 5.39 and the second gives t = 0.5, d = 2 and
            // Along = 10 + 5 = 15.
            if (d < best) { best = d; bestAlong = cum + t * seg; }
            cum += seg;
        }
        return (best, bestAlong);
    }

    private void Number(PoleBlockInfo b, int segment)
    {
        // The block is marked as visited and added to Walked even when its kind is disabled or it
        // already has a label, so later walks never number it.
        _numbered.Add(b.Id);
        Walked.Add((b, segment));
        if (!_enabled.Contains(b.Kind))
            return;
        if (AlreadyLabeled.Contains(b.Id))
        {
            // Etykieta już jest - nie stawiamy drugiej.
            SkippedLabeled++;
            return;
        }
        _plan.Add(new PlannedLabel(b, _name(b.Kind, _counter[b.Kind], segment), segment));
        // The counter advances only when a label is planned. With startNew = 1, a pole that is
        // skipped because it is already labelled leaves the next new pole at number 1.
        _counter[b.Kind]++;
    }

    /// <summary>
    /// Polilinia zorientowana tak, by zaczynała się od końca bliższego punktowi startu.
    /// </summary>
    private static List<XY> Oriented(List<XY> v, XY from) =>
        from.Distance(v[0]) <= from.Distance(v[^1]) ? v : v.AsEnumerable().Reverse().ToList();

    /// <summary>Stanowiska leżące przy polilinii, posortowane wzdłuż niej od punktu startu.</summary>
    private List<PoleBlockInfo> BlocksOn(List<XY> pline, XY from)
    {
        List<XY> v = Oriented(pline, from);
        var bs = _blocks.Where(b => v.Any(p => b.Position.Distance(p) < BlockTolerance))
                        .ToList();
        if (TrueOrder)
            return bs.OrderBy(b => FirstPassAlong(b.Position, v)).ToList();
        return bs.OrderBy(b => DistanceAlong(b.Position, v)).ToList();
    }

    /// <summary>Odcięta przy pierwszym wierzchołku w tolerancji zawijasa, potem bloku;
    /// w braku takiego - rzut na oś.</summary>
    private double FirstPassAlong(XY pt, List<XY> v)
    {
        foreach (double tol in new[] { SlingTolerance, BlockTolerance })
        {
            double d = 0;
            for (int i = 0; i < v.Count; i++)
            {
                if (i > 0) d += Planar.Distance(v[i - 1], v[i]);
                // This returns at the first vertex in tolerance, so a pole passed twice by the
                // axis is placed at its first pass. The tighter sling tolerance is tried first.
                if (Planar.Distance(pt, v[i]) < tol) return d + Planar.Distance(v[i], pt);
            }
        }
        return Project(pt, v).Along;
    }

    /// <summary>Długość wzdłuż polilinii do pierwszego wierzchołka w tolerancji, plus odległość od niego.</summary>
    private double DistanceAlong(XY pt, List<XY> v)
    {
        double d = 0;
        int i = 0;
        while (i < v.Count && Planar.Distance(pt, v[i]) > SlingTolerance)
        {
            i++;
            if (i < v.Count) d += Planar.Distance(v[i - 1], v[i]);
        }
        // If no vertex is within tolerance, i reaches Count, and d becomes the full length plus
        // the distance from the last vertex, so such blocks sort last.
        XY head = i < v.Count ? v[i] : v[^1];
        return d + Planar.Distance(head, pt);
    }

    /// <summary>Zawijasy wychodzące ze stanowiska, posortowane wg miejsca styku z osią.</summary>
    private List<List<XY>> SlingsAt(List<XY> pline, XY pos, XY from, List<PoleBlockInfo> routeBlocks)
    {
        List<XY> v = Oriented(pline, from);
        var sat = new List<List<XY>>();
        foreach (List<XY> s in _slings)
        {
            // Contains compares lists by reference here, so a sling is added once even though the
            // loop is the only source.
            if (sat.Contains(s)) continue;
            if (!s.Any(p => p.Distance(pos) < SlingTolerance)) continue;

            if (SkipCross(s, pline)) continue;
            // A sling that also touches another block of the same route runs along the route
            // itself, so it is not treated as a branch of this pole.
            if (ConnectsOtherRouteBlock(s, routeBlocks, pos)) continue;
            sat.Add(s);
        }
        return sat.OrderBy(s => SlingPathDistance(s, v)).ToList();
    }

    /// <summary>Zawijas-przełaz (obie końcówki bezpośrednio na ciągach kablowych) nie jest
    /// numerowany tutaj - zrobi go swój właściciel CrossSlingOwner.</summary>
    private bool SkipCross(List<XY> sling, List<XY> pline)
    {
        if (!IsCrossCableSling(sling)) return false;
        List<XY>? owner = CrossSlingOwner?.Invoke(sling);
        // A cross sling with no owner, or a null CrossSlingOwner, is never numbered from any
        // polyline.
        return owner == null || !ReferenceEquals(owner, pline);
    }

    /// <summary>Zawijas-przełaz: oba końce leżą na ciągach kablowych.</summary>
    private bool IsCrossCableSling(List<XY> sling)
    {
        if (sling.Count < 2) return false;
        int endsOnCable = 0;
        foreach (XY end in new[] { sling[0], sling[^1] })
            if (_cables.Any(c => c.Any(p => end.Distance(p) < SlingTolerance)))
                endsOnCable++;
        // Both ends count when each lies within SlingTolerance of any cable, and that
        // includes the parent cable.
        return endsOnCable >= 2;
    }

    /// <summary>Czy zawijas dochodzi do innego stanowiska trasy (dalej niż 1 m od bieżącego).</summary>
    private bool ConnectsOtherRouteBlock(List<XY> sling, List<PoleBlockInfo> routeBlocks, XY current) =>
        routeBlocks.Any(b => b.Position.Distance(current) > 1.0 &&
            sling.Any(p => p.Distance(b.Position) < SlingTolerance));

    /// <summary>Długość wzdłuż osi do miejsca styku zawijasa z osią.</summary>
    private double SlingPathDistance(List<XY> sling, List<XY> v)
    {
        foreach (XY p in sling)
        {
            foreach (XY q in v)
            {
                if (p.Distance(q) < SlingTolerance)
                    return DistanceAlong(q, v);
            }
        }
        // Slings that never touch the axis sort after all others.
        return 1e99;
    }

    /// <summary>Wierzchołek zawijasa najbliższy nadrzędnej polilinii - skąd biec dalej.</summary>
    private static XY ConnectionPoint(List<XY> sling, List<XY> parent)
    {
        // The first closest pair wins on ties. For an empty sling this would throw at sling[0]
        // before the loop.
        double best = 1e99;
        XY closest = sling[0];
        foreach (XY p in sling)
        {
            foreach (XY q in parent)
            {
                double d = p.Distance(q);
                if (d < best) { best = d; closest = p; }
            }
        }
        return closest;
    }

    public List<(PoleBlockInfo Block, int Segment)> Walked { get; } = new();

    /// <summary>Identyfikatory słupów, które mają już etykietę.</summary>
    public ICollection<object> AlreadyLabeled { get; init; } = new HashSet<object>();
}

/// <summary>Słup: klucz i położenie.</summary>
public sealed record PolePoint(object Key, XY Point);

/// <summary>Przypięcie strzałki: odcinek i czy przy jego początku.</summary>
public sealed record ArrowSnap(Segment Arrow, bool AtStart);

/// <summary>Stanowisko z przypisanymi strzałkami.</summary>
public sealed class FatPole
{
    public FatPole(PolePoint pole) => Pole = pole;

    public PolePoint Pole { get; }

    public int Homepasses { get; set; }

    public bool HasFat { get; set; }

    public List<Segment> Arrows { get; } = new();

    public List<ArrowSnap> Snaps { get; } = new();
}

/// <summary>Punkt z liczbą strzałek.</summary>
public sealed record LooseFan(XY Point, int Arrows);
