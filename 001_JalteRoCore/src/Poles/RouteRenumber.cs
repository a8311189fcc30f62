using System;
using System.Collections.Generic;
using System.Linq;
using JalteRo.Core.Export;
using JalteRo.Core.Geo;
using JalteRo.Core.Ids;

namespace JalteRo.Core.Poles;

/// <summary>
/// Renumbering a route from its FDT outward: the NEW pole names along the picked segment cables
/// (KJTRENUMBER), the FAT IDs in walk order (KJTRENUMBER and KJTAUTOPOLE), and the naming rules
/// both use.
/// </summary>
public static class RouteRenumber
{
    /// <summary>
    /// Walks the segment cables from the FDT (the k-th cable is segment k, S01 = LINE A) and names
    /// the NEW poles in walk order with one running number from <paramref name="firstNumber"/>.
    /// EXISTING poles are walked but keep their name and take no number. The FATs at walked poles
    /// get the IDs of <see cref="NumberFats"/>.
    /// </summary>
    /// <param name="pole">The name of a NEW pole from its segment and number.</param>
    public static RenumberPlan Plan(XY site, List<List<XY>> segments, List<PoleBlockInfo> blocks,
        List<List<XY>> slings, List<List<XY>> cables, IReadOnlyList<FatInfo> fats, IdScheme scheme, string fdtId,
        Func<int, int, string> pole, int firstNumber, double blockTolerance, double slingTolerance, double fatRadius)
    {
        var planner = new AutoPolePlanner(blocks, slings, cables, (_, n, segment) => pole(segment, n),
            firstNumber, 1, numberNew: true, numberExisting: false)
        {
            BlockTolerance = blockTolerance,
            SlingTolerance = slingTolerance,
            CrossSlingOwner = s => SlingOwner(s, cables, slingTolerance),
            TrueOrder = true,
        };
        var labels = planner.Plan(site, segments.Select((v, i) => new RoutePart(v, i + 1)));

        var plan = new RenumberPlan();
        // Only NEW poles are planned and the planner's counter moves once per label, so the i-th
        // label carries firstNumber + i.
        plan.Poles.AddRange(labels.Select((l, i) => new RenumberedPole(l.Block, l.Name, l.Segment, firstNumber + i)));
        plan.Walked.AddRange(planner.Walked.Select(w => w.Block));
        plan.Fats.AddRange(NumberFats(planner.Walked, blocks, fats, scheme, fdtId, fatRadius));
        return plan;
    }

    /// <summary>
    /// The FATs at walked poles in walk order, numbered from 1 on each segment. A FAT sits at the
    /// pole block nearest it (of all blocks, strictly within <paramref name="fatRadius"/>) and is on
    /// the route only when that pole was walked; FATs named for another FDT are renumbered too.
    /// </summary>
    public static List<RenumberedFat> NumberFats(IReadOnlyList<(PoleBlockInfo Block, int Segment)> walked,
        IReadOnlyList<PoleBlockInfo> blocks, IReadOnlyList<FatInfo> fats, IdScheme scheme, string fdtId, double fatRadius)
    {
        var step = new Dictionary<object, int>();
        for (var i = 0; i < walked.Count; i++)
            step.TryAdd(walked[i].Block.Id, i);

        var onRoute = new List<(FatInfo Fat, int Step)>();
        foreach (var fat in fats)
        {
            var pole = blocks.MinBy(b => Planar.Distance(b.Position, fat.Point));
            if (pole is not null && Planar.Distance(pole.Position, fat.Point) < fatRadius && step.TryGetValue(pole.Id, out var s))
                onRoute.Add((fat, s));
        }

        var counter = new Dictionary<int, int>();
        var result = new List<RenumberedFat>();
        // OrderBy is stable, so FATs at the same pole keep their given order.
        foreach (var (fat, s) in onRoute.OrderBy(f => f.Step))
        {
            var segment = walked[s].Segment;
            var number = counter[segment] = counter.GetValueOrDefault(segment) + 1;
            result.Add(new RenumberedFat(fat, FatId(scheme, fdtId, segment, number), segment, number));
        }
        return result;
    }

    /// <summary>
    /// The cable that numbers a sling whose both ends lie on cables: the first cable with a vertex
    /// strictly within <paramref name="tolerance"/> of the sling's first end, else of its last end;
    /// null when neither end is on a cable.
    /// </summary>
    public static List<XY>? SlingOwner(List<XY> sling, List<List<XY>> cables, double tolerance)
    {
        foreach (var end in new[] { sling[0], sling[^1] })
        {
            var owner = cables.FirstOrDefault(c => c.Any(p => Planar.Distance(end, p) < tolerance));
            if (owner is not null)
                return owner;
        }
        return null;
    }

    /// <summary>
    /// The ID of FAT <paramref name="number"/> on segment <paramref name="segment"/>: STD the FDT ID
    /// before its last dot, the LINE letter and the number (VRZ-018.1 gives VRZ-018.A01); MTI the
    /// FDT ID, the segment and the number (SIT-KAP-D06 gives SIT-KAP-D06-S01-A01).
    /// </summary>
    public static string FatId(IdScheme scheme, string fdtId, int segment, int number) =>
        scheme == IdScheme.Mti
            ? $"{FdtPrefix(fdtId, scheme)}-S{segment:00}-A{number:00}"
            : $"{FdtPrefix(fdtId, scheme)}.{SegmentLetter(segment)}{number:00}";

    /// <summary>
    /// Whether a FAT ID is named for this FDT: it reads as a FAT ID with a LINE and its FDT part is
    /// the FDT's, ignoring case.
    /// </summary>
    public static bool FatOf(string fatId, string fdtId, IdScheme scheme)
    {
        var parts = IdParser.ParseFatId(fatId.Trim(), scheme);
        return parts.Line.Length > 0 && parts.Prefix.Equals(FdtPrefix(fdtId, scheme), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Whether a pole label is named for this FDT: its FDT part is the FDT's, ignoring case.</summary>
    public static bool PoleOf(string label, string fdtId, IdScheme scheme) =>
        IdParser.ParsePoleFdtPrefix(label.Trim(), scheme).Equals(FdtPrefix(fdtId, scheme), StringComparison.OrdinalIgnoreCase);

    /// <summary>The LINE letter of a segment: 1 is A, 26 is Z, any other is "?".</summary>
    public static string SegmentLetter(int segment) => IdParser.MtiLineLetter(segment) ?? "?";

    /// <summary>
    /// The part of the FDT ID that FAT and pole IDs repeat: STD before the last dot, MTI the first
    /// three segments without the organisation.
    /// </summary>
    private static string FdtPrefix(string fdtId, IdScheme scheme) =>
        scheme == IdScheme.Mti ? IdParser.ParsePoleFdtPrefix(fdtId.Trim(), scheme) : IdParser.ExtractFdtPrefix(fdtId.Trim());
}
