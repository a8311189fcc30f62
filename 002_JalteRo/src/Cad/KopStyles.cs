using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using JalteRo.Core.Summary;
using JalteRo.Core.Text;
using JalteRo.Profiles;
using JalteRo.Settings;

namespace JalteRo.Cad;

/// <summary>
/// KOP (letterhead) templates. Each KOP is a block, "KOP &lt;name&gt;": the
/// company data is graphics, the letterhead fields are attributes. The
/// built-in templates ship in Resources/ZalmerelKop.dwg, a user's own templates
/// go into a library drawing under the app data folder; a style is put on
/// a sheet by cloning its block into the drawing.
/// </summary>
public static class KopStyles
{
    const string StampApp = "ZALMEREL_KOPSTYLE";

    /// <summary>Viewport size on a new sheet.</summary>
    const double ViewportWidth = 358.6, ViewportHeight = 296.1;

    /// <summary>Viewport centre on a new sheet.</summary>
    static readonly Point3d ViewportCenter = new(179.3, 148.05, 0);

    /// <summary>Where the drawing name goes on a new sheet.</summary>
    static readonly Point3d DrawingNameAt = new(389.3, 93, 0);

    /// <summary>Folder of the user's KOP library.</summary>
    public static string Folder =>
        Path.Combine(ToolSettings.AppDataFolder, "kop");

    public static string BuiltInLibrary =>
        Path.Combine(Path.GetDirectoryName(typeof(KopStyles).Assembly.Location)!,
            "Resources", "ZalmerelKop.dwg");

    public static string UserLibrary => Path.Combine(Folder, "KopStyles.dwg");

    /// <summary>Logo image files, copied beside the user library.</summary>
    static string ImagesFolder => Path.Combine(Folder, "images");

    /// <summary>All KOP templates: built-in first, then the user's own.</summary>
    public static List<KopStyleInfo> All()
    {
        // The result is built-in first. A user style whose name matches a built-in one, ignoring
        // case, gets no entry of its own.
        List<KopStyleInfo> result = Styles(BuiltInLibrary)
            .Select(s => s with { BuiltIn = true }).ToList();
        // BLANK/EXAMPLE are always offered; a library's own definition wins.
        if (!result.Any(s => s.Name == "BLANK")) result.Insert(0, new KopStyleInfo("BLANK", true));
        if (!result.Any(s => s.Name == "EXAMPLE")) result.Insert(1, new KopStyleInfo("EXAMPLE", true));
        foreach (KopStyleInfo s in Styles(UserLibrary))
            if (!result.Any(b => b.Name.Equals(s.Name, StringComparison.OrdinalIgnoreCase))) result.Add(s);
        return result;
    }

    /// <summary>Built in the tool - no user library KOP may shadow it.</summary>
    public static bool IsBuiltIn(string style) =>
        KopStyleNames.IsBuiltIn(style)
        || Styles(BuiltInLibrary).Any(s =>
            s.Name.Equals(KopStyleNames.Clean(style), StringComparison.OrdinalIgnoreCase));

