/*
 * Shows the settings window modally for the active drawing, passing it the drawing's stored
 * profile and a clone of the map settings. Nothing is saved unless the window returns true. Then
 * any returned map settings replace Current, the drawing profile is written into the drawing, and
 * the active profile and language are applied.
 */
using System.Runtime.CompilerServices;
using JalteRo.Core.Text;
using JalteRo.Profiles;

namespace JalteRo.Settings;

internal static class SettingsHost
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Show(string tab)
    {
        var doc = AcadApp.DocumentManager.MdiActiveDocument;
        var db = doc?.Database;
        var window = new ZalmerelSettingsWindow(db == null ? null : ProfileStore.ReadFromDrawing(db), db != null, MapSettings.Current.Clone(), tab);
        // Cancelling or closing the window returns here without saving either the map settings or
        // the profile.
        if (AcadApp.ShowModalWindow(window) != true) return;

        if (window.Map != null) MapSettings.Replace(window.Map);

        // With no open drawing (db null), no profile is saved even if the window returned one.
        if (window.DrawingProfile != null && db != null)
        {
            ProfileStore.SaveToDrawing(db, window.DrawingProfile);
            doc!.Editor.WriteMessage(L.T(
                $"\nSettings '{window.DrawingProfile.Name}' stored in this drawing.",
                $"\nPengaturan '{window.DrawingProfile.Name}' disimpan di drawing ini."));
        }

        doc?.Editor.WriteMessage(L.T(
            $"\nActive profile: {ToolSettings.Current.ActiveProfile}.",
            $"\nProfil aktif: {ToolSettings.Current.ActiveProfile}."));
        // The language is applied after the messages above, so those messages still appear in the
        // previous language.
        L.Set(ToolSettings.Current.Language);
    }
}
