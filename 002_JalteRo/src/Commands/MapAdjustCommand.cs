/*
 * Lets the user change the fade, brightness and contrast of inserted raster map images, either
 * with a modal slider window or with command-line integer prompts. Both commands go through Run,
 * which checks the license, gets the target images from SelectImages and picks a path. ReadValues
 * takes a snapshot of the current values, and Apply writes one set of values to every target in a
 * single transaction and then repaints. The dialog path passes Apply to the window as its change
 * callback, and on cancel it writes the snapshot back. The static LastInserted is kept between
 * calls and found again by FindNewestMap when it goes stale.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using JalteRo.Cad;
using JalteRo.Core.Text;
using JalteRo.Licensing;
using JalteRo.Settings;

namespace JalteRo.Commands;

/// <summary>
/// MAPADJUST - live-tweak one or more inserted map images' Fade, Brightness and Contrast with sliders.
/// The dialog is modal and updates the raster as you drag. Cancelling restores the original look.
/// -MAPADJUST asks for the values on the command line instead.
/// </summary>
public class MapAdjustCommand
{
    /// <summary>The most recently inserted map in this drawing - what a blank selection falls back to.
    /// Found again when it was erased or belongs to another drawing.</summary>
    internal static ObjectId LastInserted = ObjectId.Null;

    /// <summary>
    /// The dialog opens only when PluginEntry.HasUi is true; otherwise MAPADJUST behaves like
    /// -MAPADJUST.
    /// </summary>
    [CommandMethod("MAPADJUST", CommandFlags.Modal | CommandFlags.UsePickSet)]
    public static void MapAdjust() => Run(PluginEntry.HasUi);

    [CommandMethod("-MAPADJUST", CommandFlags.Modal | CommandFlags.UsePickSet)]
    public static void MapAdjustCommandLine() => Run(false);

    static void Run(bool useDialog)
    {
        var doc = Application.DocumentManager.MdiActiveDocument;
        if (doc == null) return;
        var ed = doc.Editor;
        if (!LicenseHost.Allow(ed)) return;
        try
        {
            var ids = SelectImages(ed, doc.Database, L.T("adjust", "diatur"));
            // An empty list means the user cancelled or nothing was found, and SelectImages has
            // already printed any message.
            if (ids.Count == 0) return;
            if (useDialog) AdjustWithDialog(doc, ids);
            else AdjustOnCommandLine(ed, doc.Database, ids);
        }
        catch (System.Exception ex) { ed.WriteMessage(L.T("\nMAPADJUST failed: " + ex.Message, "\nMAPADJUST gagal: " + ex.Message)); }
    }

    /// <summary>Pre-selection first (so a map still highlighted gets used), then a prompt where blank
    /// input re-adjusts the last map we inserted. Returns empty when nothing was selected.</summary>
    internal static List<ObjectId> SelectImages(Editor ed, Database db, string verb)
    {
        var imageClass = Autodesk.AutoCAD.Runtime.RXObject.GetClass(typeof(RasterImage));
        var imp = ed.SelectImplied();
        if (imp.Status == PromptStatus.OK)
        {
            // Non-image entities in the pick-first set are dropped silently; if none are images,
            // the code falls through to the prompt.
            var maps = imp.Value.GetObjectIds()
                .Where(id => id.ObjectClass.IsDerivedFrom(imageClass)).ToList();
            // The implied selection is cleared even when it held no images.
            ed.SetImpliedSelection(Array.Empty<ObjectId>());          // consume, so it does not haunt the next command
            if (maps.Count > 0) return maps;
        }
        // The cached id is replaced when it is null, erased or from another database, so switching
        // drawings never reuses a foreign map.
        if (LastInserted.IsNull || LastInserted.IsErased || LastInserted.Database != db) LastInserted = FindNewestMap(db);
        var haveLast = !LastInserted.IsNull;

        var opts = new PromptSelectionOptions
        {
            MessageForAdding = L.T("\nSelect map images to " + verb + (haveLast ? " <last inserted map>" : "") + ": ",
                                   "\nPilih gambar peta yang akan " + verb + (haveLast ? " <peta terakhir dipasang>" : "") + ": "),
        };
        // The DXF start-name filter lets only IMAGE entities be picked at the prompt.
        var sel = ed.GetSelection(opts, new SelectionFilter(new[] { new TypedValue((int)DxfCode.Start, "IMAGE") }));
        if (sel.Status == PromptStatus.OK) return sel.Value.GetObjectIds().ToList();
        // Only Cancel (Esc) aborts; any other non-OK status, such as Enter with nothing picked,
        // falls back to the last inserted map when there is one.
        if (sel.Status == PromptStatus.Cancel) return new List<ObjectId>();
        if (haveLast) return new List<ObjectId> { LastInserted };
        ed.WriteMessage(L.T("\nNo map image selected.", "\nTidak ada gambar peta dipilih."));
        return new List<ObjectId>();
    }

    static ObjectId FindNewestMap(Database db)
    {
        using var tr = db.TransactionManager.StartOpenCloseTransaction();
        var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
        var imageClass = Autodesk.AutoCAD.Runtime.RXObject.GetClass(typeof(RasterImage));
        var best = ObjectId.Null;
        foreach (ObjectId id in ms)
        {
            if (!id.ObjectClass.IsDerivedFrom(imageClass)) continue;
            // Rasters without a RasterInserter tag are skipped, so only maps this tool inserted
            // can become the fallback.
            if (RasterInserter.ReadTag((Entity)tr.GetObject(id, OpenMode.ForRead)) == null) continue;
            // For example, tagged images with handles 2A0 and 2B5 give the 2B5 image.
            if (best.IsNull || id.Handle.Value > best.Handle.Value) best = id;   // higher handle = created later
        }
        return best;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static void AdjustWithDialog(Document doc, IReadOnlyList<ObjectId> ids)
    {
        var db = doc.Database; var ed = doc.Editor;
        Redraw(doc);  // flush pending changes before opening the dialog

        var originals = ReadValues(db, ids);                      // restore point for cancel
        // The sliders start from the first image's values, even when several selected images
        // differ.
        var first = originals[0];
        var win = new AdjustWindow(first.Fade, first.Brightness, first.Contrast, ids.Count,
            (fade, brightness, contrast) => Apply(doc, ids, fade, brightness, contrast));

        // ShowModalWindow returns bool?, so both null and false take the cancel path.
        var accepted = Autodesk.AutoCAD.ApplicationServices.Application.ShowModalWindow(win) == true;
        if (accepted)
        {
            // Saving defaults writes to MapSettings.Current and does not touch the images already
            // adjusted.
            if (win.SaveAsDefault)
            {
                var s = MapSettings.Current;
                s.Fade = win.Fade; s.Brightness = win.Brightness; s.Contrast = win.Contrast;
                s.Save();
            }
            ed.WriteMessage(L.T(
                $"\nMap image: fade {win.Fade}, brightness {win.Brightness}, contrast {win.Contrast}",
                $"\nGambar peta: pudar {win.Fade}, kecerahan {win.Brightness}, kontras {win.Contrast}")
                + (win.SaveAsDefault ? L.T(" (saved as default for new maps).", " (disimpan sebagai default untuk peta baru).") : "."));
        }
        else
        {
            using var tr = db.TransactionManager.StartTransaction();
            // Each image gets back its own snapshot values, not the first image's, so mixed
            // selections return exactly to where they were.
            foreach (var o in originals)
            {
                var img = (RasterImage)tr.GetObject(o.Id, OpenMode.ForRead);
                // The image is opened for read and then upgraded, because writes are needed only
                // here.
                img.UpgradeOpen();
                img.Fade = o.Fade; img.Brightness = o.Brightness; img.Contrast = o.Contrast;
            }
            tr.Commit();
            Redraw(doc);
            ed.WriteMessage(L.T("\nMap image adjustment cancelled; original look restored.", "\nPengaturan gambar peta dibatalkan; tampilan semula dikembalikan."));
        }
    }

    /// <summary>Command-line fallback (also for scripting).</summary>
    static void AdjustOnCommandLine(Editor ed, Database db, IReadOnlyList<ObjectId> ids)
    {
        var v = ReadValues(db, ids)[0];
        int? fade = AskValue(ed, L.T("Fade", "Pudar"), v.Fade);
        // A cancel at any prompt skips the remaining prompts and leaves contrast null, so nothing
        // is applied.
        int? brightness = fade == null ? null : AskValue(ed, L.T("Brightness", "Kecerahan"), v.Brightness);
        int? contrast = brightness == null ? null : AskValue(ed, L.T("Contrast", "Kontras"), v.Contrast);
        if (contrast == null) return;                              // cancelled
        // GetDocument finds the document that owns db, because Apply needs it to repaint.
        Apply(Application.DocumentManager.GetDocument(db), ids, fade!.Value, brightness!.Value, contrast.Value);
        ed.WriteMessage(L.T($"\n{ids.Count} map image(s): fade {fade}, brightness {brightness}, contrast {contrast}.",
                            $"\n{ids.Count} gambar peta: pudar {fade}, kecerahan {brightness}, kontras {contrast}."));
    }

    static int? AskValue(Editor ed, string name, int current)
    {
        // The prompt itself keeps the value within 0-100, and Enter accepts the image's current
        // value.
        var opts = new PromptIntegerOptions("\n" + name + " (0-100)")
        { LowerLimit = 0, UpperLimit = 100, DefaultValue = current, UseDefaultValue = true };
        var res = ed.GetInteger(opts);
        return res.Status == PromptStatus.OK ? res.Value : null;
    }

    /// <summary>
    /// Snapshot of one image's values, used both as the restore point and as the prompt defaults.
    /// </summary>
    record ImageValues(ObjectId Id, byte Fade, byte Brightness, byte Contrast);

    static List<ImageValues> ReadValues(Database db, IReadOnlyList<ObjectId> ids)
    {
        // Reads only, so an open-close transaction is enough and nothing is committed.
        using var tr = db.TransactionManager.StartOpenCloseTransaction();
        return ids.Select(id =>
        {
            var img = (RasterImage)tr.GetObject(id, OpenMode.ForRead);
            return new ImageValues(id, img.Fade, img.Brightness, img.Contrast);
        }).ToList();
    }

    /// <summary>
    /// Values are cast to byte without a range check; the command-line path keeps them within 0-100
    /// through its prompts.
    /// </summary>
    static void Apply(Document doc, IReadOnlyList<ObjectId> ids, int fade, int brightness, int contrast)
    {
        using var tr = doc.Database.TransactionManager.StartTransaction();
        foreach (var id in ids)
        {
            var img = (RasterImage)tr.GetObject(id, OpenMode.ForWrite);
            img.Fade = (byte)fade;
            img.Brightness = (byte)brightness;
            img.Contrast = (byte)contrast;
        }
        // A single commit covers every image, so all selected maps change together before the
        // repaint.
        tr.Commit();
        Redraw(doc);
    }

    static void Redraw(Document doc)
    {
        // Push the pending transaction's change into the display first, THEN repaint - otherwise
        // UpdateScreen() redraws the raster's old values.
        doc.TransactionManager.FlushGraphics();
        doc.Editor.UpdateScreen();
    }
}
