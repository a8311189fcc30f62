/*
 * Computes suggested quantities for a fixed set of cable accessories from the numeric cells of one
 * spreadsheet column, in two row layouts (Ds and Sf), and maps each accessory to its output row in
 * each layout. A caller builds a row lookup with Column, gets typed overrides from Parse, and
 * passes both to Ds or Sf. Any formula that depends on another accessory uses that accessory's
 * override if there is one, else the value computed earlier in the same call. Cells then turns the
 * overrides into output cells on sheet "BoM AE" at each accessory's row.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace JalteRo.Core.Boq;

/// <summary>
/// DsRow and SfRow are this accessory's row numbers in the two layouts, used by RoundUpCells and
/// Cells.
/// </summary>
public sealed record BoqAccessory(
    string Key,
    string Label,
    string Unit,
    int DsRow,
    int SfRow);

public static class BoqAccessories
{
    public const string LoopHolder = "loop_holder";
    public const string PlateBelt = "plate_belt";
    public const string Suspension = "suspension";
    public const string Buldog = "buldog";
    public const string DeadEnd = "dead_end";
    public const string Foundation = "foundation";
    public const string Clamp8 = "clamp8";
    public const string PoleClamp = "pole_clamp";
    public const string SteelClamp = "steel_clamp";
    public const string Helical = "helical";
    public const string ExtensionArm = "extension_arm";

    /// <summary>
    /// The order of this list sets the order of the output from RoundUpCells and Cells.
    /// </summary>
    public static readonly IReadOnlyList<BoqAccessory> All = new[]
    {
        new BoqAccessory(LoopHolder, "Cable loop holder / plat strip / cable hanger", "pcs", 62, 37),
        new BoqAccessory(PlateBelt, "Plate belt 20mm", "pcs", 63, 38),
        new BoqAccessory(Suspension, "Suspension clamp", "pcs", 64, 39),
        new BoqAccessory(Buldog, "Buldog grip", "pcs", 65, 40),
        new BoqAccessory(DeadEnd, "Clamp dead end fitting / clamp buaya", "pcs", 66, 41),
        new BoqAccessory(Foundation, "Bahan pondasi tiang", "pcs", 67, 42),
        new BoqAccessory(Clamp8, "Clamp 8 (clamp gantung)", "pcs", 68, 43),
        new BoqAccessory(PoleClamp, "Pole clamp single", "pcs", 69, 44),
        new BoqAccessory(SteelClamp, "Steel clamp", "pcs", 70, 45),
        new BoqAccessory(Helical, "Helical dead end 15.7-17.0 mm", "pcs", 71, 46),
        new BoqAccessory(ExtensionArm, "Extension arm", "pcs", 72, 47),
    };

    public static Dictionary<string, double> Ds(
        Func<int, double> cell, IReadOnlyDictionary<string, double> actual)
    {
        var calc = new Dictionary<string, double>();
        // A falls back to calc, so the key must already be assigned; moving an assignment below
        // its first use through A throws KeyNotFoundException when no override exists.
        double A(string key) => actual.TryGetValue(key, out var v) ? v : calc[key];
        double Sum(params int[] rows) => rows.Sum(cell);
        double Range(int from, int to) => Enumerable.Range(from, to - from + 1).Sum(cell);
        double s = Range(36, 39);

        // Adds one for each row 36–39 holding at least 1; for example, rows 2, 0, 1 and 0.5 give s
        // = 3.5, plus 2, so 5.5 rounds up to 6.
        calc[LoopHolder] = RoundUp(s + Enumerable.Range(36, 4).Count(r => cell(r) >= 1));
        calc[PlateBelt] = RoundUp((s + Range(30, 33)) * 4);
        calc[Suspension] = RoundUp(Sum(53, 54, 55, 57, 58, 59, 60, 61) * 20d / 100d);
        // Adds 5% to row 15, rounds half away from zero, divides by 40 and multiplies by 6; for
        // example, 100 gives 105 / 40 * 6 = 15.75, rounded up to 16.
        calc[Buldog] = RoundUp((Round(cell(15) * 5d / 100d + cell(15)) / 40d) * 6d);
        calc[Foundation] = RoundUp(Range(53, 58));
        // Row 68 is Clamp8's own DsRow, so the current value in its output cell passes through;
        // the same holds for rows 71 and 72 below.
        calc[Clamp8] = RoundUp(cell(68));
        // For example, rows 53–61 summing to 10 with a suspension of 2 (typed or computed) give 8.
        calc[PoleClamp] = RoundUp(Range(53, 61) - A(Suspension));
        calc[SteelClamp] = RoundUp(A(Suspension));
        // Here DeadEnd follows PoleClamp, while the Sf layout derives it from SteelClamp.
        calc[DeadEnd] = RoundUp(A(PoleClamp) * 2);
        calc[Helical] = RoundUp(cell(71));
        calc[ExtensionArm] = RoundUp(cell(72));
        return calc;
    }

    public static Dictionary<string, double> Sf(
        Func<int, double> cell, IReadOnlyDictionary<string, double> actual)
    {
        var calc = new Dictionary<string, double>();
        double A(string key) => actual.TryGetValue(key, out var v) ? v : calc[key];
        double Range(int from, int to) => Enumerable.Range(from, to - from + 1).Sum(cell);

        calc[LoopHolder] = RoundUp(Range(16, 22));
        // PlateBelt uses a typed LoopHolder value if present; otherwise it uses the total of rows
        // 16–22.
        calc[PlateBelt] = RoundUp(A(LoopHolder) * 4);
        calc[Suspension] = RoundUp(new[] { 49, 52, 53, 54, 55, 58, 59 }.Sum(cell) * 20d / 100d);
        calc[Buldog] = RoundUp(cell(48) / 40d * 6d);
        calc[SteelClamp] = RoundUp(A(Suspension));
        calc[DeadEnd] = RoundUp(A(SteelClamp) * 2);
        calc[Foundation] = RoundUp(Range(49, 54));
        calc[Clamp8] = RoundUp(cell(43));
        calc[PoleClamp] = RoundUp(Range(49, 59) - A(Suspension));
        calc[Helical] = RoundUp(cell(46));
        calc[ExtensionArm] = RoundUp(cell(47));
        return calc;
    }

    /// <summary>
    /// Only cells whose letter prefix equals column exactly are used, and the sheet name is not
    /// checked. A later duplicate row overwrites an earlier one, and rows with no value read as 0.
    /// NumberStyles.None rejects signs and spaces in the row part.
    /// </summary>
    public static Func<int, double> Column(BoqFillRequest request, string column)
    {
        var values = new Dictionary<int, double>();
        foreach (var c in request.Cells.Where(c => c.Number != null))
        {
            var letters = new string(c.Address.TakeWhile(char.IsLetter).ToArray());
            if (letters == column
                && int.TryParse(c.Address.Substring(letters.Length), System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out var row))
            {
                values[row] = c.Number!.Value;
            }
        }
        return row => values.TryGetValue(row, out var value) ? value : 0d;
    }

    /// <summary>
    /// For example, column "E" in the Ds layout yields E62 through E72.
    /// </summary>
    public static IEnumerable<string> RoundUpCells(string column, bool sf) =>
        All.Select(a => column + (sf ? a.SfRow : a.DsRow)
            .ToString(System.Globalization.CultureInfo.InvariantCulture));

    /// <summary>
    /// Only accessories with a typed value produce a cell; the values themselves are not rounded
    /// here.
    /// </summary>
    public static IEnumerable<BoqCell> Cells(
        string column, bool sf, IReadOnlyDictionary<string, double> actual) =>
        All.Where(a => actual.ContainsKey(a.Key)).Select(a => new BoqCell(
            "BoM AE", column + (sf ? a.SfRow : a.DsRow)
                .ToString(System.Globalization.CultureInfo.InvariantCulture),
            actual[a.Key], null, null));

    /// <summary>
    /// Commas become decimal points, so "1,5" parses as 1.5, but "1,000.5" fails. Negative,
    /// infinite and NaN values are rejected, since the NaN &gt;= 0 comparison is false.
    /// </summary>
    public static bool TryParse(string text, out double value) =>
        double.TryParse(text.Trim().Replace(',', '.'),
            System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out value)
        && value >= 0
        && !double.IsInfinity(value);

    /// Keep only the keys this module owns, holding parseable values.
    public static Dictionary<string, double> Parse(
        IReadOnlyDictionary<string, string>? typed)
    {
        // A null input, unknown keys, blank text and unparseable values all leave the result
        // without that key.
        var actual = new Dictionary<string, double>();
        if (typed is null) return actual;
        foreach (var (k, text) in typed.Select(p => (p.Key, p.Value)))
        {
            if (All.Any(a => a.Key == k) && text.Trim().Length > 0
                && TryParse(text, out var v)) actual[k] = v;
        }
        return actual;
    }

    /// <summary>
    /// Rounds to two decimals and drops trailing zeros: 2.50 becomes "2.5" and 3 becomes "3".
    /// </summary>
    public static string Format(double value) =>
        Math.Round(value, 2).ToString("0.##",
            System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Rounding to 9 places first removes floating noise before the midpoint rule applies; for
    /// example, 2.4999999999 becomes 2.5, which rounds to 3.
    /// </summary>
    private static double Round(double x) => Math.Round(Math.Round(x, 9), MidpointRounding.AwayFromZero);

    // Round-up that ignores a tiny floating excess above a whole number.
    private static double RoundUp(double x) => Math.Ceiling(Math.Round(x, 9));
}
