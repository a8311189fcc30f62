using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using JalteRo.Cad;
using JalteRo.Core;
using JalteRo.Core.Annotation;
using JalteRo.Core.Export;
using JalteRo.Core.Geo;
using JalteRo.Core.Text;
using JalteRo.Export;
using JalteRo.Profiles;
using System.Text.RegularExpressions;


namespace JalteRo.Tools;


/// <summary>
/// BALIKPAPAN: SF cable annotation - a copy of the design, TO THE RIGHT, with the poles as block
/// art, the span lengths, the FDT and closure information boxes and the COIL blocks.
/// </summary>
public partial class AnnotateCommands
{
    internal static void AnnotateSf(CommandScope scope, List<ObjectId> selection)
    {
        Document doc = scope.Document;
        Database db = doc.Database;
        Editor ed = scope.Editor;

        ExportRun run = ExportService.Read(doc, ExportMode.SF, null, selection, true);
        ToolProfile p = run.Profile;
        DrawingData data = run.Data;
        ExportModel model = run.Model;

        // ONE copy per drawing - a copy of a copy is refused, the annotation is made from the
        // master drawing only.
        if (DesignCopies.Detect(data.Poles.Select(x => (x.Text, x.Point))) is { } copied)
        {
            scope.Write(DesignCopies.Message(copied, "pole labels")
                        + L.T(" - the annotation copy is made from the MASTER only.",
                              " - salinan anotasi dibuat dari MASTER saja."));
            return;
        }

        // Symbols without an insertion point are ignored, and only cables with at least one
        // segment are kept.
        List<ExportEntity> fdtEntities = model.Entities
            .Where(e => e.Type is "FDT" && e.Point is not null).ToList();
        List<ExportEntity> joint = model.Entities
            .Where(e => e.Type is "JC" && e.Point is not null).ToList();
        List<ExportEntity> slack = model.Entities
            .Where(e => e.Type is "SLACK" && e.Point is not null).ToList();
        List<ExportEntity> design = model.Entities
            .Where(e => e.Type is "CABLE" && e.Vertices.Count > 1).ToList();
        List<FdtBlock> fdts = DwgReader.Read(db, p, null, ExportMode.SF).Fdts;

        // BALIKPAPAN: the same FDT id on a second FDT block further away than the copy distance
        // means the SF annotation copy is already there, so the command stops and points at it.
        foreach (ExportEntity f in fdtEntities)
        {
            // A block with the same id within CopyMinDistance is this FDT itself. Only one farther
            // away counts, and the nearest such block is reported.
            FdtBlock? twin = fdts
                .Where(x => x.ShownId.Trim() == f.Text.Trim()
                            && Planar.Distance(x.Point, f.Point!.Value) > CopyMinDistance)
                .MinBy(x => Planar.Distance(x.Point, f.Point!.Value));
            if (twin is null)
                continue;

            scope.Write(L.T(
                            $"FDT {f.Text} is on two FDT blocks {Planar.Distance(twin.Point, f.Point!.Value):0} m apart, at ({f.Point!.Value.X:0.0}, {f.Point!.Value.Y:0.0}) and ",
                            $"FDT {f.Text} ada di dua blok FDT berjarak {Planar.Distance(twin.Point, f.Point!.Value):0} m, " +
                            $"di ({f.Point!.Value.X:0.0}, {f.Point!.Value.Y:0.0}) dan ")
                        + L.T($"({twin.Point.X:0.0}, {twin.Point.Y:0.0}) - the SF annotation copy is already there, left alone. ",
                              $"({twin.Point.X:0.0}, {twin.Point.Y:0.0}) - salinan anotasi SF sudah ada, dibiarkan. ")
                        + L.T("Want a new copy? Delete the old copy first.",
                              "Mau salinan baru? Hapus salinan lama dulu."));
            return;
        }

        // BALIKPAPAN: the real homepass and FAT port count per FDT, read from the DS drawing.
        // Cancel or "-" leaves them "-".
        Dictionary<string, (int Hp, int Fat)> ds = DsCounts(scope, ed, doc.Name, p, fdtEntities);

        // BALIKPAPAN: the copied region is the closed outline - one already drawn is reused,
        // else it is drawn around the design and the user confirms before anything is copied.
        ObjectId outline = SfOutline(db);
        List<XY> ring;
        if (outline.IsNull)
        {
            ring = AnnotationPlan.Region(
                design.Select(c => (IReadOnlyList<XY>)c.Vertices)
                    .Concat(model.Entities
                        .Where(e => e.Type is "POLE" or "FDT" or "JC" or "SLACK" && e.Point is not null)
                        .Select(e => (IReadOnlyList<XY>)new List<XY> { e.Point!.Value })),
                Array.Empty<IReadOnlyList<XY>>(),
                p.AnnotationMargin);
            // Fewer than three points cannot enclose an area, which means nothing was found to
            // copy.
            if (ring.Count < 3)
            {
                scope.Write(L.T("Nothing to copy (no cable, pole or FDT in the selection).",
                                "Tidak ada yang disalin (tidak ada kabel, tiang atau FDT di pilihan)."));
                return;
            }

            // Tagged SfArea, which is what SfOutline looks for, so the next run reuses this
            // outline instead of drawing a new one.
            outline = DrawOutline(db, p, ring, SfArea, 0);
            scope.Write(L.T("Outline of the SF region drawn on layer \"" + p.AnnotationLayer + "\" (everything inside is copied). ",
                            "Garis batas region SF digambar di layer \"" + p.AnnotationLayer + "\" (semua di dalamnya disalin). ")
                        + L.T("To change it, answer No, move its grips and run KJTANNOTATE again.",
                              "Untuk mengubahnya, jawab No, geser grip-nya lalu jalankan KJTANNOTATE lagi."));
            PromptResult go = ed.GetKeywords(new PromptKeywordOptions(
                L.T("\nMake the annotation copy now [Yes/No] <Yes>: ",
                    "\nBuat salinan anotasi sekarang [Yes/No] <Yes>: "), "Yes No") { AllowNone = true });
            CommandScope.Check(go.Status);
            // AllowNone lets Enter through as the default Yes; only an explicit No stops here.
            if (go.Status == PromptStatus.OK && go.StringResult == "No")
                return;
        }

        // Extents are refreshed first so Extmax includes an outline drawn a moment ago and any
        // earlier copy; a stale Extmax could put this copy on top of existing work.
        db.UpdateExt(true);
        // The ring is re-read from the outline entity itself, so a reused outline whose grips were
        // moved is copied by its current shape, not by the computed region.
        ring = Ring(db, outline);

        // The copy's left edge lands AnnotationGap to the right of everything already drawn. For
        // example, with Extmax.X = 5000, a gap of 200 and an outline whose leftmost X is 1000, dx
        // = 5000 + 200 - 1000 = 4200, so the copy starts at X = 5200.
        double dx = db.Extmax.X + p.AnnotationGap - ring.Min(v => v.X);
        Matrix3d moveRight = Matrix3d.Displacement(new Vector3d(dx, 0, 0));

        // BALIKPAPAN: everything inside the outline is copied, except what is on the arrow layer
        // and the annotation layer.
        ObjectIdCollection everything = new();
        using (OpenCloseTransaction trx = db.TransactionManager.StartOpenCloseTransaction())
            foreach (ObjectId id in AreaInput.ObjectsIn(db, ring, outline))
            {
                string layer = ((Entity)trx.GetObject(id, OpenMode.ForRead)).Layer;
                // Layer names are matched as wildcard patterns, so either profile setting can
                // cover several layers.
                if (!Wildcard.IsMatch(layer, p.ArrowLayer)
                    && !Wildcard.IsMatch(layer, p.AnnotationLayer))
                    everything.Add(id);
            }

        List<ObjectId> lines = new();
        int items = CloneMoved(db, p, everything, moveRight, out List<ObjectId> denah, lines, null);

        // The outline of the copied region is copied too, marked as the copy's outline.
        ObjectId outlineCopy = CopyOutline(db, outline, 0, moveRight, SfCopy);

        // The copied DENAH lines are trimmed at the copied outline.
        int cut = Trim(db, denah, outlineCopy);
        scope.Write(L.T($"SF: {items} object(s) copied {dx:0} m to the right, {cut} DENAH line(s) trimmed at the outline.",
                        $"SF: {items} objek disalin {dx:0} m ke kanan, {cut} garis DENAH dipotong di garis batas."));

        // BALIKPAPAN: the copy is then cleaned up in place - pole blocks replaced, pole texts
        // placed below their pole, FDTs moved above their pole - scoped to the copied outline, so
        // the original drawing is never touched.
        CleanupSteps steps = new()
        {
            ReplacePoles = true, PlacePoleText = true, MoveFats = false, MoveFdts = true,
            LabelsBelowPole = true
        };
        // Ensure returns the blocks it could not supply. A missing COIL block only drops the COIL
        // info, while any other missing block skips its cleanup step.
        foreach (string missing in ZalmerelBlockLibrary.Ensure(
                     db, CleanupEngine.RequiredBlocks(p, steps).Append(p.SfCoilBlock), null, scope.Write))
            scope.Write(L.T($"Block '{missing}' is not in this drawing or the block library - ",
                            $"Blok '{missing}' tidak ada di drawing ini atau di library blok - ")
                        + (missing == p.SfCoilBlock
                            ? L.T("no COIL info.", "tanpa info COIL.")
                            : L.T("that step is skipped.", "langkah itu dilewati.")));
        CleanupReport done;
        using (Transaction tr = db.TransactionManager.StartTransaction())
        {
            done = new CleanupEngine(tr, db, p)
                .Run(new List<ObjectId> { outlineCopy }, steps);
            tr.Commit();
        }

        foreach (string note in done.Notes)
            scope.Write(note);

        // Runs after the cleanup transaction is committed, on the replaced pole blocks inside the
        // copy.
        int scaled = PolesAtScaleOne(db, p, new List<ObjectId> { outlineCopy });
        int dims = Dimension(db, lines);

        // BALIKPAPAN: the FDT, closure and COIL information is placed at the copied positions.
        XY by = new(dx, 0);
        var (count, closures, coils) = SfInfo(
            db, p, doc.Name, fdtEntities, joint, slack, design, data.Poles,
            ds, v => new XY(v.X + by.X, v.Y + by.Y));
        scope.Write(L.T($"SF annotation: {done.PolesReplaced} pole block(s), {done.TextsMoved} label(s) below the pole, {done.FdtsMoved} FDT(s) above the pole, ",
                        $"Anotasi SF: {done.PolesReplaced} blok tiang, {done.TextsMoved} label di bawah tiang, {done.FdtsMoved} FDT di atas tiang, ")
                    + L.T($"{dims} span dimension(s), {count} FDT box(es), {closures} closure box(es), {coils} COIL block(s)",
                          $"{dims} dimensi bentang, {count} kotak FDT, {closures} kotak closure, {coils} blok COIL")
                    + (scaled > 0 ? L.T($", {scaled} pole block(s) set to scale 1.", $", {scaled} blok tiang diset ke skala 1.") : "."));
    }


