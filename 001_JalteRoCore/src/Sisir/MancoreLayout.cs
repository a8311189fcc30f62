namespace JalteRo.Core.Sisir;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using JalteRo.Core.Export;
using JalteRo.Core.Geo;
using Polyfills;

/// <summary>
/// Which cell each fact goes on in the <c>MANCORE</c> sheet.
/// </summary>
public static class MancoreLayout
{
    /// <summary>
    /// Invariant culture keeps GPS decimals and port numbers written with a dot and no grouping,
    /// whatever the machine locale.
    /// </summary>
    private static readonly CultureInfo Ci = CultureInfo.InvariantCulture;

    /// <summary>Core <c>n</c> is row <c>n + 3</c>.</summary>
    public const int FirstRow = 4;

    /// <summary>The closure text, merged over a cluster's rows.</summary>
    public const int Closure = 12;

    /// <summary>First sub-feeder's cable type.</summary>
    public const int SfCable = 42;
    /// <summary>
    /// Each further sub-feeder sits five columns right of the one before it, starting at SfCable.
    /// </summary>
    public const int SfTube = 43;
    public const int SfColor = 44;
    public const int SfCore = 45;

    /// <summary>
    /// Columns 66 to 73 are the FDT module block; Build merges Length through Tray over a cluster's
    /// rows, but not Port or Splitter.
    /// </summary>
    public const int Length = 66;
    public const int Cluster = 67;
    public const int Fdt = 68;
    public const int Hp = 69;
    public const int Fat = 70;
    public const int Tray = 71;
    public const int Port = 72;
    public const int Splitter = 73;

    /// <summary>
    /// Closure through the last FDT column, 12 to 73.
    /// </summary>
    public const int FirstCol = 12;
    public const int LastCol = 73;

    /// <summary>Core 1 is row 4, core 2 row 5, and so on.</summary>
    public static int RowOfCore(int core) => FirstRow + core - 1;
    /// <summary>
    /// Inverse of RowOfCore: row 4 gives core 1.
    /// </summary>
    public static int CoreOfRow(int row) => row - FirstRow + 1;

    /// <summary>12 colors: 24 cores is two of each.</summary>
    public static readonly string[] TubeColors =
        ["Blue", "Orange", "Green", "Brown", "Slate", "White",
         "Red", "Black", "Yellow", "Violet", "Rose", "Aqua"];

    /// <summary>Spare core rows written after each cluster's splitter rows.</summary>
    public static readonly string[] DefaultSpares = ["IDLE", "Booking Core", "MONITORING"];

    /// <summary>Rows one FDT's cluster block needs.</summary>
    public static int RowsNeeded(MancoreFdt f, IReadOnlyList<string> spares) =>
        f.Clusters.Sum(c => Math.Max(c.Splitters.Count, 1) + spares.Count);

    /// <summary>
    /// <c>(NEW CLOSURE &lt;size&gt;) (-- m) (GPS: &lt;lat&gt;, &lt;lon&gt;) &lt;name&gt;</c>,
    /// with <c>--</c> for any part that is not known.
    /// </summary>
    public static string ClosureText(MancoreFdt f) =>
        $"(NEW CLOSURE {(f.ClosureCapacity.Length > 0 ? f.ClosureCapacity : "--")}) " +
        $"(-- m) (GPS: {(f.ClosureAt is { } g ? $"{g.Lat.ToString("F6", Ci)}, {g.Lon.ToString("F6", Ci)}" : "--")}) " +
        (f.ClosureName.Length > 0 ? f.ClosureName : "--");

