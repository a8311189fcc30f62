using JalteRo.Settings;

namespace JalteRo.Export;

/// <summary>Per-FDT cable name the user typed, kept in the tool's own settings keyed by the FDT id.</summary>
public static class SfCableNames
{
    const string Prefix = "SfCable|";

    /// <summary>
    /// Trimming and upper-casing let " fdt1" and "FDT1" share one entry.
    /// </summary>
    static string Key(string fdtId) => Prefix + fdtId.Trim().ToUpperInvariant();

    public static string Get(string fdtId) =>
        fdtId.Trim().Length == 0 ? ""
            : ToolSettings.Current.HpdbValues.GetValueOrDefault(Key(fdtId), "");

    public static void Set(string fdtId, string name)
    {
        if (fdtId.Trim().Length == 0) return;
        // A blank name removes the entry instead of storing an empty string. Nothing is written to
        // disk here.
        if (name.Trim().Length > 0) ToolSettings.Current.HpdbValues[Key(fdtId)] = name.Trim();
        else ToolSettings.Current.HpdbValues.Remove(Key(fdtId));
    }
}
