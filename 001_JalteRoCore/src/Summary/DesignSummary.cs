using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using JalteRo.Core.Export;
using JalteRo.Core.Kml;

namespace JalteRo.Core.Summary;

/// <summary>
/// Design Summary — the BOQ-style count table the writer renders on the FDT sheet.
///
/// Everything here is pure, so the rules can be verified without AutoCAD:
/// which rows a drawing produces, how many go in each, and how cable metres turn
/// into the standard fibre lengths (FO_72 … FO_24).
///
/// The left column is the network design and is derived from the drawing; the
/// right column is the inventory, most of which is keyed in by hand.
/// </summary>
public sealed record SummaryRow(string Key, string Label, string Unit, bool RightHalf, int Index);

/// <summary>
/// One closure's position and core count — the input to the closure rows.
/// A closure with more than 48 cores counts as 144C, any other as 48C.
/// </summary>
public sealed record ClosureInfo(XY Point, int Cores);

public static class DesignSummary
{
    /// <summary>
    /// Rows for the standard FDT block, in display order — reading the BOQ
    /// left column top to bottom (poles of every size, existing poles by owner,
    /// then the derived totals ending with ROUTE LENGTH) and the inventory
    /// column on the right.
    /// </summary>
    static List<SummaryRow> Build()
    {
        var left = new (string Key, string Label, string Unit)[]
        {
            ("POLE_7_4", "TOTAL NEW POLE 7M 4\"", "Pcs"),
            ("POLE_7_3", "TOTAL NEW POLE 7M 3\"", "Pcs"),
            ("POLE_7_25", "TOTAL NEW POLE 7M 2.5\"", "Pcs"),
            ("POLE_9_4", "TOTAL NEW POLE 9M 4\"", "Pcs"),
            ("EMR_7_4", "TOTAL POLE EXT EMR 7M 4\"", "Pcs"),
            ("EMR_7_3", "TOTAL POLE EXT EMR 7M 3\"", "Pcs"),
            ("EMR_7_25", "TOTAL POLE EXT EMR 7M 2.5\"", "Pcs"),
            ("EMR_9_4", "TOTAL POLE EXT EMR 9M 4\"", "Pcs"),
            ("EXT_MTI", "TOTAL POLE EXT MTI", "Pcs"),
            ("EXT_LINKNET", "TOTAL POLE EXT LINKNET", "Pcs"),
            ("EXT_TELKOM", "TOTAL POLE EXT TELKOM", "Pcs"),
            // Derived totals follow the POLE rows: TOTAL POLE (ALL TYPE),
            // then AERIAL ROUTE, DUCT, and the overall ROUTE LENGTH.
            ("POLE_ALL", "TOTAL POLE (ALL TYPE)", "Pcs"),
            ("AERIAL_ROUTE", "TOTAL AERIAL ROUTE", "Meter"),
            ("DUCT_ROUTE", "TOTAL DUCT ROUTE", "Meter"),
            ("ROUTE_LENGTH", "TOTAL ROUTE LENGTH", "Meter"),
        };
        var right = new (string Key, string Label, string Unit)[]
        {
            ("HOMEPASS", "TOTAL HOMEPASS", "HP"),
            ("FDT_48", "TOTAL FDT (48C)", "Pcs"),
            ("FDT_72", "TOTAL FDT (72C)", "Pcs"),
            ("FO_72", "(FO CABLE AERIAL 72/6T)", "Meter"),
            ("FO_48", "(FO CABLE AERIAL 48/4T)", "Meter"),
            ("FO_36", "(FO CABLE AERIAL 36/3T)", "Meter"),
            ("FO_24", "(FO CABLE AERIAL 24/2T)", "Meter"),
            ("HANDHOLE", "TOTAL HANDHOLE 40X40X60", "Pcs"),
            ("PIT", "TOTAL HANDHOLE PIT 20X20X20", "Pcs"),
            ("HDPE", "TOTAL HDPE (40/32 mm)", "Meter"),
            ("FAT_AERIAL", "TOTAL FAT 16 PORT (AERIAL)", "Pcs"),
            ("FAT_PEDESTAL", "TOTAL FAT 16 PORT (PEDESTAL)", "Pcs"),
            ("CLOSURE_144", "TOTAL CLOSURE 144C", "Pcs"),
            ("CLOSURE_48", "TOTAL CLOSURE 48C", "Pcs"),
            ("HANGER", "TOTAL CABLE LOOP HOLDER/HANGER", "Pcs"),
        };
        // Index restarts at 0 for each half, so a row's position is its Index within its own
        // column, not within Rows.
        return left.Select((r, i) => new SummaryRow(r.Key, r.Label, r.Unit, false, i))
                   .Concat(right.Select((r, i) => new SummaryRow(r.Key, r.Label, r.Unit, true, i)))
                   .ToList();
    }

