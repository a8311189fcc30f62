/*
 * Holds the map tool's global settings as one object that is serialized to JSON and kept in the
 * static Current instance, which is loaded from settings.json in the roaming profile folder when
 * the class is first used. Load migrates older files by their version number and then runs
 * Normalize, so the values it returns are clamped into range and the source list is never empty.
 * Save runs the same Normalize before writing and then raises Changed. Editors work on a Clone and
 * pass the result to Replace, which swaps Current and saves it, so the live object stays untouched
 * until an edit is accepted.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using JalteRo.Map;

namespace JalteRo.Settings;

/// <summary>One candidate tile source: a URL template with {x} {y} {z} and optional {s} (server, 0-3).</summary>
public class TileSource
{
    /// <summary>
    /// Name is the key that SelectedSource is matched against, and Normalize drops any entry whose
    /// Name or UrlTemplate is blank.
    /// </summary>
    public string Name { get; set; } = "";
    public string UrlTemplate { get; set; } = "";
    /// <summary>
    /// Normalize clamps this to 1-23.
    /// </summary>
    public int MaxZoom { get; set; } = 20;
}

/// <summary>
/// Global settings for the map image tool ("JALTERO - Settings"): tile source, sizing,
/// insertion layer, drawing options, image adjustments and cache. Saved to the user profile folder.
/// </summary>
public class MapSettings
{
    /// <summary>
    /// The roaming folder holds only settings.json, while LocalFolder below holds the tile cache
    /// and the generated map folders.
    /// </summary>
    public static readonly string AppDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "JalteRo");
    public static readonly string LocalFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JalteRo");
    /// <summary>
    /// Stamped into each saved file, and Load compares a file's version against it to decide which
    /// migrations to apply.
    /// </summary>
    private const int CurrentSettingsVersion = 2;
    /// <summary>
    /// The string enum converter stores ZoomMode, OutputFormat and OutputLocation by name, so saved
    /// files keep their meaning even if the enum members are reordered.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>
    /// This must stay below JsonOptions and the folder fields, because static initializers run in
    /// declaration order and Load needs them already set. A missing or unreadable file gives
    /// defaults rather than an exception.
    /// </summary>
    public static MapSettings Current { get; private set; } = Load();

    /// <summary>Raised after the settings are saved.</summary>
    public static event Action? Changed;

    /// <summary>
    /// Recomputed on each read, and it is also the value Normalize puts back when CacheFolder is
    /// blank.
    /// </summary>
    public static string DefaultCacheFolder => Path.Combine(LocalFolder, "tilecache");
    public static string MapsFolder => Path.Combine(LocalFolder, "maps");

    private static string SettingsPath => Path.Combine(AppDataFolder, "settings.json");

    // -- Sources ---------------------------------------------------------------
    public List<TileSource> Sources { get; set; } = DefaultSources();

    /// <summary>
    /// Matched to a source by exact, case-sensitive Name comparison, and Normalize resets it to the
    /// first source's name when nothing matches.
    /// </summary>
    public string SelectedSource { get; set; } = "Google Satellite";

    /// <summary>
    /// Ignored in JSON because it is derived. The Sources[0] fallback relies on Normalize, which
    /// refills an empty list with the defaults.
    /// </summary>
    [JsonIgnore]
    public TileSource ActiveSource => Sources.FirstOrDefault(s => s.Name == SelectedSource) ?? Sources[0];

    /// <summary>
    /// Builds a new list and new TileSource objects on each call, so a reset never shares source
    /// objects with another settings instance.
    /// </summary>
    public static List<TileSource> DefaultSources() => new()
    {
        new TileSource { Name = "Google Satellite", UrlTemplate = "https://mt{s}.google.com/vt/lyrs=s&x={x}&y={y}&z={z}", MaxZoom = 20 },
        new TileSource { Name = "Google Hybrid", UrlTemplate = "https://mt{s}.google.com/vt/lyrs=y&x={x}&y={y}&z={z}", MaxZoom = 20 },
        new TileSource { Name = "Google Roads", UrlTemplate = "https://mt{s}.google.com/vt/lyrs=m&x={x}&y={y}&z={z}", MaxZoom = 21 },
        new TileSource { Name = "Google Terrain", UrlTemplate = "https://mt{s}.google.com/vt/lyrs=p&x={x}&y={y}&z={z}", MaxZoom = 20 },
        new TileSource { Name = "Esri World Imagery", UrlTemplate = "https://server.arcgisonline.com/ArcGIS/rest/services/World_Imagery/MapServer/tile/{z}/{y}/{x}", MaxZoom = 19 },
    };

    // -- Coverage --------------------------------------------------------------
    public ZoomMode ZoomMode { get; set; } = ZoomMode.Fixed;
    /// <summary>
    /// Normalize clamps this to 1-23, the same range as a source's MaxZoom.
    /// </summary>
    public int Zoom { get; set; } = 18;
    /// <summary>
    /// Normalize keeps this within 0.01-1000 and AutoTileBudget within 1-10000.
    /// </summary>
    public double AutoTargetMetersPerPixel { get; set; } = 0.3;
    public int AutoTileBudget { get; set; } = 300;

    // -- Output ----------------------------------------------------------------
    public OutputFormat Format { get; set; } = OutputFormat.Jpeg;
    /// <summary>
    /// Normalize clamps this to 10-100.
    /// </summary>
    public int JpegQuality { get; set; } = 85;
    public bool AbortOnMissingTile { get; set; }
    public bool ConfirmBeforeDownload { get; set; } = true;

    /// <summary>
    /// If a file written before version 2 holds NextToDrawing, Load switches it back to
    /// PluginFolder.
    /// </summary>
    public OutputLocation Output { get; set; } = OutputLocation.PluginFolder;

    // -- Insert ----------------------------------------------------------------
    public string ImageLayer { get; set; } = "FTTH-MAP-IMAGE";
    public string BoundaryLayer { get; set; } = "FTTH-MAP-BOUNDARY";
    /// <summary>
    /// Fade, Brightness and Contrast are percentages (0-100); Brightness/Contrast are centered at 50.
    /// </summary>
    public int Fade { get; set; } = 20;
    public int Brightness { get; set; } = 50;
    public int Contrast { get; set; } = 50;
    public bool SendToBack { get; set; } = true;
    /// <summary>Frame style, 0 to 2 (0 = none).</summary>
    public int ImageFrame { get; set; } = 2;
    public bool KeepDrawnBoundary { get; set; } = true;
    public bool AdjustAfterInsert { get; set; } = true;
    public bool ShowMapsWhilePanning { get; set; } = true;
    /// <summary>
    /// The settings panel opens this folder, instead of MapsFolder, when Output is CustomFolder.
    /// </summary>
    public string CustomOutputFolder { get; set; } = "";

    // -- Cache -----------------------------------------------------------------
    public string CacheFolder { get; set; } = DefaultCacheFolder;
    /// <summary>
    /// Normalize clamps this to 0-3650.
    /// </summary>
    public int CacheExpiryDays { get; set; } = 90;

    // -- Advanced --------------------------------------------------------------
    public int ParallelDownloads { get; set; } = 4;
    public int TimeoutSeconds { get; set; } = 20;
    public int MaxTiles { get; set; } = 1000;
    public string LastCoordinateSystem { get; set; } = "UTM84-48S";
    /// <summary>
    /// A file without this key would still deserialize with this default of 2, so Load checks the
    /// raw JSON text for the key rather than trusting the value.
    /// </summary>
    public int SettingsVersion { get; set; } = CurrentSettingsVersion;

    /// <summary>
    /// Reads, migrates and normalizes the saved file, and any exception along the way falls through
    /// to a fresh default object.
    /// </summary>
    public static MapSettings Load()
    {
        try
        {
            if (File.Exists(SettingsPath))
            {
                var json = File.ReadAllText(SettingsPath);
                var loaded = JsonSerializer.Deserialize<MapSettings>(json, JsonOptions);
                if (loaded != null)
                {
                    // For example, a file with no "SettingsVersion" key would deserialize as
                    // version 2, and forcing it to 1 here lets the version-2 migration below run.
                    if (!json.Contains("\"SettingsVersion\"")) loaded.SettingsVersion = 1;
                    // This is the version-2 migration: older files holding NextToDrawing are reset
                    // to PluginFolder, while version-2 files keep it.
                    if (loaded.SettingsVersion < 2 && loaded.Output == OutputLocation.NextToDrawing)
                        loaded.Output = OutputLocation.PluginFolder;
                    // Stamps the current version so that the next Save records the migration as
                    // done and it does not run again.
                    loaded.SettingsVersion = CurrentSettingsVersion;
                    loaded.Normalize();
                    return loaded;
                }
            }
        }
        catch (Exception)
        {
            // Missing or corrupt settings file: fall back to defaults.
        }
        // Reached when the file is absent, when it deserializes to null, or when reading or
        // parsing throws.
        return new MapSettings();
    }

    public void Save()
    {
        // Normalizing before serializing means the file on disk holds only values that are in
        // range.
        Normalize();
        // Creates the roaming folder on the first save; an existing folder is left as it is.
        Directory.CreateDirectory(AppDataFolder);
        File.WriteAllText(SettingsPath, JsonSerializer.Serialize(this, JsonOptions));
        // Raised only after the write succeeds, so if WriteAllText throws, listeners are not
        // notified.
        Changed?.Invoke();
    }

    /// <summary>Installs a settings object as Current and persists it.</summary>
    public static void Replace(MapSettings settings)
    {
        // Current is assigned before Save, so Changed handlers that read Current already see the
        // new object.
        Current = settings;
        settings.Save();
    }

    /// <summary>
    /// Unlike Save, this serializes the object as it is, without normalizing it first.
    /// </summary>
    public string ToJson() => JsonSerializer.Serialize(this, JsonOptions);

    /// <summary>Deep copy (for editing in the dialog without touching the saved settings until OK).</summary>
    public MapSettings Clone() => JsonSerializer.Deserialize<MapSettings>(JsonSerializer.Serialize(this, JsonOptions), JsonOptions)!;

    /// <summary>
    /// The order matters here: invalid sources are filtered first, an empty list is then refilled
    /// with the defaults, and only then is SelectedSource checked against the result.
    /// </summary>
    public void Normalize()
    {
        // Drops rows with a blank name or template, for example an empty row left in the source
        // grid.
        Sources = Sources.Where(s => !string.IsNullOrWhiteSpace(s.Name) && !string.IsNullOrWhiteSpace(s.UrlTemplate)).ToList();
        if (Sources.Count == 0) Sources = DefaultSources();
        foreach (var s in Sources) s.MaxZoom = Math.Clamp(s.MaxZoom, 1, 23);
        // For example, if the selected source was removed by the filter above, the selection moves
        // to the first remaining source's name.
        if (Sources.All(s => s.Name != SelectedSource)) SelectedSource = Sources[0].Name;
        Zoom = Math.Clamp(Zoom, 1, 23);
        AutoTargetMetersPerPixel = Math.Clamp(AutoTargetMetersPerPixel, 0.01, 1000);
        AutoTileBudget = Math.Clamp(AutoTileBudget, 1, 10000);
        JpegQuality = Math.Clamp(JpegQuality, 10, 100);
        Fade = Math.Clamp(Fade, 0, 100);
        Brightness = Math.Clamp(Brightness, 0, 100);
        Contrast = Math.Clamp(Contrast, 0, 100);
        ImageFrame = Math.Clamp(ImageFrame, 0, 2);
        CacheExpiryDays = Math.Clamp(CacheExpiryDays, 0, 3650);
        ParallelDownloads = Math.Clamp(ParallelDownloads, 1, 16);
        TimeoutSeconds = Math.Clamp(TimeoutSeconds, 3, 300);
        MaxTiles = Math.Clamp(MaxTiles, 1, 10000);
        // Blank strings are restored to their defaults, so later code never gets an empty folder
        // or layer name.
        if (string.IsNullOrWhiteSpace(CacheFolder)) CacheFolder = DefaultCacheFolder;
        if (string.IsNullOrWhiteSpace(ImageLayer)) ImageLayer = "FTTH-MAP-IMAGE";
        if (string.IsNullOrWhiteSpace(BoundaryLayer)) BoundaryLayer = "FTTH-MAP-BOUNDARY";
    }
}
