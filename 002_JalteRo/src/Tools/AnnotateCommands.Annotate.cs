/*
 * Makes annotated copies of a selected MASTER design, one for each FDT, placed to the right of the
 * drawing. It stops if the selection already holds copies, and it hands a selection with cables
 * but no FAT to the subfeeder path. Otherwise it works out which FDTs still need a copy, draws any
 * missing region outline and lets the user confirm it. It then copies everything inside each
 * outline into its own band, and runs one cleanup pass over the copied outlines followed by pole
 * scaling and span dimensions. The outlines dictionary, the settled map and the moved and dims
 * lists carry state from one step to the next.
 */
using Autodesk.AutoCAD.DatabaseServices;

using Autodesk.AutoCAD.EditorInput;

using Autodesk.AutoCAD.Geometry;

using Autodesk.AutoCAD.Runtime;

using JalteRo.Cad;

using JalteRo.Core.Abd;

using JalteRo.Core.Annotation;

using JalteRo.Core.Export;

using JalteRo.Core.Geo;

using JalteRo.Core.Infra;

using JalteRo.Core.Sisir;

using JalteRo.Core.Text;

using JalteRo.Export;

using JalteRo.Profiles;

namespace JalteRo.Tools;

/// <summary>

/// KJTANNOTATE: annotated copies of a design, one per FDT, placed to the right of the drawing.

/// </summary>

public partial class AnnotateCommands

{

    [CommandMethod("KJTANNOTATE")]

    public void Annotate()

