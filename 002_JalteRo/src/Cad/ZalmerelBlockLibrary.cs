using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;

namespace JalteRo.Cad
{
    /// <summary>
    /// Keeps a library of annotation block definitions in a single .dwg under the plugin's
    /// Resources folder, and imports the definitions a drawing is missing from it.
    /// </summary>
    public static class ZalmerelBlockLibrary
    {
        /// <summary>Default library file: Resources/ZalmerelBlocks.dwg next to the plugin assembly.</summary>
        public static string DefaultPath =>
            Path.Combine(Path.GetDirectoryName(typeof(ZalmerelBlockLibrary).Assembly.Location)!, "Resources", "ZalmerelBlocks.dwg");

        /// <summary>
        /// Ensure the exact blocks named by the caller are defined in 'db', importing the missing
        /// ones from the library (names not present in the library are left to the caller).
        /// Returns the names still missing after the import attempt (empty when the whole
        /// requested batch is now present).
        /// </summary>
        /// <param name="db">Drawing database that receives the missing block definitions.</param>
        /// <param name="names">Exact block definition names needed.</param>
        /// <param name="libraryPath">Library DWG to import from; <see cref="DefaultPath"/> if null.</param>
        /// <param name="log">Optional sink for progress messages.</param>
        public static List<string> Ensure(Database db, IEnumerable<string> names, string? libraryPath = null, Action<string>? log = null)
        {
            // Names differing only in case count as one, and the first spelling is kept.
            List<string> wanted = names.Where(n => !string.IsNullOrWhiteSpace(n)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            List<string> missing = wanted.Where(n => !Has(db, n)).ToList();
            // When nothing is missing, the library file is never opened.
            if (missing.Count == 0) return missing;
            string path = string.IsNullOrWhiteSpace(libraryPath) ? DefaultPath : libraryPath;
            if (!File.Exists(path)) { log?.Invoke($"Block library not found ({path})."); return missing; }
            using (Database lib = new Database(false, true))
            {
                lib.ReadDwgFile(path, FileOpenMode.OpenForReadAndAllShare, true, "");
                var want = new ObjectIdCollection();
                using (OpenCloseTransaction tr = lib.TransactionManager.StartOpenCloseTransaction())
                {
                    var bt = (BlockTable)tr.GetObject(lib.BlockTableId, OpenMode.ForRead);
                    foreach (string name in missing) if (bt.Has(name)) want.Add(bt[name]);
                }
                if (want.Count > 0)
                {
                    // Only names absent from db were collected, and Ignore keeps any definition db
                    // already holds.
                    lib.WblockCloneObjects(want, db.BlockTableId, new IdMapping(), DuplicateRecordCloning.Ignore, false);
                    // Lists only the names that are now present, not every name requested.
                    log?.Invoke("Imported block definition(s) from the library: " + string.Join(", ", missing.Where(n => Has(db, n))));
                }
                // Names the library lacks stay in the result, as do any that failed to import.
                return missing.Where(n => !Has(db, n)).ToList();
            }
        }

        public static bool Has(Database db, string name)
        {
            using var tr = db.TransactionManager.StartOpenCloseTransaction();
            var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            return bt.Has(name);
        }

        /// <summary>
        /// Uses the caller's open transaction instead of starting a new one.
        /// </summary>
        public static bool Has(Transaction tr, Database db, string name)
        {
            var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            return bt.Has(name);
        }

        public static int Add(Database source, IEnumerable<string> names, string libraryPath)
        {
            var ids = new ObjectIdCollection();
            using (var tr = source.TransactionManager.StartOpenCloseTransaction())
            {
                var bt = (BlockTable)tr.GetObject(source.BlockTableId, OpenMode.ForRead);
                foreach (string name in names) if (bt.Has(name)) ids.Add(bt[name]);
            }
            // When nothing matched, the library file is neither opened nor rewritten.
            if (ids.Count == 0) return 0;
            using var lib = new Database(false, true);
            lib.ReadDwgFile(libraryPath, FileOpenMode.OpenForReadAndAllShare, true, "");
            // ReadDwgFile leaves the library file open for lazy loading. CloseInput loads
            // everything and releases the file so SaveAs can overwrite the same path.
            lib.CloseInput(true);
            // Replace overwrites library definitions of the same name with the drawing's versions,
            // unlike Ensure, which never changes definitions already in a drawing.
            source.WblockCloneObjects(ids, lib.BlockTableId, new IdMapping(), DuplicateRecordCloning.Replace, false);
            // Always writes in AC1027 format, whatever format the library was read in.
            lib.SaveAs(libraryPath, DwgVersion.AC1027);
            return ids.Count;
        }

        public static int Build(Database source, IEnumerable<string> names, string outputPath)
        {
            var ids = new ObjectIdCollection();
            using (var tr = source.TransactionManager.StartOpenCloseTransaction())
            {
                var bt = (BlockTable)tr.GetObject(source.BlockTableId, OpenMode.ForRead);
                foreach (string name in names) if (bt.Has(name)) ids.Add(bt[name]);
            }
            using var lib = new Database(true, true);
            // With no matches, an empty drawing is still written to outputPath.
            if (ids.Count > 0)
            {
                source.WblockCloneObjects(ids, lib.BlockTableId, new IdMapping(), DuplicateRecordCloning.Ignore, false);
            }
            lib.SaveAs(outputPath, DwgVersion.AC1027);
            return ids.Count;
        }
    }
}
