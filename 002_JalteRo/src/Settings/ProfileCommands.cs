/*
 * Registers the KJTSETTINGS AutoCAD command, which opens the settings window on its drawing tab
 * through SettingsHost. When the full UI is unavailable, it only prints where profiles are stored,
 * and any error from the window is written to the command line rather than thrown.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using JalteRo.Core.Text;
using JalteRo.Profiles;

namespace JalteRo.Settings;

public class ProfileCommands
{
    [CommandMethod("KJTSETTINGS", CommandFlags.Modal)]
    public static void Settings()
    {
        var doc = AcadApp.DocumentManager.MdiActiveDocument;
        if (!PluginEntry.HasUi)
        {
            doc?.Editor.WriteMessage(L.T(
                $"\nKJTSETTINGS needs the full AutoCAD UI. Profiles are in {ProfileStore.Folder}.",
                $"\nKJTSETTINGS perlu UI AutoCAD lengkap. Profil ada di {ProfileStore.Folder}."));
            return;
        }
        try { SettingsHost.Show("drawing"); }
        catch (System.Exception ex)
        {
            doc?.Editor.WriteMessage(L.T($"\nKJTSETTINGS failed: {ex.Message}", $"\nKJTSETTINGS gagal: {ex.Message}"));
        }
    }
}