    /// <summary>
    /// One FDT's block of rows and merged bands. Each cluster gets its
    /// splitter rows first, then its spare rows; the identity columns
    /// are merged over the cluster's rows.
    /// </summary>
    public static (List<MancoreCell> Cells, List<MancoreMerge> Merges) Build(
        MancoreFdt f, int firstCore, int firstSfCore, IReadOnlyList<string> spares)
    {
        var cells = new List<MancoreCell>();
        var merges = new List<MancoreMerge>();

        // The caller passes where this FDT starts, so several FDTs can stack down the sheet
        // without overlap.
        var row = RowOfCore(firstCore);
        var sfCore = firstSfCore;
        var port = 1;
        var sub = f.SfCable.Length > 0 ? f.SfCable : "--";
        // Tubes hold 12 cores; a smaller cable is treated as one tube of its own size, and a zero
        // or negative count falls back to 1 so the division below never divides by zero.
        var perTube = f.SfCores >= 12 ? 12 : Math.Max(1, f.SfCores);

        foreach (var c in f.Clusters)
        {
            // A cluster with no splitters still gets one "G--" row, so it never vanishes from the
            // sheet.
            IEnumerable<string> splitters = c.Splitters.Count > 0
                ? c.Splitters.Select(s => $"G{s}")
                : new[] { "G--" };
            var rows = splitters.Concat(spares).ToList();

            // Identity cells go only on the cluster's first row; the merges below stretch them
            // over the rest.
            var first = row;
            cells.Add(new MancoreCell(first, Closure, ClosureText(f)));
            cells.Add(new MancoreCell(first, Length, "-- m"));
            cells.Add(new MancoreCell(first, Cluster, c.Name.Length > 0 ? c.Name : "--"));
            cells.Add(new MancoreCell(first, Fdt, $"{f.FdtId} (FDT-{(f.FdtPorts > 0 ? f.FdtPorts.ToString(Ci) : "--")}) C+xx"));
            cells.Add(new MancoreCell(first, Hp,  $"{c.Homepasses} HP"));
            cells.Add(new MancoreCell(first, Fat, $"{c.Fats} FAT"));
            cells.Add(new MancoreCell(first, Tray, "F1"));

            foreach (var s in rows)
            {
                cells.Add(new MancoreCell(row, SfCable, sub));
                // Core 14 in 12-core tubes: (14 - 1) / 12 + 1 = tube 2, which is Orange.
                cells.Add(new MancoreCell(row, SfTube, (sfCore - 1) / perTube + 1));
                cells.Add(new MancoreCell(row, SfColor, TubeColor((sfCore - 1) / perTube + 1)));
                cells.Add(new MancoreCell(row, SfCore, sfCore));
                // Port counts on across clusters within one FDT, so the second cluster's ports
                // continue from the first's.
                cells.Add(new MancoreCell(row, Port, port));
                cells.Add(new MancoreCell(row, Splitter, s));
                row++;
                sfCore++;
                port++;
            }

            // A single-row block is not merged, because a one-row merge spans nothing.
            if (row - 1 > first)
                foreach (var col in new[] { Closure, Length, Cluster, Fdt, Hp, Fat, Tray })
                    merges.Add(new MancoreMerge(first, row - 1, col));
        }
        return (cells, merges);
    }

    /// <summary>
    /// One cluster per group of lines that <paramref name="clusterOfLine"/>
    /// maps together. HP is <paramref name="hpByFat"/>, keyed by FAT id,
    /// summed per cluster; a FAT missing from it counts zero.
    /// </summary>
    public static MancoreFdt FromDesign(SisirFdt fdt, IReadOnlyDictionary<string, int> hpByFat,
        Func<string, string> clusterOfLine, int fdtPorts)
    {
        var f = new MancoreFdt { FdtId = fdt.Id, FdtPorts = fdtPorts };
        // Shared across clusters so that a splitter seen on an earlier line is left out of later
        // clusters.
        var seenSplitter = new HashSet<int>();
        // Every cable mapped to the same cluster name becomes one cluster; the "LINE " prefix is
        // the key form the mapping expects.
        foreach (var line in fdt.Cables.GroupBy(c => clusterOfLine("LINE " + c.Letter)))
        {
            var fats = line.SelectMany(c => c.Fats).ToList();
            var cl = new MancoreCluster
            {
                Name = line.Key,
                Fats = fats.Count,
                Homepasses = fats.Sum(x => hpByFat.TryGetValue(x.Id, out var n) ? n : 0),
            };
            // One row per splitter number. The same splitter on two
            // lines is one physical device, not two rows: printing it
            // twice says there are more legs than the design has.
            foreach (var s in fats.Select(x => x.Splitter).Where(s => s > 0).Distinct().OrderBy(s => s))
                if (seenSplitter.Add(s)) cl.Splitters.Add(s);
            // A cluster is added even when every splitter it names was already claimed; Build then
            // prints it as "G--".
            f.Clusters.Add(cl);
        }
        return f;
    }

    /// <summary>
    /// The sub-feeder cable nearest the FDT, then the joint closure
    /// within <paramref name="jcReach"/> of that cable's far end.
    /// </summary>
    public static void AddSubFeeder(MancoreFdt f, XY fdtAt,
        IEnumerable<ExportEntity> sf, double jcReach = 15)
    {
        var all = sf.ToList();
        // The nearest cable is the one with any vertex closest to the FDT, not just an end; cables
        // with fewer than two vertices have no far end and are skipped.
        var cable = all.Where(e => e.Type == "CABLE" && e.Vertices.Count > 1)
            .MinBy(e => e.Vertices.Min(v => Planar.Distance(v, fdtAt)))!;
        // With no cable, the sub-feeder fields keep their defaults and no closure is looked up.
        if (cable is null) return;

        if (cable.CableId.Length > 0) f.SfCable = cable.CableId;
        // "24C" parses to 24; a capacity that does not parse leaves SfCores at its default of 24.
        if (int.TryParse(cable.Capacity.TrimEnd('C'), NumberStyles.Integer, Ci, out var c))
            f.SfCores = c;

        // The end farther from the FDT is the one the joint closure is looked for at.
        var far = Planar.Distance(cable.Vertices[0], fdtAt) > Planar.Distance(cable.Vertices[^1], fdtAt)
            ? cable.Vertices[0] : cable.Vertices[^1];
        var jc = all.Where(e => e.Type == "JC" && e.Point is { } p
                                && Planar.Distance(p, far) <= jcReach)
            .MinBy(e => Planar.Distance(e.Point!.Value, far))!;
        // If no JC lies within reach, the closure fields stay empty and print as "--".
        if (jc is null) return;

        f.ClosureName = jc.Text;
        f.ClosureCapacity = jc.Capacity == "OTHER" ? "" : jc.Capacity; // "--" downstream
        f.ClosureAt = jc.LonLat;
    }

