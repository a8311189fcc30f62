using System;
using System.Collections.Generic;
using System.Linq;

using JalteRo.Core.Export;
using JalteRo.Core.Geo;
using Polyfills;

using static JalteRo.Core.Geo.Planar;

namespace JalteRo.Core.FatArea;

// For every FAT AREA: which HOMEPASSes are inside it, and from which FAT (= a drawn ARROW)
// each one comes. The FAT of the area is the one most of its ARROWs come from. A homepass that
// already has an ARROW keeps it; a homepass inside more than one FAT AREA gets no new ARROW.
public sealed record NewArrow( FatBlock Fat, PointText Homepass );

public sealed class FatArrowOutput
{
    public List<NewArrow> Arrows { get; } = new();
    public List<FatAreaWarning> Warnings { get; } = new();

    // Each area with the FAT chosen for it and that FAT's homepass count after the area was done.
    public List<(FatAreaRing Area, FatBlock Fat, int Size)> Areas { get; } = new();
}

public static class FatArrowBuilder
{
    public static FatArrowOutput Build(
        IReadOnlyList<FatBlock> fats,
        IReadOnlyList<PointText> texts,
        IReadOnlyList<Segment>   arrows,
        IReadOnlyList<FatAreaRing> areas,
        IReadOnlyList<FatAreaRing> allAreas,
        double tolerance = 1.0,
        int    maxHomepassPerFat = 16)
    {
        var output = new FatArrowOutput();

        // Which FAT each homepass is already linked to by a drawn ARROW.
        var linkMap = new Dictionary<FatBlock, List<PointText>>();
        var owner   = FatAreaBuilder.LinkHomepasses(fats, texts, arrows, tolerance, linkMap, (msg, at) =>
            output.Warnings.Add(new FatAreaWarning(msg, at)));

        // Starts from the drawn links only. New ARROWs add to it below, so a later area sees the
        // homepass count that earlier areas left its FAT with.
        var count = linkMap.ToDictionary(kv => kv.Key, kv => kv.Value.Count);

        foreach (var area in areas)
        {
            // The homepasses inside this area, grouped by the FAT their ARROW comes from.
            var inside = texts.Where(t => PointInPolygon(t.Point, area.Ring)).ToList();
            var areaCentre = Centre(area.Ring);

            if (inside.Count == 0)
            {
                output.Warnings.Add(new FatAreaWarning(
                    "FAT AREA with no HOMEPASS text inside - skipped.", areaCentre));
                continue;
            }

            // Homepasses with no ARROW are left out of the vote. On a tie the group that came
            // first keeps the lead, because OrderByDescending is a stable sort.
            var grouped = inside
                .Where(owner.ContainsKey)
                .GroupBy(t => owner[t])
                .OrderByDescending(g => g.Count())
                .ToList();

            if (grouped.Count == 0)
            {
                output.Warnings.Add(new FatAreaWarning(
                    "FAT AREA around " + Names(inside) + " has no ARROW line from a FAT to any homepass in it - " +
                    "draw at least one, then run again.", areaCentre));
                continue;
            }

            // The FAT of this area is the one most of the ARROWs inside it come from.
            var fat     = grouped[0].Key;
            var sources = grouped.Select(g => $"{g.Key.Id} ({g.Count()})").ToList();

            if (grouped.Count > 1)
                output.Warnings.Add(new FatAreaWarning(
                    "FAT AREA has ARROW lines from " + string.Join(" and ", sources) +
                    " - used " + fat.Id + ", the homepasses of the other FAT keep their arrows.", areaCentre));

            foreach (var t in inside)
            {
                if (owner.TryGetValue(t, out var linkedFat))
                {
                    // Homepasses that already have an ARROW keep it. With a single FAT in the
                    // area, an ARROW from another FAT is reported.
                    if (!Equals(linkedFat, fat) && grouped.Count == 1)
                        output.Warnings.Add(new FatAreaWarning(
                            "HOMEPASS \"" + t.Text + "\" is inside the FAT AREA of " + fat.Id +
                            " but has an ARROW line from " + linkedFat.Id + " - left as it is.", t.Point));
                    continue;
                }

                // Two FAT AREAs overlapping: an unowned homepass of the overlap gets no ARROW.
                int overlap = allAreas.Count(a => !Same(a, area) && PointInPolygon(t.Point, a.Ring));
                if (overlap > 0)
                {
                    output.Warnings.Add(new FatAreaWarning(
                        $"HOMEPASS \"{t.Text}\" is inside {overlap + 1} FAT AREAs - no arrow drawn, fix the overlap.",
                        t.Point));
                    continue;
                }

                // Recording the owner stops a homepass that also lies in a later area from getting
                // a second ARROW.
                owner[t] = fat;
                count[fat] = count.GetValueOrDefault(fat) + 1;
                output.Arrows.Add(new NewArrow(fat, t));
            }

            // Size is the FAT's running total at this point, not the number of homepasses in this
            // area. For example, a FAT with 5 drawn links that gains 3 here and 4 in a later area
            // is stored with 8, then with 12.
            output.Areas.Add((area, fat, count[fat]));
        }

        // Last, once every new ARROW is in the count: FATs over the limit and FATs of more than one area.
        foreach (var g in output.Areas.GroupBy(a => a.Fat))
        {
            var fat = g.Key;
            if (count[fat] > maxHomepassPerFat)
                output.Warnings.Add(new FatAreaWarning(
                    $"FAT {fat.Id} now has {count[fat]} homepasses (max {maxHomepassPerFat}).", fat.Point));

            if (g.Count() > 1)
                output.Warnings.Add(new FatAreaWarning(
                    $"FAT {fat.Id} is the FAT of {g.Count()} FAT AREAs.", fat.Point));
        }

        return output;
    }

    // The same ring, or a ring read from the same entity (same non-empty handle).
    private static bool Same(FatAreaRing a, FatAreaRing b) =>
        ReferenceEquals(a, b) || (a.Handle.Length > 0 && a.Handle == b.Handle);

    private static string Names(List<PointText> texts) =>
        string.Join(", ", texts.Take(3).Select(t => $"\"{t.Text}\"")) +
        (texts.Count > 3 ? $" (+{texts.Count - 3})" : "");

    /// <summary>
    /// This is the plain mean of the vertices and is used only to place warnings. A ring that
    /// repeats its first point as its last counts that point twice.
    /// </summary>
    private static XY Centre(List<XY> ring) =>
        new XY(ring.Average(p => p.X), ring.Average(p => p.Y));
}
