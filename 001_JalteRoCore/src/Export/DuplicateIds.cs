namespace JalteRo.Core.Export;

// One duplicated ID and every place it occurs.
public sealed record DuplicateId(string Kind, string Id, List<(XY At, string Handle)> At);

// Duplicated FAT / pole / homepass IDs - report only. FAT and pole ids are matched
// case-insensitively after trimming; homepass texts count only when stacked on one spot.
public static class DuplicateIds
{
    /// <summary>
    /// Points closer than this on both axes count as the same spot.
    /// </summary>
    public const double SameSpot = 0.1;

    public static List<DuplicateId> Find(DrawingData data) =>
        [.. Group("FAT", data.Fats.Select(f => (f.Id, f.Point, f.Handle)))
            .Concat(Group("POLE", data.Poles.Select(p => (p.Text, p.Point, p.Handle))))
            .Concat(Stacked(data.HomepassTexts))];

    // Stacked copies: same text re-placed at the same spot (three "ESG1" texts in a
    // row) overprinted into an unreadable smear. Different spots with the same text
    // are layout, not stacking, and are not reported.
    static IEnumerable<DuplicateId> Stacked(List<PointText> texts)
    {
        // Sorting by X lets the inner loop stop once X differs by SameSpot or more.
        List<PointText> hp = [.. texts.Where(t => t.Text.Trim().Length > 0).OrderBy(t => t.Point.X)];
        bool[] emitted = new bool[hp.Count];
        List<DuplicateId> result = [];
        for (int i = 0; i < hp.Count; i++)
        {
            if (emitted[i])
                continue;
            List<PointText> group = [hp[i]];
            // Distances are measured from the group's first text, not chained, so a run of texts
            // 0.06 apart ends after the first neighbour.
            for (int j = i + 1; j < hp.Count && hp[j].Point.X - hp[i].Point.X < SameSpot; j++)
            {
                if (emitted[j] || Math.Abs(hp[j].Point.Y - hp[i].Point.Y) >= SameSpot)
                    continue;
                // Marked members are never used to start or join another group.
                emitted[j] = true;
                group.Add(hp[j]);
            }
            if (group.Count > 1)
                result.Add(new DuplicateId("HOMEPASS",
                    string.Join(" / ", group.Select(t => t.Text.Trim()).Distinct()),
                    [.. group.Select(t => (t.Point, t.Handle))]));
        }
        return [.. result.OrderBy(d => d.Id, StringComparer.OrdinalIgnoreCase)];
    }

    /// <summary>
    /// Keys keep the first item's casing; ids blank after trimming are ignored.
    /// </summary>
    static IEnumerable<DuplicateId> Group(string kind, IEnumerable<(string Id, XY At, string Handle)> items) =>
        items.Select(i => (Id: i.Id.Trim(), i.At, i.Handle)).Where(i => i.Id.Length > 0)
            .GroupBy(i => i.Id, StringComparer.OrdinalIgnoreCase)
            .Where(g => g.Count() > 1)
            .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
            .Select(g => new DuplicateId(kind, g.Key, [.. g.Select(i => (i.At, i.Handle))]));
}