    /// <summary>
    /// The FDT's id: everything before the first space, line break or
    /// <c>(</c>. A slash is left in: it is how a shared closure reads.
    /// </summary>
    public static string FdtOf(string bp)
    {
        var t = bp.Trim();
        // "FDT-1 (24C)" and "FDT-1\nX" both give "FDT-1"; with no separator the whole trimmed text
        // is returned.
        var i = t.IndexOfAny([' ', '\n', '\r', '(']);
        return i < 0 ? t : t[..i];
    }

    /// <summary>The header labels of rows 1-3.</summary>
    public static IEnumerable<(int Row, int Col, string Header)> Headers(string feederName)
    {
        yield return (1, 1, "OLT SITE");
        yield return (1, 2, "OLT");
        yield return (1, 5, "ODF/OTB");
        yield return (1, 8, "FEEDER CABLE :  " + feederName);
        yield return (1, SfCable, "SUB FEEDER");
        yield return (1, Cluster, "FDT  Input  Splicing &  Termination  Module");

        // Row-2 labels fill columns 2 to 12 in order, ending at Closure.
        string[] row2 = ["OLT No.", "Slot No.", "Port No.", "ODF No. ", "Tray No. ", " Port  No.",
                         "Main Feeder", "Tube", "Tube", "Fiber", "Closure"];
        for (var i = 0; i < row2.Length; i++)
            yield return (2, 2 + i, row2[i]);

        string[] subFeeders = ["1st Sub Feeder", "2nd Sub Feeder", "3rd Sub Feeder",
                               "4th Sub Feeder", "5th Sub Feeder"];
        for (var i = 0; i < subFeeders.Length; i++)
        {
            var col = SfCable + i * 5;
            yield return (2, col, subFeeders[i]);
            yield return (2, col + 1, "Tube");
            yield return (2, col + 2, "Tube");
            yield return (2, col + 3, "Fiber");
            // The fifth sub-feeder has no closure column, so its block ends at Fiber.
            if (i < 4)
                yield return (2, col + 4, "Closure");
            yield return (3, col, "Cable Type");
            yield return (3, col + 1, "Number");
            yield return (3, col + 2, "Color");
            yield return (3, col + 3, "Core  No.");
            if (i < 4)
                yield return (3, col + 4, "(Distance)");
        }

        string[] fdt = ["OLT-FDT", "Cluster  Name", "FDT  ID", "HP", "FAT", "Tray No.", "Port  No.",
                        "Splitter\nModule No."];
        for (var i = 0; i < fdt.Length; i++)
            yield return (2, Length + i, fdt[i]);
        yield return (3, Length, "Length");

        string[] feeder3 = ["Cable Type", "Number", "Color", "Core   No.", "(Distance)"];
        for (var i = 0; i < feeder3.Length; i++)
            yield return (3, 8 + i, feeder3[i]);
    }

    /// <summary>
    /// One row per feeder core: ODF tray and in-tube port, then the
    /// feeder's cable type, tube number, tube color and core number.
    /// </summary>
    public static IEnumerable<(int Row, int Col, object? Value)> CoreRows(int cores)
    {
        // A 24-core feeder is labelled "24C/2T"; fewer than 12 cores still counts as one tube.
        var tubes = Math.Max(1, cores / 12);
        var type = $"{cores}C/{tubes}T";
        for (var core = 1; core <= cores; core++)
        {
            var row = RowOfCore(core);
            var tube = (core - 1) / 12 + 1;
            // Core 13 is tube 2, position 1 inside that tube.
            var inTube = (core - 1) % 12 + 1;
            yield return (row, 6, tube);
            yield return (row, 7, inTube);
            yield return (row, 8, type);
            yield return (row, 9, tube);
            yield return (row, 10, TubeColor(tube));
            yield return (row, 11, core);
        }
    }

    /// <summary>
    /// Colors wrap past 12 tubes, so tube 13 is Blue again; the tube number must be 1 or more.
    /// </summary>
    public static string TubeColor(int tube) => TubeColors[(tube - 1) % TubeColors.Length];
}