    /// <summary>BALIKPAPAN: the drawn outline of a copied region, or ObjectId.Null.</summary>
    private static ObjectId SfOutline(Database db)
    {
        using OpenCloseTransaction tr = db.TransactionManager.StartOpenCloseTransaction();
        foreach (ObjectId id in CadUtil.ModelSpace(tr, db, OpenMode.ForRead))
        {
            // The class name is checked first so only lightweight polylines are opened.
            if (id.ObjectClass.DxfName != "LWPOLYLINE")
                continue;
            if (tr.GetObject(id, OpenMode.ForRead) is Polyline line
                && Tag(line) is { } tag && tag.Item1 == SfArea)
                return id;
        }

        return ObjectId.Null;
    }


    /// <summary>
    /// BALIKPAPAN: {FDT id -> (homepass, FAT)} from the DS drawing. Empty ("-" everywhere) when
    /// no DS drawing is picked.
    /// </summary>
    private static Dictionary<string, (int Hp, int Fat)> DsCounts(
        CommandScope scope, Editor ed, string sfPath, ToolProfile p, List<ExportEntity> fdts)
    {
        // Case-insensitive, matching the case-insensitive id comparison against the DS FDT blocks
        // below.
        Dictionary<string, (int Hp, int Fat)> counts = new(StringComparer.OrdinalIgnoreCase);
        // With no FDT in the selection there are no boxes to fill, so the user is not asked for a
        // DS drawing.
        if (fdts.Count == 0)
            return counts;
        string? guess = GuessDsDrawing(sfPath);
        string? dsFile;
        // Without the UI the path is typed at the command line; otherwise a file dialog is shown.
        if (!PluginEntry.HasUi)
        {
            PromptResult typed = ed.GetString(new PromptStringOptions(L.T(
                "\nDS drawing for the homepass / FAT counts (- = none) <" + (guess ?? "none") + ">",
                "\nDrawing DS untuk jumlah homepass / FAT (- = tidak ada) <" + (guess ?? "tidak ada") + ">"))
            { AllowSpaces = true });
            CommandScope.Check(typed.Status);
            string answer = typed.StringResult.Trim().Trim('"');
            // "-" means no DS drawing and Enter takes the guess, which may itself be null.
            // Surrounding quotes are stripped so a quoted pasted path still resolves.
            dsFile = answer == "-" ? null : answer.Length == 0 ? guess : answer;
        }
        else
        {
            dsFile = AskDsFile(ed, sfPath, guess);
        }

        // A path that does not exist is treated the same as no DS drawing.
        if (dsFile is null || !File.Exists(dsFile))
        {
            scope.Write(L.T("No DS drawing - homepass and FAT left \"-\" in the FDT boxes.",
                            "Tanpa drawing DS - homepass dan FAT dibiarkan \"-\" di kotak FDT."));
            return counts;
        }

        try
        {
            using Database ds = new(false, true);
            // Opened shared for reading, so a DS drawing that is open elsewhere can still be read.
            // CloseInput loads it fully and releases the file.
            ds.ReadDwgFile(dsFile, FileOpenMode.OpenForReadAndAllShare, true, "");
            ds.CloseInput(true);
            DrawingData dsData = DwgReader.Read(ds, p, null, ExportMode.DS);
            foreach (var (id, hp) in SfAnnotation.CountFromDs(
                         dsData, fdts.Select(f => (f.Text, f.Point!.Value))))
                counts[id] = hp;

            // BALIKPAPAN: a missing count is worth KNOWING - the drawing has different ids, or
            // this is not this project's DS drawing at all.
            foreach (ExportEntity f in fdts)
            {
                FdtBlock? there = dsData.Fdts
                    .Where(x => x.ShownId.Trim().Equals(f.Text.Trim(), StringComparison.OrdinalIgnoreCase))
                    .MinBy(x => Planar.Distance(x.Point, f.Point!.Value));
                if (there is null)
                    scope.Write(L.T($"FDT {f.Text} is not in the DS drawing - homepass and FAT left \"-\".",
                                    $"FDT {f.Text} tidak ada di drawing DS - homepass dan FAT dibiarkan \"-\"."));
                else
                {
                    var (hp, fat) = counts[f.Text.Trim()];
                    scope.Write($"FDT {f.Text}: {hp} homepass, {fat} FAT (DS drawing {Path.GetFileName(dsFile)})"
                                + (Planar.Distance(there.Point, f.Point!.Value) <= CopyMinDistance ? "."
                                    : L.T($" - note: its FDT block there is {Planar.Distance(there.Point, f.Point!.Value):0} m from " +
                                          "this one, check it is the same FDT.",
                                          $" - catatan: blok FDT-nya di sana berjarak {Planar.Distance(there.Point, f.Point!.Value):0} m dari yang ini, cek apakah FDT yang sama.")));
                }
            }
        }
        catch (Autodesk.AutoCAD.Runtime.Exception ex)
        {
            scope.Write(L.T($"Could not read the DS drawing ({ex.Message}) - homepass and FAT left \"-\".",
                            $"Drawing DS tidak bisa dibaca ({ex.Message}) - homepass dan FAT dibiarkan \"-\"."));
        }

        return counts;
    }


