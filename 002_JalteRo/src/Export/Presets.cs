using System.IO;
using JalteRo.Core.Export;

namespace JalteRo.Export;

/// <summary>Recipe library. Built-ins ship with the plugin; user presets live in AppData and can
/// replace a built-in of the same name.</summary>
public static class Presets
{
    public static string Folder => Path.Combine(Settings.ToolSettings.AppDataFolder, "presets");

    public static List<string> Names()
    {
        var names = Preset.BuiltInNames().ToList();
        if (Directory.Exists(Folder))
            foreach (var f in Directory.GetFiles(Folder, "*.json"))
            {
                var n = Path.GetFileNameWithoutExtension(f);
                // A case-insensitive match keeps a user file named like a built-in from being
                // listed twice. Built-ins stay first, in their own spelling.
                if (!names.Contains(n, StringComparer.OrdinalIgnoreCase)) names.Add(n);
            }
        return names;
    }

    public static Preset Load(string name)
    {
        var user = Path.Combine(Folder, name + ".json");
        // The user file is checked first, so it replaces a built-in of the same name.
        if (File.Exists(user)) return Preset.Load(user);
        // An unknown name falls back to MYREP. This check is case-sensitive, unlike the one in
        // Names.
        return Preset.BuiltInNames().Contains(name) ? Preset.LoadBuiltIn(name) : Preset.LoadBuiltIn("MYREP");
    }
}
