using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
namespace JalteRo.Settings;
/// <summary>
/// Instellingen van de nieuwe tool (AppData\Roaming\JalteRo\tools.json).
/// </summary>
public sealed class ToolSettings
{
    public static readonly string AppDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "JalteRo");

    public static readonly string LocalFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JalteRo");

    private static readonly JsonSerializerOptions Json = new JsonSerializerOptions { WriteIndented = true };

    private static string SettingsPath => Path.Combine(AppDataFolder, "tools.json");

    /// <summary>
    /// Migratie-helper: kopieert het bestaande instellingenbestand uit %APPDATA%\FtthMapTools
    /// naar AppDataFolder als daar nog geen settings.json staat.
    /// </summary>
    public static void MigrateFromFtthMapTools()
    {
        try
        {
            string old = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FtthMapTools", "settings.json");
            string cur = Path.Combine(AppDataFolder, "settings.json");
            if (File.Exists(old) && !File.Exists(cur))
            {
                Directory.CreateDirectory(AppDataFolder);
                File.Copy(old, cur);
            }
        }
        catch (Exception) { }
    }

    public static ToolSettings Current { get; private set; } = Load();

    /// <summary>Aangeroepen na Save.</summary>
    public static event Action? Changed;

    /// <summary>Actief profiel. Default MYREP.</summary>
    public string ActiveProfile { get; set; } = "MYREP";
    /// <summary>Taal; default "en" (Engels).</summary>
    public string Language { get; set; } = "en";
    /// <summary>Geselecteerde region.</summary>
    public string HpdbRegion { get; set; } = "";
    public string HpdbOltFeederLine { get; set; } = "";
    public string HpdbRtRange { get; set; } = "1-5";
    /// <summary>Invoervelden: veldnaam -> waarde.</summary>
    public Dictionary<string, string> HpdbValues { get; set; } = new();
    /// <summary>Reverse geocoder (Nominatim) for the HPDB addresses; default the public server.</summary>
    public string NominatimUrl { get; set; } = JalteRo.Core.Hpdb.HpdbOptions.NominatimUrl;
    /// <summary>KMZ-import voorkeuren.</summary>
    public JalteRo.Core.KmzImport.KmzImportOptions KmzImport { get; set; } = new();
    /// <summary>Adres van het licentieportaal (LicenseHost). Default het portaal dat de code noemt.</summary>
    public string LicensePortal { get; set; } = "https://portal.example/";

    private static ToolSettings Load()
    {
        try
        {
            if (File.Exists(SettingsPath))
            {
                return JsonSerializer.Deserialize<ToolSettings>(File.ReadAllText(SettingsPath), Json) ?? new ToolSettings();
            }
        }
        catch (Exception) { }
        return new ToolSettings();
    }

    public void Save()
    {
        Directory.CreateDirectory(AppDataFolder);
        File.WriteAllText(SettingsPath, JsonSerializer.Serialize(this, Json));
        Changed?.Invoke();
    }
}
