using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using JalteRo.Core.Geo;

namespace JalteRo.Core.Export;

public static class DesignCopies
{
    /// <summary>A master copy inside the drawing (master + annotation copy double everything - counts and KMZ alike).</summary>
    public static (int Count, XY Median)? Detect(IEnumerable<FatBlock> fats)
        => Detect(fats.Select(f => (f.Id, f.Point)));

    /// <summary>Works on IDs and drawing coordinates, so it can police other design selections as well.</summary>
    public static (int Count, XY Median)? Detect(IEnumerable<(string Id, XY Point)> items)
    {
        // Blank IDs are dropped, and IDs are trimmed so that "F1" and "F1 " count as one.
        var blocks = items.Where(i => i.Id.Trim().Length > 0).GroupBy(i => i.Id.Trim()).ToList();
        // Each pair is sorted by X then Y, so every delta points the same way and the offsets can
        // be compared.
        var deltas = blocks.Where(g => g.Count() == 2)
                           .Select(g => g.OrderBy(f => f.Point.X).ThenBy(f => f.Point.Y).ToList())
                           .Select(p => new XY(p[1].Point.X - p[0].Point.X, p[1].Point.Y - p[0].Point.Y)).ToList();
        // Needs at least three doubled IDs, and doubled IDs must make up at least half of all
        // distinct IDs.
        if (deltas.Count < 3 || deltas.Count * 2 < blocks.Count) return null;
        var median = new XY(Median(deltas.Select(p => p.X)), Median(deltas.Select(p => p.Y)));
        // Copies less than 50 apart are treated as normal overlap, not a second design.
        if (Math.Sqrt(median.X * median.X + median.Y * median.Y) < 50) return null;
        // a stray ID duplicated once, far away, must not count as a design twice the size
        if (deltas.Count(p => Planar.Distance(p, median) < 20) * 5 < deltas.Count * 4) return null;
        return (deltas.Count, median);
    }

    public static string Message((int Count, XY Median) copy, string what = "FAT IDs")
    {
        var inv = CultureInfo.InvariantCulture;
        return $"The design is in the selection twice: {copy.Count} {what} appear twice, about {copy.Median.X.ToString("0", inv)} m / " +
            $"{copy.Median.Y.ToString("0", inv)} m apart (MASTER + ANNOTATION copy?). Counts, lengths and the KMZ include both copies - " +
            "run it again and select only the MASTER (Boundary / Draw polygon).";
    }

    static double Median(IEnumerable<double> values)
    {
        var v = values.OrderBy(x => x).ToList();
        // Even counts average the two middle values, so {10, 20, 30, 40} gives 25.
        return v.Count % 2 == 1 ? v[v.Count / 2] : (v[v.Count / 2 - 1] + v[v.Count / 2]) / 2.0;
    }
}
