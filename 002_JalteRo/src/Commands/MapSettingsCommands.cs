/*
 * Registers the AutoCAD commands for map settings and for the drawing coordinate system.
 * MAPSETTINGS opens the settings host on the "map" page, but only with the full UI and after the
 * license check. MAPCOORDSYS and -MAPCOORDSYS both go through SetCoordinateSystem; they differ
 * only in whether a dialog or a command-line prompt chooses the code. The default code is the
 * drawing's own, or else the last code remembered in MapSettings. Apply then stores the code in
 * the drawing, saves it to settings and refreshes the plugin UI, and failures are reported on the
 * command line instead of being thrown to AutoCAD.
 */
using System;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using JalteRo.Geo;
using JalteRo.Licensing;
using JalteRo.Settings;

namespace JalteRo.Commands;

public class MapSettingsCommands
{
    [CommandMethod("MAPSETTINGS", CommandFlags.Modal)]
    public static void MapSettingsCommand()
    {
        var ed = Application.DocumentManager.MdiActiveDocument?.Editor;
        // The UI check comes before the license check, so a host without the full UI gets the
        // settings-file hint even when there is no editor to license against.
        if (!PluginEntry.HasUi)
        {
            ed?.WriteMessage(Core.Text.L.T("\nMAPSETTINGS needs the full AutoCAD UI. Edit %APPDATA%\\JalteRo\\settings.json instead.", "\nMAPSETTINGS perlu UI AutoCAD lengkap. Ubah %APPDATA%\\JalteRo\\settings.json saja."));
            return;
        }

        if (ed == null || !LicenseHost.Allow(ed)) return;
        try { ShowSettingsDialog(); }
        catch (System.Exception ex) { ed?.WriteMessage(Core.Text.L.T($"\nMAPSETTINGS failed: {ex.Message}", $"\nMAPSETTINGS gagal: {ex.Message}")); }
    }

    /// <summary>MAPCOORDSYS: set the drawing coordinate system.
    /// The command line variant, -MAPCOORDSYS, never opens a dialog.</summary>
    [CommandMethod("MAPCOORDSYS", CommandFlags.Modal)]
    public static void MapCoordSys()
    {
        // Without the full UI, this runs exactly like -MAPCOORDSYS.
        SetCoordinateSystem(PluginEntry.HasUi);
    }

    [CommandMethod("-MAPCOORDSYS", CommandFlags.Modal)]
    public static void MapCoordSysCommandLine()
    {
        SetCoordinateSystem(false);
    }

    private static void SetCoordinateSystem(bool useDialog)
    {
        var doc = Application.DocumentManager.MdiActiveDocument;
        if (doc == null) return;
        var ed = doc.Editor;
        if (!LicenseHost.Allow(ed)) return;
        var db = doc.Database;

        try
        {
            var current = DrawingGeo.GetCoordinateSystemCode(db);
            // A preview point is passed only when the X extents are ordered. Otherwise the picker
            // gets null.
            var preview = db.Extmin.X < db.Extmax.X
                ? new Point3d((db.Extmin.X + db.Extmax.X) / 2, (db.Extmin.Y + db.Extmax.Y) / 2, 0)
                : (Point3d?)null;
            // The default is the drawing's current code, or the last code saved in settings when
            // the drawing has none.
            var code = Ask(ed, current ?? MapSettings.Current.LastCoordinateSystem, preview, useDialog);
            if (code == null) { ed.WriteMessage(Core.Text.L.T("\nCoordinate system unchanged.", "\nSistem koordinat tidak berubah.")); return; }
            // The last argument, current != null, chooses between the "replaced" and "set"
            // messages.
            Apply(ed, db, code, DrawingGeo.DefaultAnchor(db, code), current != null);
        }
        catch (System.Exception ex)
        {
            ed.WriteMessage(Core.Text.L.T($"\nMAPCOORDSYS failed: {ex.Message}", $"\nMAPCOORDSYS gagal: {ex.Message}"));
        }
    }

    /// <summary>Pick a system: the command line, or the search dialog on the full UI.</summary>
    public static string? Ask(Editor ed, string defaultCode, Point3d? preview, bool useDialog)
        => useDialog ? PickWithDialog(defaultCode, preview) : PromptCommandLine(ed, defaultCode);

    /// <summary>
    /// Store the system in the drawing at the given anchor and remember it as the last used code.
    /// </summary>
    public static void Apply(Editor ed, Database db, string code, Point3d anchor, bool hadPrevious)
    {
        DrawingGeo.SetCoordinateSystem(db, code, anchor);
        // The code is remembered outside the drawing, so a later drawing that has no system
        // defaults to it.
        MapSettings.Current.LastCoordinateSystem = code;
        MapSettings.Current.Save();

        ed.WriteMessage(hadPrevious
            ? Core.Text.L.T($"\nDrawing coordinate system replaced: drawing coordinates are now read as {code} grid coordinates (1:1).", $"\nSistem koordinat drawing diganti: koordinat drawing sekarang dibaca sebagai koordinat grid {code} (1:1).")
            : Core.Text.L.T($"\nDrawing coordinate system set to {code} (stored in the drawing's geographic location).", $"\nSistem koordinat drawing diset ke {code} (disimpan di lokasi geografis drawing)."));

        PluginEntry.RefreshUi();
    }

    /// <summary>The command line variant, looping until the code is in the catalogue.</summary>
    private static string? PromptCommandLine(Editor ed, string defaultCode)
    {
        while (true)
        {
            var o = new PromptStringOptions(Core.Text.L.T("\nCoordinate system code, e.g. UTM84-48S or 48S", "\nKode sistem koordinat, mis. UTM84-48S atau 48S"))
            {
                AllowSpaces = false,
                DefaultValue = defaultCode,
                UseDefaultValue = true,
            };

            var res = ed.GetString(o);
            // Cancel or any other non-OK status returns null, which the caller reports as
            // "unchanged".
            if (res.Status != PromptStatus.OK) return null;

            var code = DrawingGeo.NormalizeCode(res.StringResult);
            // NormalizeCode returns null for input it cannot match, and the loop then prompts
            // again.
            if (code != null) return code;

            ed.WriteMessage(Core.Text.L.T($"\n\"{res.StringResult}\" is not in AutoCAD's coordinate system library. ", $"\n\"{res.StringResult}\" tidak ada di library sistem koordinat AutoCAD. ") + Core.Text.L.T("Use UTM84-<zone><N|S>, or MAPCOORDSYS to search all systems.", "Pakai UTM84-<zona><N|S>, atau MAPCOORDSYS untuk mencari semua sistem."));
        }
    }

    /// <summary>
    /// Keeping this method out of its caller means CoordSysWindow is only resolved when the dialog
    /// path actually runs.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static string? PickWithDialog(string defaultCode, Point3d? preview)
    {
        var win = new CoordSysWindow(defaultCode, preview);
        // ShowModalWindow returns a nullable bool. Only true yields the selected code; false or
        // null counts as cancelled.
        return Application.ShowModalWindow(win) == true ? win.SelectedCode : null;
    }

    private static void ShowSettingsDialog()
    {
        SettingsHost.Show("map");
    }
}
