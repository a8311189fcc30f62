using System.Collections.Generic;
using System.Globalization;
using JalteRo.Core.Export;
using Polyfills;

namespace JalteRo.Core.Summary;

/// <summary>
/// The Tegning summary's own length and type values for the sheet template, and whether they
/// replace the drawing's ones. Off - or a line the panel did not edit - the summary's own values
/// stand.
/// </summary>
public sealed class PreAbdValues
{
    public bool On { get; set; }

    /// <summary>The panel's cable length per line - keyed "FDT {Num}/LINE {Letter}".</summary>
    public Dictionary<string, double> CableLengths { get; } = [];

    /// <summary>The panel's cable type per line - keyed like the lengths.</summary>
    public Dictionary<string, string> CableTypes { get; } = [];

    /// <summary>The FDT's sling total, in metres - "FDT {Num}".</summary>
    public Dictionary<string, double> SlingTotals { get; } = [];

    /// <summary>The FDT's duct to all its FAT, in metres - "FDT {Num}".</summary>
    public Dictionary<string, double> DuctRoutes { get; } = [];

    /// <summary>The FDT's own code where the panel gave one - "FDT {Num}"; an empty or missing entry
    /// falls back to the given automatic code.</summary>
    public Dictionary<string, string> FdtTypes { get; } = [];

    public string FdtType(FdtQuantity f) => FdtType(f.Num, f.AutoFdtType);
    /// <summary>
    /// When off, or for an empty code, the automatic code is used; the key is built with invariant
    /// digits to match FdtQuantity.Key.
    /// </summary>
    public string FdtType(int num, string auto) =>
        On && FdtTypes.TryGetValue("FDT " + num.ToString(CultureInfo.InvariantCulture), out var own) && own.Length > 0 ? own : auto;

    /// <summary>Whether the panel gave this FDT its own code.</summary>
    public bool FdtTypeTyped(FdtQuantity f) => On && FdtTypes.ContainsKey(f.Key);

    /// <summary>
    /// Every FDT's code keyed by its text - the panel's where it gave one, else the preset's
    /// capacity code for the number of its FAT.
    /// </summary>
    public Dictionary<string, string> FdtTypesById(JalteRo.Core.Export.ExportModel model, Preset preset)
    {
        // Keys ignore case, so FDT texts differing only in case share one entry and the later one
        // wins.
        var types = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
        foreach (var text in model.Entities)
        {
            // Only FDT texts with a number and non-blank text get an entry.
            if (text.Type != "FDT" || text.FdtNum is null || text.Text.Trim().Length == 0)
            {
                continue;
            }

            var num = text.FdtNum.Value;
            // The FAT count is taken over the whole model for that FDT number and picks the
            // preset's capacity code.
            var fats = System.Linq.Enumerable.Count(model.Entities, e => e.Type == "FAT" && e.FdtNum == num);
            types[text.Text.Trim()] = FdtType(num, preset.CapacityFor(fats));
        }

        return types;
    }

    /// <summary>
    /// A typed length of 0 still replaces the calculated one; only an absent key falls back.
    /// </summary>
    public double Length(LineQuantity l) => On && CableLengths.TryGetValue(l.Key, out var m) ? m : l.Calculated;
    public string Type(LineQuantity l) => On && CableTypes.TryGetValue(l.Key, out var t) && t.Length > 0 ? t : l.AutoType;
    public double Sling(FdtQuantity f) => On && SlingTotals.TryGetValue(f.Key, out var m) ? m : f.Sling;
    /// <summary>
    /// With no typed duct the value is 0; there is no calculated fallback.
    /// </summary>
    public double Duct(FdtQuantity f) => On && DuctRoutes.TryGetValue(f.Key, out var m) ? m : 0;
    public bool Typed(LineQuantity l) => On && (CableLengths.ContainsKey(l.Key) || CableTypes.ContainsKey(l.Key));
    public bool SlingTyped(FdtQuantity f) => On && SlingTotals.ContainsKey(f.Key);

    /// <summary>
    /// Whether the panel's value is below the calculated one rounded to whole metres.
    /// </summary>
    public bool Short(LineQuantity l) => On && CableLengths.TryGetValue(l.Key, out var m)
        && m < System.Math.Round(l.Calculated);
    public bool SlingShort(FdtQuantity f) => On && SlingTotals.TryGetValue(f.Key, out var m)
        && m < System.Math.Round(f.Sling);

    /// <summary>
    /// The pre-ABD values the panel has typed - only the lengths and slings that parse as metres,
    /// and only the type texts that are not empty.
    /// </summary>
    public static PreAbdValues From(bool on, IReadOnlyDictionary<string, string> lengths, IReadOnlyDictionary<string, string> types, IReadOnlyDictionary<string, string> slings, IReadOnlyDictionary<string, string>? fdtTypes = null)
    {
        // Entries whose text does not parse or is blank are skipped, so they never override.
        var values = new PreAbdValues { On = on };
        foreach (var (key, text) in lengths)
        {
            if (TryMeters(text, out var m))
            {
                values.CableLengths[key] = m;
            }
        }

        foreach (var (key, text) in types)
        {
            if (text.Trim().Length > 0)
            {
                values.CableTypes[key] = text.Trim();
            }
        }

        foreach (var (key, text) in slings)
        {
            if (TryMeters(text, out var m))
            {
                values.SlingTotals[key] = m;
            }
        }

        if (fdtTypes != null)
        {
            foreach (var (key, text) in fdtTypes)
            {
                if (text.Trim().Length > 0)
                {
                    // FDT codes are stored upper-cased; cable types keep their case.
                    values.FdtTypes[key] = text.Trim().ToUpperInvariant();
                }
            }
        }

        return values;
    }

    /// <summary>
    /// A comma is read as a decimal point, so "12,5" gives 12.5; negative values are rejected.
    /// </summary>
    public static bool TryMeters(string text, out double meters) =>
        double.TryParse(text.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out meters) && meters >= 0;
}