    public static readonly IReadOnlyList<SummaryRow> Rows = Build();

    /// <summary>Rows whose values are computed from other rows.</summary>
    public static readonly IReadOnlyList<string> Derived =
        new[] { "POLE_ALL", "AERIAL_ROUTE", "ROUTE_LENGTH" };

    /// <summary>Fibre rows that show the "lines served" breakdown beneath them.</summary>
    public static readonly IReadOnlyList<string> FoKeys = new[] { "FO_72", "FO_48", "FO_36", "FO_24" };

    /// <summary>Keys for poles that fit no summary row: a new pole without a known size,
    /// and an existing pole whose owner or size can't be told.</summary>
    public const string NewNoSize = "NEW_NOSIZE";
    public const string ExistingUnknown = "EXT_UNKNOWN";

    /// <summary>
    /// Computes the summary for one FDT from what has been drawn so far.
    ///
    /// Pure on purpose: every input is passed in, so the whole thing can be
    /// exercised without AutoCAD.
    /// </summary>
    public static Dictionary<string, double> Compute(
        ExportModel model,
        int fdtNum,
        Preset preset,
        Func<ExportEntity, double> lengthOf,
        string fdtType,
        IEnumerable<ClosureInfo> closures)
    {
        // Every key starts at 0, drawn or not.
        var v = Rows.ToDictionary(r => r.Key, _ => 0.0);

        var items = model.Entities.Where(e => e.FdtNum == fdtNum).ToList();

        foreach (var pole in items.Where(e => e.Type == "POLE"))
        {
            var key = PoleKey(pole);
            // NEW_NOSIZE and EXT_UNKNOWN have no row, so the ContainsKey check drops those poles
            // from the counts instead of throwing.
            if (key != null && v.ContainsKey(key)) v[key]++;
        }

        // The display total is the sum of its parts, so the "(all type)"
        // line can never disagree with the rows above it.
        v["POLE_ALL"] = v["POLE_7_4"] + v["POLE_7_3"] + v["POLE_7_25"] + v["POLE_9_4"];

        //   homepass  = one per HP block
        //   fat       = one per fat
        //   hanger    = fats + 1
        v["HOMEPASS"] = items.Count(e => e.Type == "HOMEPASS_TEXT");
        var fats = items.Count(e => e.Type == "FAT");
        v["FAT_AERIAL"] = fats;
        // Every FDT gets one hanger more than its FAT count, so even a sheet with no FATs shows 1.
        v["HANGER"] = fats + 1;

        // One FDT of the sheet's type.
        if (fdtType.Contains("48")) v["FDT_48"] = 1;
        else if (fdtType.Contains("72")) v["FDT_72"] = 1;

        // IN-ROUTE fibre lengths: each line's cables are summed into the
        // fibre row that the line's FAT count calls for.
        foreach (var line in items.Where(e => e.Type == "CABLE")
                                  .GroupBy(e => e.LineLetter))
        {
            // The FAT count for a line picks its fibre size, so a line with no FATs still gets a
            // size from FoConfigFor(0).
            int lineFats = items.Count(e => e.Type == "FAT" && e.LineLetter == line.Key);
            string config = KmlPostProcessor.FoConfigFor(lineFats).Item1;
            double perLine = line.Sum(c => CableLength(lengthOf(c), lineFats, preset));
            // Lines with no letter still group together under a null key and are sized by their
            // own FAT count.
            v[FoKey(config)] += perLine;
        }

        // Recalculate runs after the fibre rows are filled, because AERIAL_ROUTE and ROUTE_LENGTH
        // sum them.
        Recalculate(v);
        // Closures are counted after Recalculate; no derived row depends on them.
        foreach (var c in closures)
            if (c.Cores > 48) v["CLOSURE_144"]++; else v["CLOSURE_48"]++;
        return v;
    }

    /// <summary>The length bucket a fibre cable's IN-ROUTE total goes into —
    /// FO_72, FO_48, FO_36 or FO_24.</summary>
    public static string FoKey(string config) =>
        config.StartsWith("72") ? "FO_72" :
        config.StartsWith("48") ? "FO_48" :
        config.StartsWith("36") ? "FO_36" : "FO_24";

