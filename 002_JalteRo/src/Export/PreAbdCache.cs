using System.IO;
using System.Text.Json;

namespace JalteRo.Export;

/// <summary>What the user typed into the PRE-ABD columns the last time this drawing was exported, so
/// re-opening the dialogue brings the text back instead of an empty grid. Keyed by the drawing's name.
/// A missing/corrupt file just means an empty grid - this is a convenience, never something worth
/// failing over.</summary>
public sealed class PreAbdEntry
{
    public Dictionary<string, string> CableLengths { get; set; } = new();
    public Dictionary<string, string> CableTypes   { get; set; } = new();
    public Dictionary<string, string> SlingTotals  { get; set; } = new();
    public Dictionary<string, string> FdtTypes     { get; set; } = new();
    public Dictionary<string, string> ExistingNames { get; set; } = new();
    public Dictionary<string, string> CableIds     { get; set; } = new();
    public bool PreAbdChecked { get; set; }
    public bool FolderDescriptions { get; set; }
    public bool KeepEmptyFolders { get; set; } = false;
    /// <summary>
    /// PreAbdChecked and SavedAt are not checked, so an entry whose only change is that checkbox
    /// counts as empty and is never saved.
    /// </summary>
    public bool IsEmpty => CableLengths.Count == 0 && CableTypes.Count == 0
                        && SlingTotals.Count == 0 && FdtTypes.Count == 0
                        && ExistingNames.Count == 0 && CableIds.Count == 0
                        && !FolderDescriptions && !KeepEmptyFolders;
    /// <summary>When this was written.</summary>
    public string SavedAt { get; set; } = "";
}

public static class PreAbdCache
{
    static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    static string PathName => Path.Combine(Settings.ToolSettings.AppDataFolder, "preabd_cache.json");

    static Dictionary<string, PreAbdEntry> LoadAll()
    {
        try
        {
            // A file holding the JSON literal null deserializes to null, which also becomes an
            // empty cache.
            if (File.Exists(PathName))
                return JsonSerializer.Deserialize<Dictionary<string, PreAbdEntry>>(File.ReadAllText(PathName), Json)
                       ?? new Dictionary<string, PreAbdEntry>();
        }
        catch (Exception) { /* a cache we can't read is just not a cache */ }
        return new Dictionary<string, PreAbdEntry>();
    }

    /// <summary>
    /// The whole file is read on every call. This returns null when the drawing has no entry, and
    /// names are matched case-sensitively.
    /// </summary>
    public static PreAbdEntry? Get(string drawingName) =>
        LoadAll().GetValueOrDefault(drawingName);

    /// <summary>Keeps a drawing's previous entry when the dialogue closes with nothing typed (e.g. a
    /// metrics-only run), rather than wiping the text the user last exported with.</summary>
    public static void Save(string drawingName, PreAbdEntry entry)
    {
        if (entry.IsEmpty) return;
        // The file is reloaded right before writing so that entries for other drawings survive.
        // When two saves overlap, the last write wins.
        var all = LoadAll();
        // Local time to the minute, in the "yyyy-MM-dd HH:mm" pattern.
        entry.SavedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
        all[drawingName] = entry;
        // Unlike loading, write failures here are not caught and reach the caller.
        Directory.CreateDirectory(Settings.ToolSettings.AppDataFolder);
        File.WriteAllText(PathName, JsonSerializer.Serialize(all, Json));
    }
}
