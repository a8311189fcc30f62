using System.Text.RegularExpressions;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using JalteRo.Core.Text;
using JalteRo.Profiles;

namespace JalteRo.Cad;

/// <summary>
/// Detaches the image definition of a map image once the image is erased and no other
/// image in the drawing references that definition.
/// </summary>
/// <remarks>
/// <para>
/// <see cref="Initialize"/> records raster images as they are erased or brought back.
/// They are handled when the command ends or is cancelled.
/// </para>
/// <list type="bullet">
///   <item><b>Undo.</b> After an undo or redo command no definition is detached.</item>
///   <item><b>Reinstated images.</b> An image that came back gets its erased definition
///   back before anything else is done.</item>
/// </list>
/// </remarks>
public static class MapCleanup
{
    // File names of map images: "..._z<zoom>_<yyyymmdd>_<hhmmss>[_<n>].<ext>".
    static readonly Regex MapFileName = new(@"_z\d{1,2}_\d{8}_\d{6}(_\d+)?\.(jpg|png)$", RegexOptions.IgnoreCase);

    // Undo and redo commands.
    static readonly HashSet<string> UndoCommands = new(StringComparer.OrdinalIgnoreCase) { "U", "UNDO", "REDO", "MREDO", "OOPS" };

    /// <summary>
    /// Per-document erase and unerase sets. Being sets, an image erased more than once within one
    /// command is handled once.
    /// </summary>
    sealed class Pending
    {
        public readonly HashSet<ObjectId> Erased = new();
        public readonly HashSet<ObjectId> Unerased = new();
    }

    public static void Initialize()
    {
        foreach (Document doc in Application.DocumentManager)
            Attach(doc);
        Application.DocumentManager.DocumentCreated += (_, e) => Attach(e.Document);
    }

    static void Attach(Document doc)
    {
        // Each drawing gets its own sets, captured by its handlers, so erasures are handled only
        // at the end of a command in that same drawing.
        var pending = new Pending();
        doc.Database.ObjectErased += (_, e) =>
        {
            // Image definitions also raise this event when they are erased or unerased below, but
            // they are not raster images and are never recorded.
            if (e.DBObject is not RasterImage) return;
            (e.Erased ? pending.Erased : pending.Unerased).Add(e.DBObject.ObjectId);
        };
        doc.CommandEnded += (_, e) => Process(doc, pending, e.GlobalCommandName);
        doc.CommandCancelled += (_, e) => Process(doc, pending, e.GlobalCommandName);
    }

    static void Process(Document doc, Pending pending, string command)
    {
        if (pending.Erased.Count == 0 && pending.Unerased.Count == 0) return;
        // The sets are copied and cleared before any work, so if the work below throws, these ids
        // are not retried at the next command.
        var erased = pending.Erased.ToList();
        var unerased = pending.Unerased.ToList();
        pending.Erased.Clear();
        pending.Unerased.Clear();

        try
        {
            var removed = 0;
            using (doc.LockDocument())
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                // A command that reinstated an image (U, Redo, an erase brought back) wins.
                foreach (ObjectId id in unerased)
                {
                    // Opened with erased objects allowed, because the image may have been erased
                    // again since it was recorded.
                    var image = (RasterImage)tr.GetObject(id, OpenMode.ForRead, true);
                    if (image.IsErased || image.ImageDefId.IsNull) continue;
                    var def = tr.GetObject(image.ImageDefId, OpenMode.ForRead, true);
                    // Erase(false) unerases the definition so the reinstated image has a source
                    // again.
                    if (def.IsErased) { def.UpgradeOpen(); def.Erase(false); }
                }

                if (!UndoCommands.Contains(command))
                {
                    // A command that ran an undo sits on top of an older drawing: its
                    // classification says nothing.
                    var defs = new HashSet<ObjectId>();
                    foreach (ObjectId id in erased)
                    {
                        var image = (RasterImage)tr.GetObject(id, OpenMode.ForRead, true);
                        // The command may have reinstated it after all (Redo, MREDO).
                        if (!image.IsErased || image.ImageDefId.IsNull) continue;
                        var def = (RasterImageDef)tr.GetObject(image.ImageDefId, OpenMode.ForRead, true);
                        // An already erased definition needs nothing more.
                        if (def.IsErased) continue;
                        // Only our insertions: the FTTH tag, or a map image by its own
                        // file-name pattern.
                        if (RasterInserter.ReadTag(image) is null && !MapFileName.IsMatch(def.SourceFileName ?? "")) continue;
                        defs.Add(def.ObjectId);
                    }
                    if (defs.Count > 0)
                    {
                        // Every block table record is scanned only when there is a candidate
                        // definition.
                        HashSet<ObjectId> inUse = ReferencedDefinitions(tr, doc.Database);
                        foreach (ObjectId id in defs.Where(d => !inUse.Contains(d)))
                        {
                            // A definition still referenced by any image in the drawing is kept.
                            tr.GetObject(id, OpenMode.ForWrite).Erase();
                            removed++;
                        }
                    }
                }
                tr.Commit();
            }
            if (removed > 0)
            {
                doc.Editor.WriteMessage(L.T(
                    $"\n{removed} deleted map image(s) detached automatically.",
                    $"\n{removed} gambar peta yang dihapus otomatis di-detach."));
                doc.Editor.PostCommandPrompt();
            }
        }
        catch (System.Exception ex)
        {
            // Failures are reported and not rethrown, so the command itself is not disturbed.
            doc.Editor.WriteMessage(L.T(
                "\nFTTH map cleanup skipped: " + ex.Message,
                "\nPembersihan peta dilewati: " + ex.Message));
        }
    }

    static HashSet<ObjectId> ReferencedDefinitions(Transaction tr, Database db)
    {
        RXClass rasterClass = RXObject.GetClass(typeof(RasterImage));
        var defs = new HashSet<ObjectId>();
        var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
        // Every block table record is walked, not only model space, so an image in another space
        // or a block definition also keeps its definition.
        foreach (ObjectId ms in bt)
        {
            var space = (BlockTableRecord)tr.GetObject(ms, OpenMode.ForRead);
            foreach (ObjectId id in space)
            {
                // The class is checked on the id first, so only images are opened.
                if (!id.ObjectClass.IsDerivedFrom(rasterClass)) continue;
                RasterImage image = (RasterImage)tr.GetObject(id, OpenMode.ForRead);
                defs.Add(image.ImageDefId);
            }
        }
        return defs;
    }
}