    /// <summary>One cable's in-route length: the drawn route rounded to a
    /// whole metre, its slack (one per FAT plus the head-end), with tolerance
    /// on top, rounded up.</summary>
    public static double CableLength(double route, int fatsOnLine, Preset preset)
    {
        // With a route of 120.4 m, 3 FATs, slack 10 and tolerance 5%, the cut is 120 + 4*10 = 160
        // and the result is 160 + 8 = 168.
        double cut = Math.Round(route) + (1 + fatsOnLine) * preset.SlackLengthPerUnit;
        return cut + Math.Ceiling(cut * preset.TolerancePercentage / 100);
    }

    /// <summary>Keep the derived totals consistent with the user's edits.</summary>
    public static void Recalculate(IDictionary<string, double> v)
    {
        // POLE_ALL depends on the four computed POLE rows, so it has to be
        // recomputed here as well or a manual edit to one of those cells
        // would leave the display total stale.
        v["POLE_ALL"] = v["POLE_7_4"] + v["POLE_7_3"] + v["POLE_7_25"] + v["POLE_9_4"];
        // AERIAL_ROUTE is the sum of the four fibre rows, so a hand edit to a fibre cell flows
        // into the route totals.
        v["AERIAL_ROUTE"] = v["FO_72"] + v["FO_48"] + v["FO_36"] + v["FO_24"];
        // DUCT_ROUTE is never computed here; it only reaches ROUTE_LENGTH as keyed in.
        v["ROUTE_LENGTH"] = v["AERIAL_ROUTE"] + v["DUCT_ROUTE"];
    }

    // --- Number rendering -------------------------------------------------

    public static string Format(double value) =>
        value <= 0 ? "--" : Math.Round(value).ToString("0", CultureInfo.InvariantCulture);

    public static bool TryParse(string? text, out double value)
    {
        value = 0;
        string t = (text ?? "").Trim();
        // Blank text or text made only of dashes parses as 0, matching the "--" Format writes for
        // zero.
        if (t.Length == 0 || t.Trim('-').Length == 0) return true; // blank or "--"
        // A comma is read as a decimal point, so "1,5" parses as 1.5; negative values are
        // rejected.
        return double.TryParse(t.Replace(',', '.'), NumberStyles.Float,
                               CultureInfo.InvariantCulture, out value) && value >= 0;
    }

    // --- Pole bucketing ---------------------------------------------------

    /// <summary>
    /// Which summary row a pole belongs in, or null when it isn't a summarised pole.
    ///
    /// The size suffix is shared by the new and the existing layer names
    /// ("EXISTING EMR POLE 7-4"), so the prefix is checked first or existing
    /// poles would be filed under the new-installation heights.
    /// </summary>
    public static string? PoleKey(ExportEntity pole)
    {
        string L = pole.Layer.ToUpperInvariant();
        string? size = Size(L);

        // The EXISTING check comes before the owner tests, because new and existing layers share
        // the size suffix.
        if (!L.Contains("EXISTING"))
            // NEW_NOSIZE: a new pole of none of the standard sizes, which the
            // table has nowhere to count; the digitator gets a flag instead.
            return size == null ? NewNoSize : "POLE_" + size;

        string txt = pole.Text.ToUpperInvariant();
        // The owner tests run in a fixed order, so a label naming both TELKOM and MTI is counted
        // as TELKOM.
        if (txt.Contains("TELKOM")) return "EXT_TELKOM";
        if (txt.Contains("LINKNET") || txt.StartsWith("EXT.LN", StringComparison.Ordinal))
            return "EXT_LINKNET";
        if (txt.Contains("MTI")) return "EXT_MTI";
        // EMR labels may also be abbreviated to "EXT.MR" or a leading "MR.".
        if ((txt.Contains("EMR") || txt.StartsWith("EXT.MR", StringComparison.Ordinal) ||
             txt.TrimStart().StartsWith("MR.", StringComparison.Ordinal)) && size != null)
            return "EMR_" + size;
        // An EMR pole without a recognised size also lands here, not in an EMR row.
        return ExistingUnknown;
    }

    internal static string? Size(string layer)
    {
        if (layer.EndsWith("7-4")) return "7_4";
        if (layer.EndsWith("7-3")) return "7_3";
        // Both decimal separators are accepted in the layer name.
        if (layer.EndsWith("7-2.5") || layer.EndsWith("7-2,5")) return "7_25";
        if (layer.EndsWith("9-4")) return "9_4";
        return null;
    }

    /// <summary>The core count named in a cable layer, or 0 when it names none.</summary>
    public static int CoresOf(string layer)
    {
        foreach (string part in layer.Split(' ', '-', '_'))
            if (int.TryParse(part, NumberStyles.None, CultureInfo.InvariantCulture, out int c) && c >= 2)
                return c;
        return 0;
    }
}
