/*
 * Builds the fixed list of SF Summary quantity rows and fills them from an export model and
 * precomputed quantities. Compute seeds every row key with zero, counts poles that sit on a cable,
 * adds each cable's length to the fibre-size row chosen by FoKey, then derives totals from rows
 * filled earlier, so those steps must keep their order. Closure and hanger rows come from the
 * quantities object, and Format turns the resulting numbers into display strings.
 */
using System.Collections.Generic;
using System.Linq;
using JalteRo.Core.Export;
using JalteRo.Core.Geo;

namespace JalteRo.Core.Summary;

public static class SfSummary
{
    public const double PoleOnRoute = 3.0; // standard SF Summary: nearest route ≤ 3 m

    /// <summary>
    /// Ordered from largest to smallest core count, which FoKey depends on; each cable label
    /// divides the cores by 12, so 96 reads 96/8T.
    /// </summary>
    public static readonly IReadOnlyList<(int Cores, string Key)> FoRows = new[]
    {
        (288, "FO_288"), (144, "FO_144"), (96, "FO_96"), (72, "FO_72"),
        (48, "FO_48"), (36, "FO_36"), (24, "FO_24")
    };

    public static readonly IReadOnlyList<SummaryRow> Rows = Build();

    private static List<SummaryRow> Build()
    {
        var a = new (string, string, string)[]
        {
            ("POLE_7_4", "TOTAL NEW POLE 7M 4\"", "Pcs"),
            ("POLE_9_4", "TOTAL NEW POLE 9M 4\"", "Pcs"),
            ("EMR_9_4", "TOTAL POLE EXT EMR 9M 4\"", "Pcs"),
            ("EMR_7_4", "TOTAL POLE EXT EMR 7M 4\"", "Pcs"),
            ("EMR_7_3", "TOTAL POLE EXT EMR 7M 3\"", "Pcs"),
            ("EMR_7_25", "TOTAL POLE EXT EMR 7M 2.5\"", "Pcs"),
            ("EXT_MTI", "TOTAL POLE EXT MTI", "Pcs"),
            ("EXT_LINKNET", "TOTAL POLE EXT LINKNET", "Pcs"),
            ("EXT_TELKOM", "TOTAL POLE EXT TELKOM", "Pcs"),
            ("POLE_ALL", "TOTAL POLE (ALL TYPE)", "Pcs"),
            ("TRENCHING", "TOTAL TRENCHING", "Meter"),
            ("BORING", "TOTAL BORING", "Meter"),
            ("AERIAL_ROUTE", "TOTAL AERIAL ROUTE", "Meter"),
            ("DUCT_ROUTE", "TOTAL DUCT ROUTE", "Meter"),
            ("ROUTE_LENGTH", "TOTAL ROUTE LENGTH", "Meter")
        };
        var b = FoRows
            .Select(r => (r.Key, $"(FO CABLE AERIAL {r.Cores}/{r.Cores / 12}T)", "Meter"))
            .Concat(new (string, string, string)[]
            {
                ("HANDHOLE_80", "TOTAL HANDHOLE 80X80X130", "Pcs"),
                ("HANDHOLE", "TOTAL HANDHOLE 40X40X60", "Pcs"),
                ("HDPE", "TOTAL HDPE (40/32 mm)", "Meter"),
                ("HDPE_32", "TOTAL HDPE (32/28 mm)", "Meter"),
                ("CLOSURE_144", "TOTAL CLOSURE 144C", "Pcs"),
                ("CLOSURE_96", "TOTAL CLOSURE 96C", "Pcs"),
                ("CLOSURE_48", "TOTAL CLOSURE 48C", "Pcs"),
                ("HANGER", "TOTAL CABLE LOOP HOLDER/HANGER", "Pcs")
            });

        // Rows from the first table get false and rows from the second get true; the index passed
        // along restarts at 0 in each group.
        return a.Select((r, i) => new SummaryRow(r.Item1, r.Item2, r.Item3, false, i))
            .Concat(b.Select((r, i) => new SummaryRow(r.Item1, r.Item2, r.Item3, true, i)))
            .ToList();
    }

    /// <summary>Smallest SF &gt;= cores (what you'd buy).</summary>
    public static string FoKey(int cores) =>
        FoRows.Where(r => r.Cores >= cores).Select(r => r.Key).LastOrDefault() ?? "FO_288";

    public static Dictionary<string, double> Compute(ExportModel model, SfQuantities q)
    {
        // Seeding every key with 0 lets the later ++ and += steps index the dictionary without
        // checks, and FoKey only returns keys that FoRows also puts into Rows.
        var v = Rows.ToDictionary(r => r.Key, _ => 0d);
        var cables = model.Entities.Where(e => e.Type == "CABLE" && e.Vertices.Count > 1)
            .Select(e => e.Vertices).ToList();

        // A pole counts only when it lies within PoleOnRoute metres of some segment of a cable
        // with at least two vertices; a pole whose key is null or not a row is skipped.
        foreach (var pole in model.Entities.Where(e => e.Type == "POLE" && e.Point is { } at
                                                 && cables.Any(c => OnLine(at, c))))
        {
            var key = PoleKey(pole);
            if (key != null && v.ContainsKey(key)) v[key]++;
        }

        // Only new 7 m and 9 m poles make up this total; the EMR and extension rows are left out.
        v["POLE_ALL"] = v["POLE_7_4"] + v["POLE_9_4"];

        // FoKey picks the smallest size with at least the needed cores: 50 cores passes 288, 144,
        // 96 and 72, and the last of these gives FO_72; more than 288 cores falls back to FO_288.
        foreach (var c in q.Cables) v[FoKey(c.Cores)] += c.Length;
        // Must run after the cable loop, because it sums the FO rows that loop filled.
        v["AERIAL_ROUTE"] = FoRows.Sum(r => v[r.Key]);
        v["ROUTE_LENGTH"] = v["AERIAL_ROUTE"] + v["DUCT_ROUTE"];
        foreach (var c in q.Closures.Where(c => !c.Existing))
        {
            // Only new closures count; a capacity label other than OTHER is read as a number with
            // its trailing C removed, so 96C gives 96, while OTHER counts as 48.
            var n = SfAssembler.JcCapacity(c.Capacity) is var cap and not "OTHER" ? int.Parse(cap.TrimEnd('C')) : 48;
            // 97 cores and up go to CLOSURE_144, 49 to 96 to CLOSURE_96, and the rest to
            // CLOSURE_48.
            v[n > 96 ? "CLOSURE_144" : n > 48 ? "CLOSURE_96" : "CLOSURE_48"] += c.Count;
        }
        v["HANGER"] = q.NewSlacks + q.ExistingSlacks.Count;
        return v;
    }

    private static string? PoleKey(ExportEntity pole) => DesignSummary.PoleKey(pole);

    private static bool OnLine(XY p, IReadOnlyList<XY> v)
    {
        // Treats each consecutive vertex pair as a segment and stops at the first one close
        // enough.
        for (var i = 0; i + 1 < v.Count; i++)
            if (Planar.DistanceToSegment(p, v[i], v[i + 1]) <= PoleOnRoute) return true;
        return false;
    }

    /// <summary>Display strings for each value.</summary>
    public static Dictionary<string, string> Format(Dictionary<string, double> v) =>
        v.ToDictionary(kv => kv.Key, kv => DesignSummary.Format(kv.Value));
}
