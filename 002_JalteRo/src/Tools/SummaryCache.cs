using Autodesk.AutoCAD.DatabaseServices;
using JalteRo.Core.Export;
using JalteRo.Core.QuantityTakeoff;
using JalteRo.Core.Summary;
using JalteRo.Diagnostics;
using JalteRo.Settings;

using System.ComponentModel;
using System.IO;
using System.Text.Json;

namespace JalteRo.Tools;

#if false // SummaryWindow.cs declares SummaryRowVm
public sealed class SummaryRowVm : INotifyPropertyChanged
{
    public string Key { get; init; } = "";
    public string Label { get; init; } = "";
    public string Unit { get; init; } = "";
    public bool Derived { get; init; }
    public string Calculated { get; set; } = "";

    private string _preAbd = "";
    public string PreAbd
    {
        get => _preAbd;
        // Only PreAbd raises PropertyChanged. Changes to Calculated or any other property after
        // binding will not refresh the view.
        set { _preAbd = value; PropertyChanged?.Invoke(this, new(nameof(PreAbd))); }
    }

    public event PropertyChangedEventHandler PropertyChanged;
}
#endif

/// <summary>
/// Summaryverdiene per FDT.
/// </summary>
public sealed class SummaryEntry
{
    public Dictionary<string, string> Values { get; set; } = new();
    public bool PreAbd { get; set; }
    public string Title { get; set; } = "";
    public string Address { get; set; } = "";
}

public static class SummaryCache
{
    private static string PathName =>
        Path.Combine(ToolSettings.AppDataFolder, "summary_cache.json");

    private static readonly JsonSerializerOptions Json =
        new JsonSerializerOptions { WriteIndented = true };

    /// <summary>
    /// A missing file, unreadable or invalid JSON, or a JSON null all give an empty cache. The next
    /// Save then rewrites the file with only its own entry.
    /// </summary>
    private static Dictionary<string, SummaryEntry> LoadAll()
    {
        try
        {
            if (File.Exists(PathName))
                return JsonSerializer.Deserialize<
                    Dictionary<string, SummaryEntry>>(File.ReadAllText(PathName), Json)
                    ?? new();
        }
        catch (Exception) { }
        return new();
    }

    /// <summary>
    /// The key format must match the one in Save exactly, or saved entries are never found again.
    /// </summary>
    public static SummaryEntry? Get(string drawing, int fdt) =>
        LoadAll().GetValueOrDefault($"{drawing}|FDT {fdt}");

    /// <summary>
    /// Every save reads and rewrites the whole file with all drawings and FDTs. The folder is
    /// created first, because WriteAllText fails if it does not exist.
    /// </summary>
    public static void Save(string drawing, int fdt, SummaryEntry entry)
    {
        Dictionary<string, SummaryEntry> all = LoadAll();
        all[$"{drawing}|FDT {fdt}"] = entry;
        Directory.CreateDirectory(Path.GetDirectoryName(PathName));
        File.WriteAllText(PathName, JsonSerializer.Serialize(all, Json));
    }
}

public static class SummaryValues
{
    /// <summary>
    /// Pre-abd og navigatoren legges over verdiene, og de avledede verdiene ryddes.
    /// </summary>
    public static SummaryEntry Prepare(SummaryEntry entry, SummaryFdt f)
    {
        // This can only switch PreAbd on. An entry already marked stays marked even when the FDT
        // has it off.
        if (f.PreAbdOn)
            entry.PreAbd = true;
        // Derived totals are dropped so that Final always recomputes them unless they are typed
        // again.
        foreach (string key in DesignSummary.Derived)
            entry.Values.Remove(key);
        // With no navigator cables, the stored FO values are kept. With any, every FO key is
        // cleared first, so stale cable rows do not survive.
        if (f.NavigatorCable.Count > 0)
        {
            foreach (string key in DesignSummary.FoKeys) entry.Values.Remove(key);
            foreach ((string key, string text) in f.NavigatorCable)
                entry.Values[key] = text;
        }

        return entry;
    }

    /// <summary>
    /// Det som står i ruta: kalkulert, overstyrt av det som er skrevet inn når
    /// Pre-abd er på. Summene regnes ut når de ikke er skrevet inn.
    /// </summary>
    public static Dictionary<string, string> Final(
        IReadOnlyDictionary<string, double> calculated, bool preAbd,
        IReadOnlyDictionary<string, string> typed)
    {
        // This is a copy, so the caller's calculated values are not changed.
        Dictionary<string, double> values = calculated.ToDictionary(kv => kv.Key, kv => kv.Value);
        HashSet<string> typedKeys = new();

        if (preAbd)
            foreach ((string key, string text) in typed)
                if (text.Trim().Length > 0 && DesignSummary.TryParse(text, out double v))
                {
                    values[key] = v;
                    typedKeys.Add(key);
                }

        // Indexing throws if any part is in neither calculated nor typed. A typed total is kept
        // even when it disagrees with its parts.
        if (!typedKeys.Contains("POLE_ALL"))
            values["POLE_ALL"] = values["POLE_7_4"] + values["POLE_7_3"]
                               + values["POLE_7_25"] + values["POLE_9_4"];
        if (!typedKeys.Contains("AERIAL_ROUTE"))
            values["AERIAL_ROUTE"] = values["FO_72"] + values["FO_48"]
                                   + values["FO_36"] + values["FO_24"];
        // This must run after AERIAL_ROUTE. For example, FO_72 100 and FO_48 50 give aerial 150,
        // and with DUCT_ROUTE 30 the route length is 180.
        if (!typedKeys.Contains("ROUTE_LENGTH"))
            values["ROUTE_LENGTH"] = values["AERIAL_ROUTE"] + values["DUCT_ROUTE"];

        return values.ToDictionary(kv => kv.Key, kv => DesignSummary.Format(kv.Value));
    }
}
