using System.IO;
using System.Text.Json;
using JalteRo.Core.Sisir;
using JalteRo.Settings;

namespace JalteRo.Tools;

public sealed record SisirChoice(List<SisirItem> Items, string Area, string PptxPath, string XlsxPath,
    bool Typical = true, string Project = "", string DrawingType = "");

/// <summary>Ingatan kecil antar-run: feeder per DAN + area + typical per DAN (sisir_cache.json).
/// Karena feeder tersimpan per DAN, beda tampilan pada drawing tertentu cukup edit di situ,
/// tak mengubah drawing lain.</summary>
public static class SisirCache
{
    private static string PathName => Path.Combine(ToolSettings.AppDataFolder, "sisir_cache.json");
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    private sealed class Store
    {
        public Dictionary<string, FeederInfo> Feeders { get; set; } = new(); // "drawing|fdtId"
        public Dictionary<string, string> Areas { get; set; } = new();       // drawing → area
        public Dictionary<string, bool> Typical { get; set; } = new();       // drawing → typical?
        public string Project { get; set; } = "";                            // kop — sekali ketik, tersimpan
        public string DrawingType { get; set; } = "";
    }

    private static Store Load()
    {
        try
        {
            if (File.Exists(PathName))
                return JsonSerializer.Deserialize<Store>(File.ReadAllText(PathName), Json) ?? new Store();
        }
        catch { }
        return new Store();
    }

    public static FeederInfo? Feeder(string drawing, string fdtId) =>
        Load().Feeders.GetValueOrDefault(drawing + "|" + fdtId);

    public static string? Area(string drawing) =>
        Load().Areas.GetValueOrDefault(drawing);

    /// <summary>Kop terakhir — project default ikut tahun berjalan.</summary>
    public static (string Project, string DrawingType) Kop()
    {
        var s = Load();
        return (s.Project.Length > 0 ? s.Project : $"FTTH Nasional {DateTime.Today.Year}",
                s.DrawingType.Length > 0 ? s.DrawingType : "Diagram Sisir");
    }

    public static void Save(string drawing, string area, IEnumerable<SisirItem> items, bool typical,
        string project = "", string drawingType = "")
    {
        // Saving loads the whole file first, so entries for other drawings are kept.
        var s = Load();
        // An empty value keeps the last saved header instead of clearing it.
        if (project.Length > 0) s.Project = project;
        if (drawingType.Length > 0) s.DrawingType = drawingType;
        s.Areas[drawing] = area;
        s.Typical[drawing] = typical;
        foreach (var it in items) s.Feeders[drawing + "|" + it.Fdt.Id] = it.Feeder;
        Directory.CreateDirectory(Path.GetDirectoryName(PathName)!);
        File.WriteAllText(PathName, JsonSerializer.Serialize(s, Json));
    }

    /// <summary>Isi feeder baru dari kebenaran drawing: feeder tersimpan DAN-nya (bila ada),
    /// sisanya aturan rantai — tiap FDT mewarisi feeder sebelumnya dengan lanjutan loosetube
    /// & body OTB, PORT PON tersambung rapi; non-typical memakai POP dari FDT-nya, typical
    /// diselaraskan lewat rantai feeder. Kabel SF tak diberi default: tiap FDT bisa pakai
    /// kabel berbeda.</summary>
    public static bool Defaults(string drawing, IReadOnlyList<SisirItem> items, SisirRules rules)
    {
        var store = Load();
        var stored = items.Select(i => store.Feeders.GetValueOrDefault(drawing + "|" + i.Fdt.Id)).ToList();
        // With no saved flag, the drawing counts as typical when all of its stored feeders match.
        bool typical = store.Typical.TryGetValue(drawing, out var t) ? t
            : FeederChain.AllSame(stored.Where(k => k != null)!);

        FeederInfo? prev = null;
        int prevSplit = 0, prevCores = 0;
        for (int i = 0; i < items.Count; i++)
        {
            var it = items[i];
            var k = stored[i];
            if (k != null) { it.Feeder = k; }
            else if (prev != null)
            {
                var link = prev.Clone();
                // The SF cable is never inherited, because each FDT may use a different cable.
                link.SfCable = "";
                // The OTB body continues after the previous FDT's feeder cores. For example, a
                // previous start of 1 with 12 cores gives 13.
                link.OtbStart = prev.OtbStart + prevCores;
                // The PON port continues one past the previous FDT's splitter count, so ports
                // follow on without gaps.
                link.PonStart = ManagementCore.PonPort(prev, prevSplit + 1);
                if (!typical)
                {
                    var pop = ManagementCore.PopFromFdt(it.Fdt.Id);
                    if (pop is { Length: > 0 }) link.PopCode = pop;
                }
                it.Feeder = link;
            }
            else it.Feeder = new FeederInfo { PopCode = ManagementCore.PopFromFdt(it.Fdt.Id) };

            // This is set after any stored feeder is applied, so the chain continues from stored
            // values too.
            prev = it.Feeder;
            prevSplit = FeederChain.Splitters(it.Fdt);
            prevCores = FeederChain.FeederCores(it.Fdt, rules);
        }
        // Typical drawings are realigned along the chain that starts from the first item's feeder.
        if (typical && items.Count > 0)
            FeederChain.Apply(items.Select(i => (i.Fdt, i.Feeder)).ToList(), items[0].Feeder, rules);
        return typical;
    }
}
