/*
 * Turns DS and SF BOQ counts from the KMZ into a list of cell writes for the BOQ workbook. Each
 * write is a value, a text or an Excel formula, addressed by tab and A1 reference, and the result
 * also carries the cells to round up. Both Ds and Sf start from Header and return a
 * BoqFillRequest, and Sf hands each of its columns to SfCells. A length cell gets a formula from
 * LengthFormula, unless the KMZ's own length differs from what KmzLength computes; then the KMZ
 * number is written as a value. The caller's notes list is only appended to, with a note for
 * everything the template has no row for.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using JalteRo.Core.Summary;

namespace JalteRo.Core.Boq;

/// <summary>
/// Where the KMZ numbers go in the BOQ workbook.
/// • DS: one column per FDT on `Bom`, starting at column D (`FirstFdtColumn`): input rows, slack rows and the
///   cable length per line, as a formula or, where the KMZ length deviates, as a value.
/// • SF: column M with one FDT, or one column per FDT from column N (`SfFdtColumn`) with two or more.
/// • Header: OLT name, cluster and the homepass total on the `Cluster` tab (O2, O3, O5).
/// </summary>
public static class BoqLayout
{
    public const string Bom = "BoM AE";

    /// <summary>The tab with the header cells: OLT name, cluster and the homepass total.</summary>
    public const string Cluster = "BoQ NRO Cluster";

    /// <summary>
    /// Column 4 is D in ColumnName's 1-based numbering, so FDT f of a DS BOQ goes to column 4 + f.
    /// </summary>
    public const int FirstFdtColumn = 4;
    public const int TemplateFdtColumns = 3;

    /// <summary>The column directly after an FDT's input column.</summary>
    public const int FormulaFdtColumn = FirstFdtColumn + 1;

    private const string SfColumn = "M";
    private const string DsLetters = "ABCD";
    /// <summary>
    /// Added to a DS route row (2 to 13) to reach its length row (16 to 27); it is also the base of
    /// SfFdtColumn, where 14 gives column N.
    /// </summary>
    private const int DsLengthOffset = 14;
    /// <summary>
    /// The DS length formula reads row 44 + i and row 40 + i of the same column for line letter i
    /// as its slack units; these rows are not written here.
    /// </summary>
    private const int FatSlackRow = 44;
    private const int FdtSlackRow = 40;
    private const int SlingRow = 15;
    /// <summary>
    /// Rows 36 to 39 take the FAT counts of lines A to D.
    /// </summary>
    private const int FatRow = 36;
    /// <summary>
    /// Each SF column holds one row per entry of SfCores: routes in rows 2 to 8, lengths in 9 to
    /// 15, coil counts in 16 to 22 and closures in 23 to 29.
    /// </summary>
    private const int SfRouteRow = 2;
    private const int SfLengthRow = 9;
    private const int SfCoilRow = 16;
    private const int SfClosureRow = 23;
    private const int SfTotalCoreRow = 63;
    /// <summary>
    /// Column 13 is M, the single SF column; Ds also uses this value as the last route row of its
    /// length loop.
    /// </summary>
    public const int SfTotalColumn = 13;

    /// <summary>
    /// Base row of each DS cable type; the line letter's index (A = 0 to D = 3) is added to it, so
    /// 36C/3T on line C lands in row 8.
    /// </summary>
    private static readonly Dictionary<string, int> DsRouteRow = new()
    {
        ["24C/2T"] = 2,
        ["36C/3T"] = 6,
        ["48C/4T"] = 10,
    };

    /// <summary>
    /// Capacity is matched ignoring case, and the matching row is set to 1.
    /// </summary>
    private static readonly Dictionary<string, int> FdtRow = new(StringComparer.OrdinalIgnoreCase)
    {
        ["48C"] = 30,
        ["72C"] = 31,
        ["96C"] = 32,
        ["144C"] = 33,
    };

    /// <summary>
    /// Each DS row written for an FDT column, starting at zero; a row updated with += must be in
    /// this list, because reading a missing key through the indexer throws.
    /// </summary>
    private static readonly int[] DsInputRows =
    {
        2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 15, 30, 31, 32, 33, 36, 37, 38, 39, 53, 54, 55, 56, 57, 58, 59, 60,
        61,
    };

    /// <summary>
    /// The four EMR keys share one row: their counts are summed into row 61 for DS and row 59 for
    /// SF.
    /// </summary>
    private static readonly string[] Emr = { "EMR_7_4", "EMR_7_3", "EMR_7_25", "EMR_9_4" };

    /// <summary>
    /// The counts of each row's keys are summed into it; any pole key found in no row is reported
    /// through CountOthers instead.
    /// </summary>
    private static readonly (int Row, string[] Keys)[] DsPoleRows =
    {
        (54, new[] { "POLE_7_4" }),
        (55, new[] { "POLE_7_3" }),
        (56, new[] { "POLE_7_25" }),
        (58, new[] { "POLE_9_4" }),
        (59, new[] { "EXT_LINKNET" }),
        (60, new[] { "EXT_MTI" }),
        (61, Emr),
    };

    private static readonly int[] SfCores = { 24, 36, 48, 72, 96, 144, 288 };

    private static readonly (int Row, string[] Keys)[] SfPoleRows =
    {
        (49, new[] { "POLE_7_4" }),
        (50, new[] { "POLE_7_3" }),
        (51, new[] { "POLE_7_25" }),
        (53, new[] { "POLE_9_4" }),
        (55, new[] { "EXT_LINKNET" }),
        (56, new[] { "EXT_TELKOM" }),
        (59, Emr),
    };

    /// <summary>
    /// SF pole rows written for each column; rows 52, 54, 57 and 58 are fed by no key and so stay
    /// 0.
    /// </summary>
    private static readonly int[] SfPoleInputRows = { 49, 50, 51, 52, 53, 54, 55, 56, 57, 58, 59 };

    public static BoqFillRequest Ds(DsBoq boq, List<string> notes)
    {
        var cells = Header(boq.OltName, boq.Cluster, boq.Fdts.Select(f => f.Homepass).ToList(), notes);
        var notCounted = new Dictionary<string, int>();
        for (var f = 0; f < boq.Fdts.Count; f++)
        {
            var fdt = boq.Fdts[f];
            var col = ColumnName(FirstFdtColumn + f);
            var label = "FDT " + fdt.Num.ToString(CultureInfo.InvariantCulture);

            cells.Add(new BoqCell(Bom, col + "1", null, label, null));

            // Fresh zeros for each FDT, so counts from one column never carry into the next.
            var rows = DsInputRows.ToDictionary(r => r, _ => 0d);
            // Sum of the KMZ's own lengths per route row, kept apart from the route so it can be
            // compared with the computed length.
            var measured = new Dictionary<int, double>();
            foreach (var line in fdt.Lines)
            {
                var i = DsLetters.IndexOf(line.Letter, StringComparison.Ordinal);
                // The length check is needed because IndexOf finds both an empty string and a
                // longer text such as "AB" at 0, which would book them as line A.
                if (line.Letter.Length != 1 || i < 0)
                {
                    notes.Add(string.Format(
                        "{0} LINE {1}: the BOQ has LINE A-D only, not counted ({2}, {3} FAT).",
                        label, line.Letter, Meters(line.Route), line.Fats));
                    continue;
                }

                rows[FatRow + i] += line.Fats;

                if (DsRouteRow.TryGetValue(line.Type, out var routeRow))
                {
                    rows[routeRow + i] += line.Route;
                    // Several lines with the same letter and type add up both their routes and
                    // their measured lengths.
                    measured[routeRow + i] = measured.GetValueOrDefault(routeRow + i) + line.Length;
                }
                else
                {
                    notes.Add(label + " LINE " + line.Letter + ": cable " + line.Type +
                        " has no row in the BOQ, its " + Meters(line.Route) + " are not counted.");
                }
            }

            rows[SlingRow] = fdt.Sling;

            if (FdtRow.TryGetValue(fdt.Capacity, out var fdtRow))
            {
                rows[fdtRow] = 1;
            }
            else
            {
                notes.Add(label + ": FDT " + fdt.Capacity + " has no row in the BOQ, not counted.");
            }

            foreach (var (row, keys) in DsPoleRows)
            {
                rows[row] = keys.Sum(k => fdt.Poles.GetValueOrDefault(k));
            }

            // Uncounted poles add up over all FDTs and are reported only once, after the loop.
            CountOthers(fdt.Poles, DsPoleRows, notCounted);

            foreach (var (row, value) in rows)
            {
                cells.Add(new BoqCell(Bom, col + row.ToString(CultureInfo.InvariantCulture), value, null, null));
            }

            // Walks the twelve route rows 2 to 13; for example, row 7 gives letter index (7 - 2) %
            // 4 = 1 (line B) and length row 21.
            for (var coreRow = 2; coreRow <= SfTotalColumn; coreRow++)
            {
                var i = (coreRow - 2) % DsLetters.Length;
                var lengthRow = coreRow + DsLengthOffset;
                var fats = (int)rows[FatRow + i];
                var units = "(" + col + "$" + (FatSlackRow + i).ToString(CultureInfo.InvariantCulture) +
                            "+" + col + "$" + (FdtSlackRow + i).ToString(CultureInfo.InvariantCulture) + ")";
                // A line with at least one FAT gets one extra slack unit for the FDT end. Example:
                // route 1000, 3 FAT, 20 per unit and 5 %: 1000 + 4 × 20 = 1080, plus ceil(54) =
                // 1134.
                var calculated = rows[coreRow] == 0
                    ? 0
                    : KmzLength(rows[coreRow], fats + (fats >= 1 ? 1 : 0), boq.SlackPerUnit, boq.TolerancePercent);

                // A row with no measured length defaults to the calculated one and so gets the
                // formula; a KMZ number that matches exactly keeps the formula too.
                if (measured.GetValueOrDefault(coreRow, calculated) != calculated)
                {
                    // the number the KMZ already carries goes in, not the formula's: a cable in pieces, a typed
                    // length on a PRE ABD line or no FAT all deviate from the formula. Saved as a value, so the
                    // file shows what the tool counted.
                    cells.Add(new BoqCell(Bom, col + (lengthRow).ToString(CultureInfo.InvariantCulture),
                        measured[coreRow], null, null));
                    notes.Add(string.Format(
                        "{0} LINE {1}: the KMZ length {2} is written as a number (the formula would give" +
                        " {3}: cable in pieces, a typed PRE ABD length or no FAT).",
                        label, DsLetters[i], Meters(measured[coreRow]), Meters(calculated)));
                }
                else
                {
                    // route + slack units (FAT and FDT slack rows) + tolerance.
                    cells.Add(new BoqCell(Bom, col + (lengthRow).ToString(CultureInfo.InvariantCulture), null, null,
                        LengthFormula(col + coreRow.ToString(CultureInfo.InvariantCulture), units, boq.SlackPerUnit,
                            boq.TolerancePercent)));
                }
            }
        }

        NotCountedNotes(notCounted, "DS", notes);

        // One set of round-up cells per FDT column, built by BoqAccessories with the DS flag
        // (false).
        var roundUp = Enumerable.Range(0, boq.Fdts.Count)
            .SelectMany(i => BoqAccessories.RoundUpCells(ColumnName(FirstFdtColumn + i), false)).ToList();
        return new BoqFillRequest { FdtColumns = boq.Fdts.Count, Cells = cells, RoundUp = roundUp };
    }

    public static BoqFillRequest Sf(SfBoq boq, List<string> notes)
    {
        var cells = Header(boq.OltName, boq.Cluster, boq.Ds.Select(d => d.Homepass).ToList(), notes);
        // Cables and closures whose core count is not in SfCores are reported once for the whole
        // BOQ here, since SfCells only looks up the listed sizes.
        foreach (var cable in boq.Cables.Where(c => Array.IndexOf(SfCores, c.Cores) < 0))
        {
            notes.Add(string.Format(
                "SF cable {0}C has no row in the BOQ, its {1} are not counted.", cable.Cores, Meters(cable.Route)));
        }

        // A core count of 0 or less is reported as a closure of unknown size.
        foreach (var (cores, count) in boq.Closures.Where(j => Array.IndexOf(SfCores, j.Key) < 0))
        {
            notes.Add(string.Format(
                "{0} joint closure(s) {1}: no row in the BOQ, not counted.", count,
                cores > 0 ? cores.ToString(CultureInfo.InvariantCulture) + "C" : "of unknown size"));
        }

        var notCounted = new Dictionary<string, int>();
        // Pole notes use the whole BOQ's counts, even when the columns are split per FDT.
        CountOthers(boq.Poles, SfPoleRows, notCounted);
        NotCountedNotes(notCounted, "SF", notes);

        // with one FDT everything sits in column M; with two or more, one column per FDT.
        if (boq.Parts.Count < 2)
        {
            SfCells(cells, SfColumn, boq, boq.Cables, boq.Closures, boq.Poles, boq.Ds, "", notes);
            // The whole BOQ goes into column M, and SfFdtColumns is left unset.
            return new BoqFillRequest { Cells = cells, RoundUp = BoqAccessories.RoundUpCells(SfColumn, true).ToList() };
        }

        // Part p goes to column N + p and gets only its own cables, closures and poles, plus the
        // DS counts whose FdtId matches it ignoring case; its FdtId prefixes its notes.
        var ronde = new List<string>();
        for (var p = 0; p < boq.Parts.Count; p++)
        {
            var part = boq.Parts[p];
            var col = SfFdtColumn(p);
            cells.Add(new BoqCell(Bom, col + "1", null, part.FdtId, null));
            var ds = boq.Ds.Where(d => d.FdtId.Equals(part.FdtId, StringComparison.OrdinalIgnoreCase)).ToList();
            SfCells(cells, col, boq, part.Cables, part.Closures, part.Poles, ds, part.FdtId + " ", notes);
            ronde.AddRange(BoqAccessories.RoundUpCells(col, true));
        }

        return new BoqFillRequest { SfFdtColumns = boq.Parts.Count, Cells = cells, RoundUp = ronde };
    }

    /// <summary>
    /// Writes one SF column: for each size in SfCores the route, length, coil and closure rows,
    /// then the pole rows, then the total core formula in row 63.
    /// </summary>
    private static void SfCells(
        List<BoqCell> cells,
        string col,
        SfBoq boq,
        IReadOnlyList<SfCable> cables,
        IReadOnlyDictionary<int, int> closures,
        IReadOnlyDictionary<string, int> poleCounts,
        IReadOnlyList<DsFdtCount> ds,
        string who,
        List<string> notes)
    {
        void Add(int row, double value) => cells.Add(new BoqCell(Bom, col + row.ToString(CultureInfo.InvariantCulture), value, null, null));
        for (var i = 0; i < SfCores.Length; i++)
        {
            // Only the first cable of each size is read; with none, FirstOrDefault gives null and
            // a route of 0 is written.
            var cable = cables.FirstOrDefault(c => c.Cores == SfCores[i]);
            Add(SfRouteRow + i, cable?.Route ?? 0);
            // A missing cable or one with a zero route computes 0, so a measured 0 keeps the
            // formula, whose IF then returns 0.
            var calculated = cable == null || cable.Route == 0
                ? 0
                : KmzLength(cable.Route, cable.Slacks, boq.SlackPerUnit, boq.TolerancePercent);
            var measured = cable?.Length ?? 0;
            if (measured != calculated)
            {
                // joined pieces, typed length or 0 FAT = the number the KMZ carried, saved as a Value
                // (detail in the DS part)
                Add(SfLengthRow + i, measured);
                notes.Add(string.Format(
                    "{0}SF cable {1}C: the KMZ length {2} is written as a number (the formula would give" +
                    " {3}: more than one cable of that size).",
                    who, SfCores[i], Meters(measured), Meters(calculated)));
            }
            else
            {
                cells.Add(new BoqCell(Bom, col + (SfLengthRow + i).ToString(CultureInfo.InvariantCulture), null, null,
                    LengthFormula(
                        col + (SfRouteRow + i).ToString(CultureInfo.InvariantCulture),
                        col + (SfCoilRow + i).ToString(CultureInfo.InvariantCulture),
                        boq.SlackPerUnit,
                        boq.TolerancePercent)));
            }
            // The coil count is written only for a cable with a route; otherwise the template's
            // cell is left alone, and the formula's IF still yields 0.
            if (cable != null && cable.Route > 0)
            {
                Add(SfCoilRow + i, cable.Slacks);
            }
            Add(SfClosureRow + i, closures.GetValueOrDefault(SfCores[i]));
        }

        var poles = SfPoleInputRows.ToDictionary(r => r, _ => 0d);
        foreach (var (row, keys) in SfPoleRows)
        {
            poles[row] = keys.Sum(k => poleCounts.GetValueOrDefault(k));
        }

        foreach (var (row, value) in poles)
        {
            Add(row, value);
        }

        // SF cores needed by the DS counts of this column: ROUNDUP(fats/8)*2+2 each; 0 when there is none.
        cells.Add(ds.Count <= 0
            ? new BoqCell(Bom, col + SfTotalCoreRow.ToString(CultureInfo.InvariantCulture), 0, null, null)
            : new BoqCell(Bom, col + SfTotalCoreRow.ToString(CultureInfo.InvariantCulture), null, null,
                "=" + string.Join("+", ds.Select(d => "(ROUNDUP(" + Num(d.Fats) + "/8,0)*2+2)"))));
    }

    /// <summary>The column of the SF BoQ FDT with an index (0, 1 ...): N, O, P ...</summary>
    public static string SfFdtColumn(int index) => ColumnName(DsLengthOffset + index);

    /// <summary>SF cores per DS count from the FAT category: (ceil(fats/8)*2) + 2 overhead.</summary>
    public static int SfCoresOf(int fats) => ((fats + 7) / 8 * 2) + 2;

    /// <summary>The header names: the site's own value wins, then the first non-empty value of the other
    /// sources; for the cluster the area comes last.</summary>
    public static (string OltName, string Cluster) HeaderNames(
        string siteOlt,
        string siteCluster,
        string area,
        IEnumerable<(string OltName, string Area)> sisir)
    {
        // Trims each candidate, treating null as empty, and returns the first non-empty one in
        // order, or "" when all are empty: own " " followed by "", "OLT-1" gives "OLT-1".
        string First(string own, IEnumerable<string> more) =>
            new[] { own }.Concat(more).Select(v => (v ?? "").Trim()).FirstOrDefault(v => v.Length > 0) ?? "";
        // Materialized once because sisir is read twice: names for the OLT, and for the cluster
        // each source's area followed by area.
        var kept = sisir.ToList();
        return (
            First(siteOlt, kept.Select(f => f.OltName)),
            First(siteCluster, kept.Select(f => f.Area).Append(area)));
    }

    /// <summary>Replacement text for the template's cluster placeholder: "(CLUSTER NAME)" becomes the cluster in
    /// uppercase. Empty when there is no cluster.</summary>
    public static Dictionary<string, string> Placeholders(string cluster)
    {
        // For example, " kota " becomes "(KOTA)"; a blank cluster gives an empty map, so the
        // placeholder is left as it is.
        return cluster.Trim().Length > 0
            ? new() { ["(CLUSTER NAME)"] = "(" + cluster.Trim().ToUpperInvariant() + ")" }
            : new();
    }

    /// <summary>Header cells on the cluster tab: O2 OLT name, O3 cluster, O5 the sum of the homepass counts.</summary>
    private static List<BoqCell> Header(string olt, string cluster, List<int> homepass, List<string> notes)
    {
        // A blank name is still written, as empty text; only a note is added.
        if (olt.Trim().Length == 0)
        {
            notes.Add("OLT NAME is not set (Site Info): the BOQ header has no OLT name.");
        }

        if (cluster.Trim().Length == 0)
        {
            notes.Add("CLUSTER is not set (Site Info): the BOQ header has no cluster.");
        }

        // Values are written in uppercase.
        return new List<BoqCell>
        {
            new(Cluster, "O2", null, olt.Trim().ToUpperInvariant(), null),
            new(Cluster, "O3", null, cluster.Trim().ToUpperInvariant(), null),
            homepass.Count <= 0
                ? new BoqCell(Cluster, "O5", 0, null, null)
                : new BoqCell(Cluster, "O5", null, null, "=" + string.Join("+", homepass.Select(Num))),
        };
    }

    /// <summary>KMZ length = route + (reserve loops in cable length per unit) + tolerance round up.</summary>
    public static double KmzLength(double route, int slackUnits, double slackPerUnit, double tolerancePercent)
    {
        // The route is rounded to whole meters (Math.Round, ties to even) before the slack is
        // added, and the tolerance is rounded up: route 249.6, 2 units of 15 and 3 % give 250 + 30
        // = 280, plus ceil(8.4) = 9, so 289.
        var without = Math.Round(route) + slackUnits * slackPerUnit;
        return without + Math.Ceiling(without * tolerancePercent / 100);
    }

    /// <summary>
    /// Builds the Excel form of KmzLength, such as
    /// =IF(D2=0,0,D2+(D$44+D$40)*20+ROUNDUP((D2+(D$44+D$40)*20)*5/100,0)); the route cell is not
    /// rounded in the formula.
    /// </summary>
    private static string LengthFormula(string route, string units, double slackPerUnit, double tolerancePercent)
    {
        var without = route + "+" + units + "*" + N(slackPerUnit);
        return "=IF(" + route + "=0,0," + without + "+ROUNDUP((" + without + ")*" + N(tolerancePercent) + "/100,0))";
    }

    /// <summary>
    /// Invariant culture and at most three decimals, so formulas always get a dot as decimal mark:
    /// 2.5 gives "2.5" and 20 gives "20".
    /// </summary>
    private static string N(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>
    /// Adds each positive pole count whose key appears in no row of the given table to notCounted,
    /// matching keys exactly and with case.
    /// </summary>
    private static void CountOthers(
        Dictionary<string, int> poles,
        (int Row, string[] Keys)[] rows,
        Dictionary<string, int> notCounted)
    {
        foreach (var (key, n) in poles)
        {
            if (n <= 0 || rows.Any(r => Array.Exists(r.Keys, k => k == key)))
            {
                continue;
            }

            notCounted[key] = notCounted.GetValueOrDefault(key) + n;
        }
    }

    private static void NotCountedNotes(Dictionary<string, int> notCounted, string type, List<string> notes)
    {
        // Sorted by key in ordinal order, so the notes come out in a stable order.
        foreach (var (key, n) in notCounted.OrderBy(k => k.Key, StringComparer.Ordinal))
        {
            notes.Add(string.Format(
                "{0} pole(s) \"{1}\" not counted: the {2} BOQ has no row for them.", n, PoleLabel(key), type));
        }
    }

    /// <summary>
    /// Takes the label from the pole rows in Quantities, then from the flag rows, and falls back to
    /// the raw key.
    /// </summary>
    private static string PoleLabel(string key) =>
        Quantities.PoleRows.Where(r => r.Key == key).Select(r => r.Label)
            .Concat(Quantities.FlagRows.Where(r => r.Key == key).Select(r => r.Label))
            .FirstOrDefault() ?? key;

    private static string Num(int n) => n.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Whole meters: 1234.6 becomes "1235 m".
    /// </summary>
    private static string Meters(double m) => Math.Round(m).ToString("0", CultureInfo.InvariantCulture) + " m";

    /// <summary>
    /// Turns a 1-based column number into letters in bijective base 26: 4 gives D, 26 gives Z, and
    /// 28 gives AB (27 % 26 gives B, then (27 / 26) = 1 gives A); 0 or less gives an empty string.
    /// </summary>
    public static string ColumnName(int column)
    {
        var name = "";
        for (var i = column; i > 0; i = (i - 1) / 26)
        {
            name = ((char)('A' + ((i - 1) % 26))) + name;
        }

        return name;
    }
}