    /// <summary>
    /// BALIKPAPAN: the DS drawing of this project, asked for with a file dialog. Starts on the
    /// guessed file, else next to the SF drawing (Cancel = no DS drawing).
    /// </summary>
    private static string? AskDsFile(Editor ed, string sfPath, string? guess)
    {
        PromptOpenFileOptions o = new(L.T("\nDS drawing for the homepass / FAT counts (Cancel = write \"-\")",
                                          "\nDrawing DS untuk jumlah homepass / FAT (Cancel = tulis \"-\")"))
            { Filter = "Drawing (*.dwg)|*.dwg", AllowUrls = false };
        if (guess is not null)
            (o.InitialDirectory, o.InitialFileName) = (Path.GetDirectoryName(guess)!, Path.GetFileName(guess));
        else if (Path.GetDirectoryName(sfPath) is { Length: > 0 } dir)
            o.InitialDirectory = dir;
        PromptFileNameResult res = ed.GetFileNameForOpen(o);
        // Cancel or any other status gives null, which DsCounts treats as no DS drawing.
        return res.Status == PromptStatus.OK ? res.StringResult : null;
    }


    /// <summary>
    /// BALIKPAPAN: the same project's DS drawing. Searched next to the SF drawing and one folder
    /// up; dwg names compare on their letters and digits only, with the word SF taken out first
    /// so the SF drawing's name matches the DS one.
    /// </summary>
    private static string? GuessDsDrawing(string sfPath)
    {
        // Uppercase, remove SF as a whole word, then keep only letters and digits. For example,
        // "BPN-SF-12" becomes "BPN--12" and then "BPN12", which matches "BPN 12.dwg".
        static string Key(string name) =>
            Regex.Replace(Regex.Replace(Path.GetFileNameWithoutExtension(name).ToUpperInvariant(),
                @"\bSF\b", ""), "[^A-Z0-9]", "");

        string? folder = Path.GetDirectoryName(sfPath);
        if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
            return null;

        string key = Key(sfPath);
        // GetDirectoryName of a root folder is null, so the parent is dropped there. The first
        // matching file wins, and the SF drawing itself is never returned.
        foreach (string place in new[] { folder, Path.GetDirectoryName(folder) }.Where(
                     d => !string.IsNullOrEmpty(d) && Directory.Exists(d)))
            foreach (string dwg in Directory.EnumerateFiles(place!, "*.dwg"))
                if (!dwg.Equals(sfPath, StringComparison.OrdinalIgnoreCase) && Key(dwg) == key)
                    return dwg;
        return null;
    }
}
