using System.IO;
using System.Text.Json;
using Autodesk.AutoCAD.DatabaseServices;
using JalteRo.Cad;
using JalteRo.Settings;

namespace JalteRo.Profiles;

/// <summary>
/// Where profiles are kept: the user's as JSON files (one per profile) under the plug-in's
/// app-data folder, a drawing's own in the drawing (<see cref="DrawingStore"/>), so it travels
/// with the DWG.
/// </summary>
public static class ProfileStore
{
    private const string Key = "PROFILE";

    public static string Folder => Path.Combine(ToolSettings.AppDataFolder, "profiles");

    /// <summary>Raised after a user profile is saved or deleted and after a profile is stored in a drawing.</summary>
    public static event Action? Changed;

    /// <summary>The built-ins (a saved file of the same name replaces one), then the other saved profiles.</summary>
    public static List<ToolProfile> UserProfiles()
    {
        var list = ToolProfile.BuiltIns();
        if (!Directory.Exists(Folder)) return list;
        foreach (var file in Directory.GetFiles(Folder, "*.json").Order(StringComparer.OrdinalIgnoreCase))
        {
            // A file that is no profile is left out, as ToolSettings treats a bad settings file.
            ToolProfile? p;
            try { p = ToolProfile.FromJson(File.ReadAllText(file)); }
            catch (JsonException) { continue; }
            if (p is null) continue;
            var i = list.FindIndex(b => b.Name.Equals(p.Name, StringComparison.OrdinalIgnoreCase));
            if (i >= 0) list[i] = p;
            else list.Add(p);
        }
        return list;
    }

    public static void SaveUser(ToolProfile p)
    {
        Directory.CreateDirectory(Folder);
        File.WriteAllText(PathOf(p.Name), p.ToJson());
        Changed?.Invoke();
    }

    /// <summary>A built-in comes back with its built-in values.</summary>
    public static void DeleteUser(string name)
    {
        File.Delete(PathOf(name));
        Changed?.Invoke();
    }

    private static string PathOf(string name) => Path.Combine(Folder, name + ".json");

    /// <summary>The profile named by ToolSettings' ActiveProfile (any case), else MYREP.</summary>
    public static ToolProfile ActiveUserProfile() =>
        UserProfiles().FirstOrDefault(p => p.Name.Equals(ToolSettings.Current.ActiveProfile, StringComparison.OrdinalIgnoreCase))
        ?? new ToolProfile();

    /// <summary>The profile stored in the drawing, or null.</summary>
    public static ToolProfile? ReadFromDrawing(Database db) =>
        DrawingStore.Read(db, Key) is { } json ? ToolProfile.FromJson(json) : null;

    public static void SaveToDrawing(Database db, ToolProfile p)
    {
        DrawingStore.Write(db, Key, p.ToJson());
        Changed?.Invoke();
    }

    /// <summary>
    /// The profile a command works with: the drawing's own, else the active user profile, which
    /// is then stored in the drawing so the drawing keeps it from now on.
    /// </summary>
    public static ToolProfile ForCommand(Database db)
    {
        if (ReadFromDrawing(db) is { } stored) return stored;
        var p = ActiveUserProfile();
        SaveToDrawing(db, p);
        return p;
    }

    /// <summary>Like <see cref="ForCommand"/> but read-only: the drawing is not changed.</summary>
    public static (ToolProfile profile, ProfileSource source) ForDatabase(Database db) =>
        ReadFromDrawing(db) is { } stored ? (stored, ProfileSource.Drawing) : (ActiveUserProfile(), ProfileSource.User);
}