    {

        CommandScope.Run("Annotation copy", scope =>

        {

            var doc = scope.Document;

            var db = doc.Database;

            var ed = scope.Editor;

            var sel = ExportService.PromptSelection(ed, L.T("the MASTER design", "desain MASTER"));

            var run = ExportService.Read(doc, ExportMode.DS, null, sel, convert: false);

            var profile = run.Profile;

            // Detect returns a nullable value, so a non-null result means the FAT IDs look like
            // they come from copies; the command then stops without changing anything.
            if (DesignCopies.Detect(run.Data.Fats) is var detected && detected != null)

            {

                scope.Write(DesignCopies.Message(detected.Value, "FAT IDs")

                    + L.T(" - the annotation copy is made from the MASTER only.", " - salinan anotasi dibuat dari MASTER saja."));

                return;

            }

            // Only a selection with zero FATs and at least one cable takes the SF path. A
            // selection with neither falls through to the FDT search below.
            if (run.Data.Fats.Count == 0 && run.Data.Cables.Count > 0)

            {

                // No FAT: an SF (subfeeder) design, annotated as one copy of the whole route.

                scope.Write(L.T("No FAT in the selection - SF (subfeeder) annotation copy: one copy of the whole route.",

                    "Tidak ada FAT di pilihan - salinan anotasi SF (subfeeder): satu salinan seluruh rute."));

                AnnotateSf(scope, sel);

                return;

            }

            // One annotation copy per FDT in the selection.

            var model = run.Model;

            // One entity is kept per FDT number, the first one seen, and the list is sorted by
            // number, so two entities both numbered 3 count as one FDT 3.
            var fdts = model.Entities.Where(e => e.Type == "FDT" && e.FdtNum.HasValue)

                                     .GroupBy(e => e.FdtNum!.Value).Select(g => g.First()).OrderBy(e => e.FdtNum).ToList();

            if (fdts.Count == 0) { scope.Write(L.T("No FDT block in the selection - the annotation copy is made per FDT.", "Tidak ada blok FDT di pilihan - salinan anotasi dibuat per FDT.")); return; }

            var fdtBlocks = DwgReader.Read(db, profile).Fdts;

            var rest = new List<ExportEntity>();

            foreach (var f in fdts)

            {

                // An FDT entity with no point falls back to the first FDT block whose trimmed
                // ShownId matches its trimmed text. First throws if there is no such block.
                var at = f.Point ?? fdtBlocks.First(x => x.ShownId.Trim() == f.Text.Trim()).Point;

                // Other blocks with the same ID are those more than 0.01 away from this FDT,
                // meaning not at the same spot.
                var others = fdtBlocks.Where(x => x.ShownId.Trim() == f.Text.Trim() && Planar.Distance(x.Point, at) > 0.01).ToList();

                // Same-ID blocks within CopyMinDistance are only reported as misplaced duplicates.
                // They do not stop this FDT from getting a copy.
                foreach (var o in others.Where(o => Planar.Distance(o.Point, at) <= CopyMinDistance))

                    scope.Write(L.T($"Note: FDT block {f.Text} is in the drawing twice at the same place ({o.Point.X:0.0}, {o.Point.Y:0.0}) - delete the extra one. Not taken as an annotation copy.",

                        $"Catatan: blok FDT {f.Text} ada dua kali di tempat yang sama ({o.Point.X:0.0}, {o.Point.Y:0.0}) - hapus yang lebih. Tidak dianggap salinan anotasi."));

                // The count includes the block at the FDT's own point, so more than one within
                // 0.01 means blocks stacked on top of each other.
                if (fdtBlocks.Count(x => x.ShownId.Trim() == f.Text.Trim() && Planar.Distance(x.Point, at) <= 0.01) > 1)

                    scope.Write(L.T($"Note: FDT block {f.Text} is in the drawing twice on top of each other ({at.X:0.0}, {at.Y:0.0}) - delete the extra one.",

                        $"Catatan: blok FDT {f.Text} ada dua kali bertumpuk ({at.X:0.0}, {at.Y:0.0}) - hapus yang lebih."));

                // The nearest same-ID block beyond CopyMinDistance is taken as an existing
                // annotation copy, and the FDT is skipped. Only FDTs with no such block go into
                // rest.
                var nearby = others.Where(o => Planar.Distance(o.Point, at) > CopyMinDistance).MinBy(o => Planar.Distance(o.Point, at));

                if (nearby is not null)

                    scope.Write(L.T($"FDT {f.FdtNum} ({f.Text}) is on two FDT blocks {Planar.Distance(nearby.Point, at):0} m apart, at ({at.X:0.0}, {at.Y:0.0}) and ",

                        $"FDT {f.FdtNum} ({f.Text}) ada di dua blok FDT berjarak {Planar.Distance(nearby.Point, at):0} m, di ({at.X:0.0}, {at.Y:0.0}) dan ")

                        + L.T($"({nearby.Point.X:0.0}, {nearby.Point.Y:0.0}) - taken as MASTER + ANNOTATION copy, left alone. ",

                        $"({nearby.Point.X:0.0}, {nearby.Point.Y:0.0}) - dianggap MASTER + salinan ANNOTATION, dibiarkan. ")

                        + L.T("No copy there? Delete the extra FDT block. Want a new copy? Delete the old copy first.", "Tidak ada salinan di sana? Hapus blok FDT yang lebih. Mau salinan baru? Hapus salinan lama dulu."));

                else rest.Add(f);

            }

            if (rest.Count == 0) return;

            // Maps a geometry key to the FDT numbers of every entity found at that geometry. For
            // example, a pole text shared by FDT 1 and FDT 2 ends up with the set {1, 2}.
            // CopyRegion receives this map.
            var settled = new Dictionary<string, HashSet<int>>();

            foreach (var en in model.Entities.Where(e => e.FdtNum.HasValue && e.Point.HasValue))

            {

                // Poles and homepass texts are keyed by point and text. Cables, slings and
                // homepass polygons with at least two vertices are keyed by shape, with a flag set
                // for polygons. Everything else is keyed by point only.
                string key = en.Type switch

                {

                    "POLE" or "HOMEPASS_TEXT" => TextKey(en.Point!.Value, en.Text),

                    "CABLE" or "SLING" or "HOMEPASS_POLYGON" when en.Vertices.Count > 1

                        => ShapeKey(en.Vertices, en.Type == "HOMEPASS_POLYGON"),

                    _ => PointKey(en.Point!.Value),

                };

                if (!settled.TryGetValue(key, out var ids)) settled[key] = ids = new HashSet<int>();

                ids.Add(en.FdtNum!.Value);

            }

            // The outline: the planned region, drawn first; we stop to let the user

            // adjust its grips if they want. An FDT that already has an outline gets no new one.

            var outlines = Outlines(db, profile);

            var fresh = new List<int>();

            // FDTs that already have an outline keep it, so the user's earlier grip edits survive
            // a rerun.
            foreach (var f in rest.Where(f => !outlines.ContainsKey(f.FdtNum!.Value)))

            {

                var fdtId = f.FdtNum!.Value;

                var own = model.Entities.Where(e => e.FdtNum == fdtId).ToList();

                // The region is built from the vertices of each non-polygon entity, or from its
                // single point, with homepass polygons passed separately, and grown by the profile
                // margin.
                var box = AnnotationPlan.Region(

                    own.Where(e => e.Type != "HOMEPASS_POLYGON")

                       .Select(e => e.Vertices.Count > 0 ? (IReadOnlyList<XY>)e.Vertices

                           : e.Point.HasValue ? new List<XY> { e.Point.Value } : new List<XY>()),

                    own.Where(e => e.Type == "HOMEPASS_POLYGON").Select(e => e.Vertices),

                    profile.AnnotationMargin);

                // A region with fewer than three points gets no outline. Because ring keeps only
                // outlined FDTs, such an FDT is not copied.
                if (box.Count >= 3) { outlines[fdtId] = DrawOutline(db, profile, box, kind: "AREA", fdtId); fresh.Add(fdtId); }

            }

            // The prompt appears only when new outlines were drawn. FDTs whose outlines already
            // existed go straight to copying.
            if (fresh.Count > 0)

            {

                scope.Write(L.T($"Outline of the region drawn for FDT {string.Join(", ", fresh)} on layer \"{profile.AnnotationLayer}\" ",

                    $"Garis batas region digambar untuk FDT {string.Join(", ", fresh)} di layer \"{profile.AnnotationLayer}\" ")

                    + L.T("(everything inside is copied). To change it, answer No, move its grips and run KJTANNOTATE again.",

                    "(semua di dalamnya disalin). Untuk mengubahnya, jawab No, geser grip-nya lalu jalankan KJTANNOTATE lagi."));

                // AllowNone lets a bare Enter through, which is treated as the default Yes.
                var go = ed.GetKeywords(new PromptKeywordOptions(L.T("\nMake the annotation copies now [Yes/No] <Yes>: ", "\nBuat salinan anotasi sekarang [Yes/No] <Yes>: "), "Yes No") { AllowNone = true });

                CommandScope.Check(go.Status);

                // Only an explicit No stops here, and the new outlines stay in the drawing for
                // editing.
                if (go.Status == PromptStatus.OK && go.StringResult == "No") return;

            }

            // Refreshes Extmax so that the outlines just drawn are included before the bands are
            // placed past the drawing's right edge.
            db.UpdateExt(true);

            var ring = rest.Where(f => outlines.ContainsKey(f.FdtNum!.Value))

                           .Select(f => (Fdt: f, Outline: Ring(db, outlines[f.FdtNum!.Value]))).ToList();

            // Every copy gets its own band to the right of the drawing, so they never grow into

            // each other.

            var bands = ring.Select(x => (Left: x.Outline.Min(v => v.X), Right: x.Outline.Max(v => v.X))).ToList();

            var extents = db.Extmax;

            // The bands start at the drawing's right extent plus the gap, with the gap between
            // them. shifts[i] is the X offset applied to ring[i].
            var shifts = AnnotationPlan.ShiftsX(bands, extents.X + profile.AnnotationGap, profile.AnnotationGap);

            var moved = new List<ObjectId>();

            var dims = new List<ObjectId>();

            for (int i = 0; i < ring.Count; i++)

            {

                var fdtId = ring[i].Fdt.FdtNum!.Value;

                var move = Matrix3d.Displacement(new Vector3d(shifts[i], 0, 0));

                // Collects the drawing objects that lie inside this FDT's outline.
                var among = AreaInput.ObjectsIn(db, ring[i].Outline, outlines[fdtId]);

                // The pattern reads as Type being CABLE or SLING, and it applies only to this
                // FDT's entities.
                var cables = model.Entities.Where(e => e.FdtNum == fdtId && e.Type is "CABLE" or "SLING").Select(e => e.Vertices).ToList();

                var homepassTexts = new List<ObjectId>();

                // Returns how many objects were copied. It also hands back the DENAH lines, and
                // adds to dims and homepassTexts for the later steps.
                var moves = CopyRegion(db, profile, among, fdtId, settled, cables, move, out var denah, dims, homepassTexts);

                // The shifted outline copy is recorded in moved, which is the set the cleanup,
                // pole scaling steps work on.
                var copied = CopyOutline(db, outlines[fdtId], fdtId, move, "COPY");

                moved.Add(copied);

                // The copied DENAH lines are cut where they cross the copied outline.
                int trimmed = Trim(db, denah, copied);

                scope.Write(L.T($"FDT {fdtId} ({ring[i].Fdt.Text}): {moves} object(s) copied {shifts[i]:0} m to the right, {trimmed} DENAH line(s) trimmed at the outline.",

                    $"FDT {fdtId} ({ring[i].Fdt.Text}): {moves} objek disalin {shifts[i]:0} m ke kanan, {trimmed} garis DENAH dipotong di garis batas."));

                scope.Write(FitHomepasses(db, profile, homepassTexts));

            }

            // Pole blocks, label placement, FAT moves, INFO and dimensions, all on the copies.

            var steps = new CleanupSteps { ReplacePoles = true, PlacePoleText = true, MoveFats = true, PlaceInfoBlocks = true, InfoNearest = true, LabelsBelowPole = true };

            // Ensure returns the names of blocks it could not find, and cleanup then runs without
            // those steps.
            foreach (var name in ZalmerelBlockLibrary.Ensure(db, CleanupEngine.RequiredBlocks(profile, steps), log: scope.Write))

                scope.Write(L.T($"Block '{name}' is not in this drawing or the block library - that step is skipped.",

                    $"Blok '{name}' tidak ada di drawing ini atau di library blok - langkah itu dilewati."));

            CleanupReport report;

            // A single transaction covers the cleanup of every copy, and it is committed only
            // after Run returns.
            using (var t = db.TransactionManager.StartTransaction())

            {

                report = new CleanupEngine(t, db, profile).Run(moved, steps);

                t.Commit();

            }

            foreach (var n in report.Notes) scope.Write(n);

            // The number of poles resized is added to the summary only when it is above zero.
            int sized = PolesAtScaleOne(db, profile, moved);

            // Span dimensions are made in one pass over the dims gathered from all copies.
            int spanned = Dimension(db, dims);

            scope.Write(L.T($"Annotation: {ring.Count} copy(ies); {report.PolesReplaced} pole block(s), {report.TextsMoved} label(s) below the pole, ",

                $"Anotasi: {ring.Count} salinan; {report.PolesReplaced} blok tiang, {report.TextsMoved} label di bawah tiang, ")

                + L.T($"{report.FatsMoved} FAT(s) moved above the pole, {report.InfoPlaced} INFO block(s), {spanned} span dimension(s)",

                $"{report.FatsMoved} FAT dipindah ke atas tiang, {report.InfoPlaced} blok INFO, {spanned} dimensi bentang") + (sized > 0 ? L.T($", {sized} pole block(s) set to scale 1.", $", {sized} blok tiang diset ke skala 1.") : "."));

        });

    }

}