    static List<KopStyleInfo> Styles(string library)
    {
        List<KopStyleInfo> styles = new();
        if (!File.Exists(library)) return styles;
        using Database temp = new(false, true);
        temp.ReadDwgFile(library, FileOpenMode.OpenForReadAndAllShare, true, "");
        using OpenCloseTransaction tr = temp.TransactionManager.StartOpenCloseTransaction();
        BlockTable bt = (BlockTable)tr.GetObject(temp.BlockTableId, OpenMode.ForRead);
        foreach (ObjectId id in bt)
        {
            BlockTableRecord btr = (BlockTableRecord)tr.GetObject(id, OpenMode.ForRead);
            if (btr.IsLayout || !btr.Name.StartsWith("KOP ", StringComparison.OrdinalIgnoreCase)) continue;
            string name = KopStyleNames.StyleOf(btr.Name);
            // _NEW_ is never listed.
            if (name == "_NEW_") continue; // working placeholder, not a style
            var (savedBy, saved) = ReadStamp(btr);
            styles.Add(new KopStyleInfo(name, false, savedBy, saved));
        }
        // BLANK first, then the rest by name, ignoring case.
        return styles
            .OrderBy(s => s.Name == "BLANK" ? 0 : 1)
            .ThenBy(s => s.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private static (string, DateTime?) ReadStamp(BlockTableRecord btr)
    {
        TypedValue[]? xd = btr.GetXDataForApplication(StampApp)?.AsArray();
        // A stamp needs the app name plus id and time. A shorter buffer, such as the app-only one
        // written for new styles, reads as unstamped.
        if (xd == null || xd.Length < 3) return ("", null);
        string savedBy = xd[1].Value as string ?? "";
        // Round-trip "o" format, read back culture-independently and normalised to UTC. An empty
        // time string gives null.
        DateTime? saved = DateTime.TryParse(xd[2].Value as string,
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.RoundtripKind, out DateTime d)
            ? d.ToUniversalTime() : null;
        return (savedBy, saved);
    }

    private static void WriteStamp(Transaction tr, BlockTableRecord btr, string id, DateTime? saved)
    {
        // The app name must be registered in the drawing before XData can carry it.
        EnsureApp(tr, btr.Database);
        btr.XData = id.Length == 0 ? new ResultBuffer(new TypedValue(1001, StampApp))
            : new ResultBuffer(
                new TypedValue(1001, StampApp),
                new TypedValue(1000, id),
                new TypedValue(1000, saved?.ToString("o",
                    System.Globalization.CultureInfo.InvariantCulture) ?? ""));
    }

    private static void EnsureApp(Transaction tr, Database db)
    {
        RegAppTable regApps = (RegAppTable)tr.GetObject(db.RegAppTableId, OpenMode.ForRead);
        if (regApps.Has(StampApp)) return;
        // The table is upgraded only when the app is missing.
        regApps.UpgradeOpen();
        RegAppTableRecord record = new() { Name = StampApp };
        regApps.Add(record);
        tr.AddNewlyCreatedDBObject(record, true);
    }

    /// <summary>Provenance stamp of a style's block in a drawing. Read-only,
    /// so the drawing isn't dirtied.</summary>
    public static (string SavedBy, DateTime? Saved) StampIn(Database db, string style)
    {
        using OpenCloseTransaction tr = db.TransactionManager.StartOpenCloseTransaction();
        BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
        string block = KopStyleNames.BlockName(style);
        return bt.Has(block)
            ? ReadStamp((BlockTableRecord)tr.GetObject(bt[block], OpenMode.ForRead))
            : ("", null);
    }

    /// <summary>Whether the drawing already carries the KOP block.</summary>
    public static bool HasBlock(Database db, string style)
    {
        using OpenCloseTransaction tr = db.TransactionManager.StartOpenCloseTransaction();
        return ((BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead))
            .Has(KopStyleNames.BlockName(style));
    }

    /// <summary>Copies the style's block into the drawing (user library first,
    /// built-in after; an existing definition is replaced) and returns its id.
    /// EXAMPLE is built when no library carries it.</summary>
    public static ObjectId Ensure(Database db, string style)
    {
        string block = KopStyleNames.BlockName(style);
        // user library first: a KOP saved through the tool overrides the
        // built-in one of the same name
        foreach (string library in new[] { UserLibrary, BuiltInLibrary })
        {
            if (!File.Exists(library)) continue;
            using Database lib = new(false, true);
            lib.ReadDwgFile(library, FileOpenMode.OpenForReadAndAllShare, true, "");
            ObjectId source;
            using (OpenCloseTransaction tr = lib.TransactionManager.StartOpenCloseTransaction())
            {
                BlockTable bt = (BlockTable)tr.GetObject(lib.BlockTableId, OpenMode.ForRead);
                // Leaving the using block disposes the transaction before trying the next library.
                if (!bt.Has(block)) continue;
                source = bt[block];
            }
            ObjectIdCollection ids = new();
            ids.Add(source);
            // Replace overwrites a definition the drawing already has.
            lib.WblockCloneObjects(ids, db.BlockTableId, new IdMapping(),
                DuplicateRecordCloning.Replace, false);
            using OpenCloseTransaction fix = db.TransactionManager.StartOpenCloseTransaction();
            // Cloning doesn't redraw existing inserts; Refresh marks them.
            ObjectId def = ((BlockTable)fix.GetObject(db.BlockTableId, OpenMode.ForRead))[block];
            Refresh(fix, def);
            fix.Commit();
            return def;
        }
        // The built EXAMPLE is used only when neither library carries it.
        if (KopStyleNames.Clean(style) == "EXAMPLE") return BuildExample(db);
        throw new System.InvalidOperationException(L.T(
            $"KOP \"{KopStyleNames.Clean(style)}\" not found on this PC.",
            $"KOP \"{KopStyleNames.Clean(style)}\" tidak ditemukan di PC ini."));
    }

    /// <summary>A block redefined by cloning doesn't redraw the inserts
    /// that reference it. Mark every insert of this definition so its
    /// graphics are rebuilt.</summary>
    private static void Refresh(Transaction tr, ObjectId def)
    {
        BlockTableRecord btr = (BlockTableRecord)tr.GetObject(def, OpenMode.ForRead);
        foreach (ObjectId id in btr.GetBlockReferenceIds(true, false))
            ((BlockReference)tr.GetObject(id, OpenMode.ForWrite)).RecordGraphicsModified(true);
    }

    /// <summary>EXAMPLE KOP when no library carries one: BLANK dressed with
    /// a logo placeholder, sample company lines and name labels.</summary>
    private static ObjectId BuildExample(Database db)
    {
        // Needs BLANK in one of the libraries; otherwise Ensure throws here.
        ObjectId blank = CreateInDrawing(db, "EXAMPLE", "BLANK", null, null);
        using Transaction tr = db.TransactionManager.StartTransaction();
        BlockTableRecord btr = (BlockTableRecord)tr.GetObject(blank, OpenMode.ForWrite);
        LayerTable lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
        // Without a TITLE BLOCK layer the sample graphics go on layer 0.
        string layer = lt.Has("TITLE BLOCK") ? "TITLE BLOCK" : "0";
        void Add(Entity e)
        {
            e.SetDatabaseDefaults(db);
            e.Layer = layer;
            btr.AppendEntity(e);
            tr.AddNewlyCreatedDBObject(e, true);
        }
        void Text(double x, double y, double h, string s, bool middle = false)
        {
            DBText t = new() { TextString = s, Height = h, WidthFactor = 0.8,
                TextStyleId = db.Textstyle, Position = new Point3d(x, y, 0) };
            Add(t);
            if (middle)
            {
                // Justify and AlignmentPoint are set after Add, because AdjustAlignment needs the
                // text in the database.
                t.Justify = AttachmentPoint.MiddleCenter;
                t.AlignmentPoint = new Point3d(x, y, 0);
                t.AdjustAlignment(db);
            }
        }
        // Logo: two circles with a "LOGO" placeholder
        Add(new Circle(new Point3d(369.4, 113.4, 0), Vector3d.ZAxis, 8.2));
        Add(new Circle(new Point3d(369.4, 113.4, 0), Vector3d.ZAxis, 6.6));
        Text(369.4, 113.4, 2.6, "LOGO", middle: true);
        // Sample company lines beside the logo
        Text(379.5, 116.6, 2.4, "PT CONTOH JARINGAN");
        Text(379.5, 112.2, 1.4, "Jl. Contoh No. 1, Kel. Contoh");
        Text(379.5, 109.6, 1.4, "Kota Contoh 00000");
        Text(379.5, 107, 1.4, "Telp. (000) 000 0000");
        // Drafter and reviewer labels
        Text(361, 65.1, 1.5, "NAMA DRAFTER");
        Text(361, 53.5, 1.5, "NAMA PEMERIKSA");
        // Approval table labels
        Text(302.7, 21.6, 1.6, "NAMA PLANNING", middle: true);
        Text(340.1, 21.6, 1.6, "NAMA VENDOR", middle: true);
        Text(302.7, 3.2, 1.6, "NAMA PROJECT", middle: true);
        Text(340.1, 3.2, 1.6, "NAMA OPERATION", middle: true);
        tr.Commit();
        return blank;
    }

    /// <summary>Writes the drawing's own copy of the block into the user
    /// library (overwriting the one with the same name).</summary>
    public static void SaveUser(Database db, string style)
    {
        string block = KopStyleNames.BlockName(style);
        ObjectId def;
        // Stamp this drawing's copy first: the stamp goes into the library with it.
        using (Transaction tr = db.TransactionManager.StartTransaction())
        {
            BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            if (!bt.Has(block))
                throw new System.InvalidOperationException($"No block \"{block}\" in this drawing.");
            def = bt[block];
            BlockTableRecord btr = (BlockTableRecord)tr.GetObject(def, OpenMode.ForWrite);
            // Custom logos: copy each raster image file into the images folder
            // beside the library and re-path its definition there.
            foreach (ObjectId id in btr)
            {
                if (tr.GetObject(id, OpenMode.ForRead) is not RasterImage img || img.ImageDefId.IsNull)
                    continue;
                RasterImageDef idef = (RasterImageDef)tr.GetObject(img.ImageDefId, OpenMode.ForRead);
                // The resolved active path is preferred when it exists; otherwise the stored
                // source path is used.
                string src = idef.ActiveFileName.Length > 0 && File.Exists(idef.ActiveFileName)
                    ? idef.ActiveFileName : idef.SourceFileName;
                if (!File.Exists(src)) continue;
                // An image already in the images folder is skipped, so a file is never copied onto
                // itself.
                if (Path.GetDirectoryName(Path.GetFullPath(src))!.Equals(
                        ImagesFolder, StringComparison.OrdinalIgnoreCase)) continue;
                Directory.CreateDirectory(ImagesFolder);
                string dest = Path.Combine(ImagesFolder, Path.GetFileName(src));
                File.Copy(src, dest, true);
                idef.UpgradeOpen();
                idef.SourceFileName = dest;
            }
            string existing = ReadStamp(btr).Item1;
            // An existing id is kept so a re-saved style keeps its identity; only the first save
            // gets a new 32-hex-digit GUID. The time is renewed on every save.
            WriteStamp(tr, btr, existing.Length > 0 ? existing : Guid.NewGuid().ToString("N"),
                DateTime.UtcNow);
            tr.Commit();
        }
        Directory.CreateDirectory(Folder);
        // Merge into the existing library, or start a new one.
        bool exists = File.Exists(UserLibrary);
        using Database lib = new(!exists, true);
        if (exists)
        {
            lib.ReadDwgFile(UserLibrary, FileOpenMode.OpenForReadAndAllShare, true, "");
            // The whole file is read in and released, so SaveAs can overwrite it.
            lib.CloseInput(true);
        }
        ObjectIdCollection ids = new();
        ids.Add(def);
        // Replace overwrites a library block of the same name.
        db.WblockCloneObjects(ids, lib.BlockTableId, new IdMapping(),
            DuplicateRecordCloning.Replace, false);
        lib.SaveAs(UserLibrary, DwgVersion.AC1027);
    }

    /// <summary>Writes a BLANK KOP derived from the layout's KOP into
    /// <paramref name="output"/>: logos and company text are left out, as is
    /// anything far off the sheet.</summary>
    public static string BuildBlank(Database db, string layout, ToolProfile p, string output)
    {
        ObjectIdCollection keep = new();
        int skippedLetterhead = 0, strayed = 0;
        Point3d basePoint;
        using (OpenCloseTransaction tr = db.TransactionManager.StartOpenCloseTransaction())
        {
            ObjectId spaceId = SummaryLayout.Space(tr, db, layout)
                ?? throw new System.InvalidOperationException($"No layout \"{layout}\".");
            BlockReference kop = KopLayout.FindKop(tr, spaceId, p, OpenMode.ForRead)
                ?? throw new System.InvalidOperationException($"No KOP block ({p.KopBlock}) on \"{layout}\".");
            BlockTableRecord btr = (BlockTableRecord)tr.GetObject(kop.BlockTableRecord, OpenMode.ForRead);
            basePoint = btr.Origin;
            foreach (ObjectId id in btr)
            {
                Entity e = (Entity)tr.GetObject(id, OpenMode.ForRead);
                // Logos, whether OLE or raster, are counted as letterhead and left out.
                if (e is Ole2Frame or RasterImage)
                {
                    skippedLetterhead++;
                    continue;
                }
                // Company text inside the company zone goes.
                bool companyText = e is DBText or MText;
                Extents3d? en = companyText ? KopLayout.Extents(e) : null;
                // Company text is dropped when its box starts at most 1 left of the zone, more
                // than 0.5 above its bottom, and ends at most 1 above its top. With a zone bottom
                // of 100, text starting at 100.3 stays.
                if (en is { } textExtents && textExtents.MinPoint.X >= KopLayout.CompanyZone.MinPoint.X - 1
                    && textExtents.MinPoint.Y > KopLayout.CompanyZone.MinPoint.Y + 0.5
                    && textExtents.MaxPoint.Y <= KopLayout.CompanyZone.MaxPoint.Y + 1)
                {
                    skippedLetterhead++;
                    continue;
                }
                // Attribute fields always stay; anything else well outside the
                // sheet - leftovers of a bigger template - is left out
                if (e is not AttributeDefinition)
                {
                    Extents3d? box = KopLayout.Extents(e);
                    // Outside -20..440 in X or -20..320 in Y counts as stray. Entities without
                    // extents are kept.
                    if (box is { } en2 && (en2.MaxPoint.X < -20 || en2.MinPoint.X > 440
                        || en2.MaxPoint.Y < -20 || en2.MinPoint.Y > 320))
                    {
                        strayed++;
                        continue;
                    }
                }
                keep.Add(id);
            }
        }
        using Database bdb = new(true, true);
        ObjectId newId;
        using (Transaction tr = bdb.TransactionManager.StartTransaction())
        {
            BlockTable bt = (BlockTable)tr.GetObject(bdb.BlockTableId, OpenMode.ForWrite);
            BlockTableRecord btr = new()
            {
                Name = KopStyleNames.BlockName("BLANK"),
                Origin = basePoint
            };
            newId = bt.Add(btr);
            tr.AddNewlyCreatedDBObject(btr, true);
            tr.Commit();
        }
        // The kept entities are cloned into the new drawing's BLANK block. Ignore leaves symbol
        // table entries that are already there unchanged.
        db.WblockCloneObjects(keep, newId, new IdMapping(), DuplicateRecordCloning.Ignore, false);
        bdb.SaveAs(output, DwgVersion.AC1027);
        return $"KOP BLANK: {keep.Count} object(s), {skippedLetterhead} logo / company item(s) and {strayed} stray object(s) left out -> {output}";
    }

    /// <summary>Removes a style from the user library.</summary>
    public static void DeleteUser(string style)
    {
        if (!File.Exists(UserLibrary)) return;
        string block = KopStyleNames.BlockName(style);
        using Database lib = new(false, true);
        lib.ReadDwgFile(UserLibrary, FileOpenMode.OpenForReadAndAllShare, true, "");
        lib.CloseInput(true); // read it all in, so the file can be overwritten
        using (Transaction tr = lib.TransactionManager.StartTransaction())
        {
            BlockTable bt = (BlockTable)tr.GetObject(lib.BlockTableId, OpenMode.ForRead);
            // Returning without Commit leaves the library untouched and unsaved.
            if (!bt.Has(block)) return;
            tr.GetObject(bt[block], OpenMode.ForWrite).Erase();
            tr.Commit();
        }
        lib.SaveAs(UserLibrary, DwgVersion.AC1027);
    }

    /// <summary>Renames a user library KOP (not a built-in one); throws when
    /// the new name is already taken. With a drawing, also renames the block
    /// there.</summary>
    public static void RenameUser(string oldStyle, string newStyle, Database? db)
    {
        if (IsBuiltIn(oldStyle))
            throw new System.InvalidOperationException(L.T(
                "A built-in KOP can't be renamed.", "KOP bawaan tidak bisa diganti namanya."));
        string oldBlock = KopStyleNames.BlockName(oldStyle);
        string newBlock = KopStyleNames.BlockName(newStyle);
        // Identical block names mean there is nothing to rename.
        if (oldBlock == newBlock) return;
        if (File.Exists(UserLibrary))
        {
            using Database lib = new(false, true);
            lib.ReadDwgFile(UserLibrary, FileOpenMode.OpenForReadAndAllShare, true, "");
            lib.CloseInput(true);
            bool changed = false;
            using (Transaction tr = lib.TransactionManager.StartTransaction())
            {
                BlockTable bt = (BlockTable)tr.GetObject(lib.BlockTableId, OpenMode.ForRead);
                // The throw leaves the transaction uncommitted, so nothing is renamed.
                if (bt.Has(newBlock))
                    throw new System.InvalidOperationException(L.T(
                        $"There is already a KOP \"{KopStyleNames.Clean(newStyle)}\".",
                        $"Sudah ada KOP \"{KopStyleNames.Clean(newStyle)}\"."));
                if (bt.Has(oldBlock))
                {
                    ((BlockTableRecord)tr.GetObject(bt[oldBlock], OpenMode.ForWrite))
                        .Name = newBlock;
                    changed = true;
                }
                tr.Commit();
            }
            // The library file is rewritten only when a block was actually renamed.
            if (changed) lib.SaveAs(UserLibrary, DwgVersion.AC1027);
        }
        // The drawing is renamed even when the library had no such block.
        if (db != null) RenameInDrawing(db, oldStyle, newStyle);
    }

    /// <summary>Renames a style's block in the current drawing (no-op when
    /// it isn't there, or changes nothing).</summary>
    public static void RenameInDrawing(Database db, string oldStyle, string newStyle)
    {
        using Transaction tr = db.TransactionManager.StartTransaction();
        BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
        string oldBlock = KopStyleNames.BlockName(oldStyle);
        string newBlock = KopStyleNames.BlockName(newStyle);
        if (oldBlock == newBlock || !bt.Has(oldBlock)) return;
        if (bt.Has(newBlock))
            throw new System.InvalidOperationException(L.T(
                $"This drawing already has a block \"{newBlock}\".", $"Drawing ini sudah punya blok \"{newBlock}\"."));
        ((BlockTableRecord)tr.GetObject(bt[oldBlock], OpenMode.ForWrite)).Name = newBlock;
        tr.Commit();
    }

    /// <summary>Erases a style's block from the current drawing unless an
    /// insert still uses it.</summary>
    public static void RemoveFromDrawing(Database db, string style)
    {
        using Transaction tr = db.TransactionManager.StartTransaction();
        BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
        string block = KopStyleNames.BlockName(style);
        if (!bt.Has(block)) return;
        BlockTableRecord btr = (BlockTableRecord)tr.GetObject(bt[block], OpenMode.ForWrite);
        // Returning without Commit leaves the block in place.
        if (btr.GetBlockReferenceIds(true, false).Count > 0) return; // in use
        btr.Erase();
        tr.Commit();
    }

    /// <summary>Makes a new KOP <paramref name="newStyle"/> in this drawing
    /// from the <paramref name="baseStyle"/> block. When a layout is given,
    /// copies that sheet's own KOP instead, together with the vendor items on
    /// the sheet. An existing block of the new name is emptied and refilled.</summary>
    public static ObjectId CreateInDrawing(Database db, string newStyle, string? baseStyle,
        string? fromLayout = null, ToolProfile? p = null)
    {
        // Ensure must run before this transaction starts. With a layout, baseId is replaced by
        // that sheet's own KOP definition.
        ObjectId baseId = baseStyle != null ? Ensure(db, baseStyle) : ObjectId.Null;
        using Transaction tr = db.TransactionManager.StartTransaction();
        BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForWrite);
        string newBlock = KopStyleNames.BlockName(newStyle);
        BlockReference? source = null;
        ObjectId sourceSpace = ObjectId.Null;
        if (fromLayout != null && p != null)
        {
            sourceSpace = SummaryLayout.Space(tr, db, fromLayout)
                ?? throw new System.InvalidOperationException($"No layout \"{fromLayout}\".");
            BlockReference kop = KopLayout.FindKop(tr, sourceSpace, p, OpenMode.ForRead)
                ?? throw new System.InvalidOperationException(L.T(
                    $"No KOP block ({p.KopBlock}) on layout \"{fromLayout}\".",
                    $"Tidak ada blok KOP ({p.KopBlock}) di layout \"{fromLayout}\"."));
            source = kop;
            baseId = kop.BlockTableRecord;
        }
        ObjectId newId;
        if (bt.Has(newBlock))
        {
            newId = bt[newBlock];
            // Refilling the base block itself would erase the very entities about to be copied.
            if (newId == baseId)
                throw new System.InvalidOperationException(L.T(
                    $"The KOP on the layout is already \"{KopStyleNames.Clean(newStyle)}\".",
                    $"KOP di layout sudah \"{KopStyleNames.Clean(newStyle)}\"."));
            // The block is emptied rather than recreated, so its id, and every insert already
            // using it, stay the same.
            foreach (ObjectId id in (BlockTableRecord)tr.GetObject(newId, OpenMode.ForRead))
                tr.GetObject(id, OpenMode.ForWrite).Erase();
        }
        else
        {
            BlockTableRecord createdBtr = new() { Name = newBlock };
            newId = bt.Add(createdBtr);
            tr.AddNewlyCreatedDBObject(createdBtr, true);
        }
        BlockTableRecord baseBlock = (BlockTableRecord)tr.GetObject(baseId, OpenMode.ForRead);
        BlockTableRecord target = (BlockTableRecord)tr.GetObject(newId, OpenMode.ForWrite);
        target.Origin = baseBlock.Origin;
        // a new style starts unstamped - it must not carry the source's provenance
        WriteStamp(tr, target, "", null);
        ObjectIdCollection kids = new();
        foreach (ObjectId child in baseBlock)
            kids.Add(child);
        // DeepCloneObjects is skipped for an empty block, which is left with no entities.
        if (kids.Count > 0) db.DeepCloneObjects(kids, newId, new IdMapping(), false);
        // Vendor items on the sheet go into the new block, moved into block coordinates.
        if (source != null && p != null)
        {
            ObjectIdCollection logos = new();
            foreach (var (vid, _, _) in KopLayout.VendorPaperItems(tr, sourceSpace, source, p))
                logos.Add(vid);
            if (logos.Count > 0)
            {
                IdMapping map = new();
                db.DeepCloneObjects(logos, newId, map, false);
                // Vendor items are in paper coordinates; the inverse block transform maps them
                // into the new block's coordinates.
                Matrix3d back = source.BlockTransform.Inverse();
                foreach (IdPair pair in map)
                    if (pair.IsCloned && pair.IsPrimary
                        && tr.GetObject(pair.Value, OpenMode.ForWrite) is Entity copy)
                        KopLayout.Move(copy, back);
            }
        }
        tr.Commit();
        return newId;
    }

    /// <summary>Makes the layouts' sheets use <paramref name="style"/>, filling
    /// the new block's attributes from the old sheet's KOP. Returns a message
    /// with how many sheets were changed.</summary>
    public static string Apply(Database db, string style, IReadOnlyList<string> layouts, ToolProfile p)
    {
        // Ensure runs before the transaction because it clones and opens its own transactions on
        // this database.
        ObjectId proto = Ensure(db, style);
        int changed = 0, same = 0;
        using (Transaction tr = db.TransactionManager.StartTransaction())
        {
            foreach (string name in layouts)
            {
                ObjectId? spaceId = SummaryLayout.Space(tr, db, name);
                if (spaceId == null) continue;
                BlockReference? kop = KopLayout.FindKop(tr, spaceId.Value, p, OpenMode.ForRead);
                if (kop == null) continue;
                // Ensure replaced the definition in place, so a sheet already on this style needs
                // no new insert.
                if (kop.BlockTableRecord == proto)
                {
                    same++; // already on this style - Ensure refreshed its definition
                    continue;
                }
                // The old sheet's vendor items go before the new KOP is inserted.
                foreach (var (vid, _, _) in KopLayout.VendorPaperItems(tr, spaceId.Value, kop, p))
                    tr.GetObject(vid, OpenMode.ForWrite).Erase(); // old vendor items

                // The sheet's own fields, matched by attribute tag
                Dictionary<string, Queue<string>> values = CadUtil.AttributeIds(kop)
                    .Select(id => (AttributeReference)tr.GetObject(id, OpenMode.ForRead))
                    .GroupBy(a => a.Tag.Trim().ToUpperInvariant())
                    .ToDictionary(g => g.Key, g =>
                        new Queue<string>(g.Select(a => a.TextString)));
                BlockTableRecord space = (BlockTableRecord)tr.GetObject(spaceId.Value, OpenMode.ForWrite);
                BlockReference fresh = Insert(tr, space, proto, kop.Position,
                    kop.Layer, kop.ScaleFactors, kop.Rotation);
                foreach (ObjectId id in CadUtil.AttributeIds(fresh))
                {
                    AttributeReference att = (AttributeReference)tr.GetObject(id, OpenMode.ForWrite);
                    if (values.TryGetValue(att.Tag.Trim().ToUpperInvariant(), out Queue<string>? q) && q.Count > 0)
                    {
                        att.TextString = q.Dequeue();
                        // Text with a non-default justification is only repositioned after
                        // AdjustAlignment.
                        if (!att.IsDefaultAlignment) att.AdjustAlignment(db);
                    }
                    // remaining fields stay at the style's own template values
                }
                kop.UpgradeOpen();
                kop.Erase();
                changed++;
            }
            tr.Commit();
        }
        string cleanStyle = KopStyleNames.Clean(style);
        return same > 0 && changed == 0
            ? L.T($"KOP {cleanStyle}: the sheets already use it (updated to the saved one).",
                  $"KOP {cleanStyle}: sheet sudah memakainya (diperbarui ke yang tersimpan).")
            : L.T($"KOP {cleanStyle} put on {changed} sheet(s) (fields kept).",
                  $"KOP {cleanStyle} dipasang di {changed} sheet (isian tetap).");
    }

    private static BlockReference Insert(Transaction tr, BlockTableRecord space,
        ObjectId def, Point3d at, string layer, Scale3d scale, double rotation)
    {
        BlockReference br = new(at, def) { Layer = layer, ScaleFactors = scale, Rotation = rotation };
        space.AppendEntity(br);
        tr.AddNewlyCreatedDBObject(br, true);
        foreach (ObjectId id in (BlockTableRecord)tr.GetObject(def, OpenMode.ForRead))
        {
            // Constant attributes are drawn from the definition itself and get no reference.
            if (tr.GetObject(id, OpenMode.ForRead) is not AttributeDefinition ad || ad.Constant) continue;
            AttributeReference att = new();
            // Places the attribute by the insert's transform, so position, scale and rotation
            // follow the block reference.
            att.SetAttributeFromBlock(ad, br.BlockTransform);
            att.TextString = ad.TextString; // the definition's default value
            br.AttributeCollection.AppendAttribute(att);
            tr.AddNewlyCreatedDBObject(att, true);
        }
        return br;
    }

    /// <summary>Makes a layout from the master: template, one viewport, KOP.</summary>
    public static string CreateSheet(Database db, string layoutName, string style,
        ToolProfile p, string title, string address, IReadOnlyList<SummaryRow>? rows = null)
    {
        ObjectId kopId = Ensure(db, style);
        LayoutManager lm = LayoutManager.Current;
        ObjectId layoutId = lm.CreateLayout(layoutName);
        // Making the new layout current comes before the transaction, so that its paper space and
        // viewports exist when they are counted.
        lm.CurrentLayout = layoutName;
        string note = "";
        using (Transaction tr = db.TransactionManager.StartTransaction())
        {
            Layout layout = (Layout)tr.GetObject(layoutId, OpenMode.ForWrite);
            // A page setup failure doesn't stop the sheet; its message is returned as the note.
            try { PdfPlotter.SetupSheet(layout, p); }
            catch (System.Exception e) { note = L.T($"page setup not set ({e.Message}) - KJTPLOT still plots the KOP on A3.", $"page setup tidak diatur ({e.Message}) - KJTPLOT tetap mem-plot KOP di A3."); }
            BlockTableRecord space = (BlockTableRecord)tr.GetObject(layout.BlockTableRecordId, OpenMode.ForWrite);
            // Remove the layout's extra viewports
            List<ObjectId> vports = space.Cast<ObjectId>()
                .Where(id => id.ObjectClass.DxfName == "VIEWPORT").ToList();
            // Entries from the third on are erased. The first is kept and the second is reused as
            // the drawing viewport below.
            foreach (ObjectId id in vports.Skip(2))
            {
                Viewport v = (Viewport)tr.GetObject(id, OpenMode.ForWrite);
                v.On = false;
                v.Erase();
            }
            Insert(tr, space, kopId, Point3d.Origin, "0", new Scale3d(1.0), 0);
            // Index 1 is the second viewport of the layout, kept above as the drawing viewport.
            if (vports.Count > 1)
            {
                Viewport v = (Viewport)tr.GetObject(vports[1], OpenMode.ForWrite);
                v.CenterPoint = ViewportCenter;
                v.Width = ViewportWidth;
                v.Height = ViewportHeight;
            }
            else // no drawing viewport yet: add one
            {
                Viewport v = new() { CenterPoint = ViewportCenter,
                    Width = ViewportWidth, Height = ViewportHeight };
                space.AppendEntity(v);
                tr.AddNewlyCreatedDBObject(v, true);
                // On is set only after the viewport is in the database; the API doesn't accept it
                // on a non-resident viewport.
                v.On = true;
            }
            SummaryLayout.DrawTemplate(tr, db, space.ObjectId,
                Point3d.Origin, p, title, address, rows);
            // Drawing name, then a frame fitted to it
            DBText nameText = new() { TextString = title, Height = 2.5,
                Layer = "0", TextStyleId = db.Textstyle,
                Justify = AttachmentPoint.MiddleCenter,
                Position = DrawingNameAt, AlignmentPoint = DrawingNameAt };
            space.AppendEntity(nameText);
            tr.AddNewlyCreatedDBObject(nameText, true);
            // AdjustAlignment needs the text in a database, so it comes after AppendEntity, and
            // before FitName measures the text.
            nameText.AdjustAlignment(db);
            KopLayout.FitName(tr, space.ObjectId, p, nameText);
            tr.Commit();
            return note;
        }
    }

    /// <summary>Fingerprint of a style's block in the drawing: entity count
    /// and a hash over each entity's type, layer, extents and text. Empty
    /// when the drawing doesn't carry the block.</summary>
    public static string Signature(Database db, string style)
    {
        using OpenCloseTransaction tr = db.TransactionManager.StartOpenCloseTransaction();
        BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
        string block = KopStyleNames.BlockName(style);
        if (!bt.Has(block)) return "";
        List<string> lines = new();
        foreach (ObjectId id in (BlockTableRecord)tr.GetObject(bt[block], OpenMode.ForRead))
        {
            if (tr.GetObject(id, OpenMode.ForRead) is not Entity e) continue;
            Extents3d? en = KopLayout.Extents(e);
            // Extents rounded to two decimals, so moves below about 0.005 leave the hash
            // unchanged. Entities without extents contribute "-".
            string bounds = en == null ? "-"
                : $"{en.Value.MinPoint.X:0.##},{en.Value.MinPoint.Y:0.##},{en.Value.MaxPoint.X:0.##},{en.Value.MaxPoint.Y:0.##}";
            string txt = e is DBText dt ? dt.TextString : e is MText mt ? mt.Contents : e is BlockReference br ? br.Name : "";
            lines.Add($"{e.GetType().Name}|{e.Layer}|{bounds}|{txt}");
        }
        // Ordinal sort makes the fingerprint independent of the order entities sit in the block,
        // so a redrawn but identical KOP hashes the same.
        lines.Sort(StringComparer.Ordinal);
        // FNV-1a offset basis. Changing it or the prime changes every stored fingerprint.
        ulong h = 1469598103934665603;
        // 64-bit FNV-1a over UTF-16 chars: XOR in the char, then multiply by the FNV prime. The
        // product is meant to wrap modulo 2^64, so this must stay unchecked arithmetic. The result
        // is formatted as hex after the count, e.g. "12:" followed by up to 16 hex digits.
        foreach (char c in string.Join("\n", lines)) h = (h ^ c) * 1099511628211;
        return $"{lines.Count}:{h:x}";
    }

    /// <summary>Preview of every library style, keyed by style name: built-in
    /// first, the user library overriding it. Unreadable files just
    /// contribute nothing.</summary>
    public static Dictionary<string, KopPreview> Previews()
    {
        // Keys ignore case. The user library is read after the built-in one, so its previews
        // overwrite.
        Dictionary<string, KopPreview> result = new(StringComparer.OrdinalIgnoreCase);
        foreach (string library in new[] { BuiltInLibrary, UserLibrary })
        {
            if (!File.Exists(library)) continue;
            try
            {
                using Database lib = new(false, true);
                lib.ReadDwgFile(library, FileOpenMode.OpenForReadAndAllShare, true, "");
                using OpenCloseTransaction tr = lib.TransactionManager.StartOpenCloseTransaction();
                foreach (ObjectId id in (BlockTable)tr.GetObject(lib.BlockTableId, OpenMode.ForRead))
                {
                    BlockTableRecord btr = (BlockTableRecord)tr.GetObject(id, OpenMode.ForRead);
                    if (btr.IsLayout || !btr.Name.StartsWith("KOP ", StringComparison.OrdinalIgnoreCase)) continue;
                    result[KopStyleNames.StyleOf(btr.Name)] = Picture(tr, btr);
                }
            }
            catch (System.Exception) { }
        }
        // No library EXAMPLE: build one in a scratch database for its picture.
        if (!result.ContainsKey("EXAMPLE"))
            try
            {
                using Database scratch = new(true, true);
                BuildExample(scratch);
                KopPreview? pv = Preview(scratch, "EXAMPLE");
                if (pv != null) result["EXAMPLE"] = pv;
            }
            catch (System.Exception) { }
        return result;
    }

    /// <summary>Preview of <paramref name="style"/>'s KOP block in the drawing.
    /// Null when the drawing doesn't carry the block.</summary>
    public static KopPreview? Preview(Database db, string style)
    {
        try
        {
            using OpenCloseTransaction tr = db.TransactionManager.StartOpenCloseTransaction();
            BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            string block = KopStyleNames.BlockName(style);
            return bt.Has(block) ? Picture(tr, (BlockTableRecord)tr.GetObject(bt[block], OpenMode.ForRead)) : null;
        }
        catch (System.Exception) { return null; }
    }

    private static KopPreview Picture(Transaction tr, BlockTableRecord btr)
    {
        KopPreview pv = new();
        // block origin at the preview's origin
        Collect(tr, btr, Matrix3d.Displacement(Point3d.Origin - btr.Origin), pv, 0);
        return pv;
    }

    /// <summary>Outlines and text boxes of a block - nested blocks entered
    /// (depth-limited against loops), their visible attributes boxed too.</summary>
    private static void Collect(Transaction tr, BlockTableRecord btr,
        Matrix3d xf, KopPreview pv, int depth)
    {
        foreach (ObjectId id in btr)
        {
            try
            {
                if (tr.GetObject(id, OpenMode.ForRead) is not Entity e || !e.Visible) continue;
                if (e is AttributeDefinition ad)
                {
                    if (ad.Invisible) continue;
                    Box(pv, e, xf);
                    continue;
                }
                if (e is DBText or MText or Ole2Frame or RasterImage)
                {
                    Box(pv, e, xf);
                    continue;
                }
                if (e is BlockReference br)
                {
                    // the nested block's content, then the insert's attributes
                    if (depth < 4
                        && tr.GetObject(br.BlockTableRecord, OpenMode.ForRead) is BlockTableRecord child)
                        Collect(tr, child, xf * br.BlockTransform, pv, depth + 1);
                    foreach (ObjectId aid in CadUtil.AttributeIds(br))
                    {
                        if (tr.GetObject(aid, OpenMode.ForRead) is not AttributeReference att || att.Invisible)
                            continue;
                        // Attribute references already sit in the parent's coordinates, so only xf
                        // applies, not the insert's transform.
                        Box(pv, att, xf);
                    }
                    continue;
                }
                if (e is Polyline pl)
                {
                    List<(double X, double Y)> pts = new();
                    // An open polyline of n vertices has n-1 segments; a closed one has n.
                    int steps = pl.Closed ? pl.NumberOfVertices : pl.NumberOfVertices - 1;
                    for (int j = 0; j < steps; j++)
                    {
                        // A straight segment adds its start vertex. A bulged one is sampled at 8
                        // points along its parameter, e.g. 2, 2.125 … 2.875.
                        if (pl.GetBulgeAt(j) == 0) Add(pts, pl.GetPoint3dAt(j), xf);
                        else
                            for (int k = 0; k < 8; k++)
                                Add(pts, pl.GetPointAtParameter(j + k / 8.0), xf);
                    }
                    // This adds the end point, or repeats the first vertex to close the outline.
                    Add(pts, pl.Closed ? pl.GetPoint3dAt(0) : pl.GetPoint3dAt(pl.NumberOfVertices - 1), xf);
                    pv.AddLine(pts);
                    continue;
                }
                if (e is Line ln)
                {
                    pv.AddLine(new List<(double, double)> { P(ln.StartPoint, xf), P(ln.EndPoint, xf) });
                    continue;
                }
                // Rays and xlines are infinite and are left out. Other curves get 25 points, 24
                // equal steps from start to end parameter.
                if (e is Curve cv and not Ray and not Xline)
                {
                    List<(double X, double Y)> pts = new();
                    double from = cv.StartParam, to = cv.EndParam;
                    for (int j = 0; j <= 24; j++)
                        Add(pts, cv.GetPointAtParameter(from + (to - from) * j / 24.0), xf);
                    pv.AddLine(pts);
                }
            }
            catch (System.Exception) { } // one odd entity never fails the picture
        }
    }

    private static (double X, double Y) P(Point3d p, Matrix3d xf)
    {
        Point3d t = p.TransformBy(xf);
        return (t.X, t.Y);
    }

    private static void Add(List<(double X, double Y)> pts, Point3d p, Matrix3d xf) => pts.Add(P(p, xf));

    private static void Box(KopPreview pv, Entity e, Matrix3d xf)
    {
        // An entity without extents gets no box.
        if (KopLayout.Extents(e) is not Extents3d en) return;
        Point3d a = en.MinPoint.TransformBy(xf), b = en.MaxPoint.TransformBy(xf);
        // Corners are re-sorted after transforming, since a rotated or mirrored insert can swap
        // them.
        pv.AddBox(System.Math.Min(a.X, b.X), System.Math.Min(a.Y, b.Y),
            System.Math.Max(a.X, b.X), System.Math.Max(a.Y, b.Y));
    }
}
