/*
 * Four AutoCAD commands build up a fibre layout step by step. KJTAUTOARROW draws ARROW lines from
 * poles to homepass texts, KJTFATPOLE puts FAT blocks on the poles those lines start from,
 * KJTFATAREA draws FAT AREA outlines around each FAT's homepass, and KJTFATARROW fills in the
 * ARROW lines missing inside existing FAT AREAs. Each command asks for a working area through
 * AskArea and reads model space inside one transaction. It passes plain coordinate lists to a
 * planner or builder, writes the new entities and commits, then ends in Report, which prints a
 * summary and fills the shared CheckWindow or prints the items. KJTAUTOARROW stamps its own lines
 * and circles with XDATA and keeps skipped homepass handles in the drawing, so a rerun can replace
 * its own output and reuse the skip list.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using JalteRo.Cad;
using JalteRo.Core.Export;
using JalteRo.Core.FatArea;
using JalteRo.Core.Geo;
using JalteRo.Core.Poles;
using JalteRo.Core.Text;
using JalteRo.Profiles;

namespace JalteRo.Tools;

/// <summary>
/// Holds no instance state; the only state shared between commands is the static report window, and
/// each command runs its whole read, plan and write cycle inside one CommandScope.Run callback.
/// </summary>
public class FatAreaCommands
{
    /// <summary>The AutoArrow stamp and the skip-list it remembers between runs.</summary>
    private const string AutoArrowApp = "ZALMEREL_AUTOARROW";
    /// <summary>
    /// DrawingStore key under which the skipped homepass handles are kept as one comma-separated
    /// string; it is read at the start of each AutoArrow run and rewritten only after a committed
    /// run that changed it.
    /// </summary>
    private const string AutoArrowSkipKey = "AUTOARROW_SKIP";

    /// <summary>
    /// The one CheckWindow shared by all four commands; Show reuses it while it is loaded, and its
    /// Closed handler sets this back to null so a closed window is never refilled.
    /// </summary>
    private static CheckWindow? _window;

    /// <summary>
    /// KJTAUTOARROW: reads the whole model space, lets AutoArrowPlanner choose a pole for each
    /// homepass text in the area that has no ARROW line, asks which homepass to skip and whether to
    /// draw, then replaces its own arrows and red circles from the last run with new ones. Nothing
    /// is erased or drawn before the final Yes, and only that path commits the transaction.
    /// </summary>
    [CommandMethod("KJTAUTOARROW")]
    public static void AutoArrow()
    {
        CommandScope.Run("Auto arrows", scope =>
        {
            var s = scope;
            var ed = s.Editor;
            var db = s.Document.Database;
            // The profile supplies every layer pattern, block name and distance limit used below.
            var profile = ProfileStore.ForCommand(db);
            var area = AskArea(ed, db, L.T("Homepass to give ARROW lines", "Homepass yang diberi garis ARROW"));
            // AskArea returns null for the whole drawing, an empty list when the window's second
            // corner was not given, or otherwise a ring of points; a ring of fewer than three
            // points ends the command with nothing done.
            if (area is { Count: < 3 })
            {
                return;
            }
            // With a null area every point counts as inside, so the whole drawing is worked on.
            bool InArea(XY q) => area == null || Planar.PointInPolygon(q, area);

            // Homepass left out by a previous run, kept by their handles in the drawing.
            var savedSkip = (DrawingStore.Read(db, AutoArrowSkipKey) ?? "")
                .Split(',', StringSplitOptions.RemoveEmptyEntries).Select(h => h.Trim()).Where(h => h.Length > 0)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Blank names are dropped so an unset profile entry matches no block; a block is also
            // taken as a pole when its layer matches the pole layer pattern.
            var poleBlocks = new[] { profile.NewPoleBlock, profile.PoleBlock }.Concat(profile.ExistingPoleBlockList)
                .Where(n => n.Length > 0).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Sling layer names are compared whole and case-insensitively in the cable case below,
            // next to the cable wildcard pattern.
            var cableLayers = profile.SlingLayerList.ToList();
            var poles = new List<XY>();
            var fats = new List<FatBlock>();
            var texts = new List<PointText>();
            var arrows = new List<Segment>();
            var ownArrows = new List<(ObjectId Id, Segment Segment)>();   // this plugin's since an earlier run
            var areas = new List<FatAreaRing>();
            var denah = new List<IReadOnlyList<XY>>();
            var roads = new List<IReadOnlyList<XY>>();         // DENAH polylines only
            var ownCircles = new List<ObjectId>();               // the red circles of an earlier run
            var cables = new List<IReadOnlyList<XY>>();

            // The whole drawing is read; only this plugin's own arrows that end in the chosen area
            // and its own circles in it are replaced.
            using var tr = db.TransactionManager.StartTransaction();
            // The switch cases are tried in order, so an entity whose layer matches several
            // patterns takes the first case that fits: ARROW before DENAH, DENAH polylines before
            // FAT AREA, and cables last. Entities that CadUtil.IsVisible rejects are ignored
            // altogether.
            foreach (var id in CadUtil.ModelSpace(tr, db))
            {
                if (tr.GetObject(id, OpenMode.ForRead) is not Entity entity || !CadUtil.IsVisible(tr, entity))
                {
                    continue;
                }

                var layer = entity.Layer;
                switch (entity)
                {
                case BlockReference block:
                    var name = CadUtil.EffectiveName(tr, block);
                    var at = CadUtil.XY(block.Position);
                    // A block that matches the FAT block name or the FAT layer is a FAT even
                    // without an ID attribute, in which case its ID is empty; only the remaining
                    // blocks are tested as poles, so a FAT block is never also counted as a pole.
                    if (name.Equals(profile.FatBlock, StringComparison.OrdinalIgnoreCase)
                        || Wildcard.IsMatch(layer, profile.FatLayer))
                    {
                        fats.Add(new FatBlock(CadUtil.Attribute(tr, block, profile.FatIdTag) ?? "", at, CadUtil.Handle(block)));
                    }
                    else if (poleBlocks.Contains(name) || Wildcard.IsMatch(layer, profile.PoleLayerPattern))
                    {
                        poles.Add(at);
                    }
                    break;
                // A homepass is placed at CadUtil.TextPoint and keeps its handle, which is the
                // form the skip list stores.
                case DBText txt when Wildcard.IsMatch(layer, profile.HomepassLayer):
                    texts.Add(new PointText(txt.TextString, CadUtil.XY(CadUtil.TextPoint(txt)), CadUtil.Handle(txt)));
                    break;
                case Line line when Wildcard.IsMatch(layer, profile.ArrowLayer):
                    var segment = new Segment(CadUtil.XY(line.StartPoint), CadUtil.XY(line.EndPoint), CadUtil.Handle(line));
                    // A stamped line whose end lies in the area is this plugin's own and goes only
                    // to ownArrows; the break leaves the switch after the stamp is disposed.
                    // Stamped lines ending outside the area, and all unstamped lines, go to the
                    // planner as existing arrows.
                    using (var stamp = line.GetXDataForApplication(AutoArrowApp))
                    {
                        if (stamp != null && InArea(segment.End))
                        {
                            ownArrows.Add((id, segment));
                            break;
                        }
                    }
                    arrows.Add(segment);
                    break;
                // The red circles of an earlier run carry the same XDATA stamp; any other circle on the
                // arrow layer is left alone.
                case Circle circle when Wildcard.IsMatch(layer, profile.ArrowLayer):
                    // Only a stamped circle centred in the area is queued for erasing; it is never
                    // given to the planner.
                    using (var stamp = circle.GetXDataForApplication(AutoArrowApp))
                    {
                        if (stamp != null && InArea(CadUtil.XY(circle.Center)))
                        {
                            ownCircles.Add(id);
                        }
                    }
                    break;
                // A DENAH line becomes one two-point edge; it feeds the DENAH list but not the
                // roads, which take DENAH polylines only.
                case Line edge when Wildcard.IsMatch(layer, profile.DenahLayer):
                    denah.Add([CadUtil.XY(edge.StartPoint), CadUtil.XY(edge.EndPoint)]);
                    break;
                // An ARROW polyline counts as a straight segment from its first vertex to its
                // last, and its middle vertices are ignored; its XDATA is not checked, so it is
                // never treated as an arrow of this plugin.
                case Polyline arrowLine when Wildcard.IsMatch(layer, profile.ArrowLayer) && arrowLine.NumberOfVertices >= 2:
                    arrows.Add(new Segment(CadUtil.XY(arrowLine.StartPoint), CadUtil.XY(arrowLine.EndPoint), CadUtil.Handle(arrowLine)));
                    break;
                // LWPOLYLINE may carry bulges (arcs); keep those arc-flattened like the other readers.
                case Polyline road when Wildcard.IsMatch(layer, profile.DenahLayer):
                    // A closed road gets its first point appended again so its closing edge is
                    // kept; a closed square of four straight vertices gives five points.
                    var pts = WithArcs(road);
                    if (road.Closed && pts.Count > 0)
                    {
                        pts.Add(pts[0]);
                    }
                    if (pts.Count >= 2)
                    {
                        roads.Add(pts);
                        denah.Add(pts);
                    }
                    break;
                // A closed FAT AREA polyline is an existing area.
                case Curve outline when Wildcard.IsMatch(layer, profile.FatAreaLayer) && CadUtil.IsClosed(outline):
                    // Non-polyline outlines go through CadUtil.Vertices, which may give null;
                    // fewer than three points cannot form an area, and the first point is appended
                    // to close the ring.
                    var ringPts = outline is Polyline pl ? WithArcs(pl) : CadUtil.Vertices(tr, outline);
                    if (ringPts is { Count: >= 3 })
                    {
                        ringPts.Add(ringPts[0]);
                        areas.Add(new FatAreaRing(ringPts, CadUtil.Handle(outline)));
                    }
                    break;
                // Any curve left on a cable pattern layer or a sling layer is a drawn cable route,
                // kept when it has at least two vertices.
                case Curve curve when Wildcard.IsMatch(layer, profile.CableLayerPattern) || cableLayers.Any(s => s.Equals(layer, StringComparison.OrdinalIgnoreCase)):
                    var route = CadUtil.Vertices(tr, curve);
                    if (route is { Count: >= 2 })
                    {
                        cables.Add(route);
                    }
                    break;
                }
            }

            // Only homepass in the area are checked and offered for skipping here, while the
            // planner still receives every text together with the area.
            var houses = texts.Where(h => InArea(h.Point)).ToList();
            if (houses.Count == 0)
            {
                s.Write(L.T($"No HOMEPASS text (layer {profile.HomepassLayer}) in the chosen area.",
                    $"Tidak ada teks HOMEPASS (layer {profile.HomepassLayer}) di area yang dipilih."));
                return;
            }

            // Only the cables within a drop length of these homepass count.
            var span = profile.MaxDropLength;
            // The homepass bounding box is widened by MaxDropLength on every side, and a cable
            // stays when any of its vertices falls inside. For example, homepass X from 100 to 300
            // with a drop of 150 gives X from -50 to 450. The test looks at vertices only, not at
            // the segments between them.
            var minX = houses.Min(h => h.Point.X) - span;
            var maxX = houses.Max(h => h.Point.X) + span;
            var minY = houses.Min(h => h.Point.Y) - span;
            var maxY = houses.Max(h => h.Point.Y) + span;
            cables = cables.Where(c => c.Any(q => q.X >= minX && q.X <= maxX && q.Y >= minY && q.Y <= maxY)).ToList();

            // MaxHpPerFat is truncated to an int for the planner.
            var options = new AutoArrowOptions
            {
                MaxHomepassPerFat = (int)profile.MaxHpPerFat,
                MaxDrop = profile.MaxDropLength,
                MaxPoleToHomepass = profile.MaxPoleToHomepass,
                CheckDrop = profile.AutoArrowCheckDrop,
                MaxSpan = profile.AutoArrowMaxSpan,
                RoadReach = profile.AutoArrowRoadReach,
                JunctionReach = profile.AutoArrowJunctionReach,
                JoinTolerance = profile.DropJoinTolerance,
                FatRadius = profile.FatRadius,
                PoleOnLine = profile.BlockOnPathTolerance,
            };
            s.Write(L.T("Checking poles ...", "Memeriksa tiang ..."));
            // Prepare works on the read lists only; its result gives the counts below and later
            // builds the plan for any skip set through Plan and the too-far places through Places,
            // so the prompts can reuse one preparation.
            var prep = AutoArrowPlanner.Prepare(new AutoArrowInput
            {
                Poles = poles, Fats = fats, Homepass = texts, Arrows = arrows, FatAreas = areas,
                Roads = roads, Denah = denah, Cables = cables, Area = area,
            }, options);
            s.Write(L.T($"  {prep.Homepass} homepass, {prep.Poles} poles, {prep.FatsWithArrows} FATs with arrows already"
                    + $" ({prep.WithArrow} homepass), {prep.ToAssign} homepass to give an arrow",
                    $"  {prep.Homepass} homepass, {prep.Poles} tiang, {prep.FatsWithArrows} FAT sudah ber-arrow"
                    + $" ({prep.WithArrow} homepass), {prep.ToAssign} homepass diberi arrow")
                + (ownArrows.Count > 0
                    ? L.T($" ({ownArrows.Count} arrows of the last run replaced).", $" ({ownArrows.Count} arrow dari run sebelumnya diganti).")
                    : "."));
            // UsesCables tells which drop measure Prepare picked; when no DENAH road was read, the
            // road measure accepts any neighbour pole, as the message says.
            s.Write(prep.UsesCables
                ? L.T("  Drops measured along the cables / slings already drawn.", "  Drop diukur menyusuri kabel / sling yang sudah digambar.")
                : L.T($"  Drops measured pole to pole along the roads ({prep.Spans} spans"
                        + (roads.Count == 0 ? $", no DENAH road edge (layer {profile.DenahLayer}): any neighbour pole" : "") + ").",
                    $"  Drop diukur tiang ke tiang menyusuri jalan ({prep.Spans} span"
                        + (roads.Count == 0 ? $", tidak ada tepi jalan DENAH (layer {profile.DenahLayer}): tiang tetangga mana saja" : "") + ")."));
            if (prep.ToAssign > 0)
            {
                // FacingUnknown counts homepass in no closed DENAH lot on a road edge; when it is
                // zero, every homepass is served only by poles on its own road.
                s.Write(prep.FacingUnknown == 0
                    ? L.T("  Facing: every homepass faces a road (its DENAH lot) - only poles on that road serve it.",
                        "  Hadap: setiap homepass menghadap jalan (kavling DENAH-nya) - hanya tiang di jalan itu yang melayaninya.")
                    : L.T($"  Facing: {prep.Facing} homepass face a road (only poles on that road serve them); {prep.FacingUnknown} are in no closed DENAH lot on a road edge - any pole may serve those.",
                        $"  Hadap: {prep.Facing} homepass menghadap jalan (hanya tiang di jalan itu); {prep.FacingUnknown} tidak di kavling DENAH tertutup di tepi jalan - tiang mana saja boleh."));
            }

            // A MASTER and an ANNOTATION copy in the area: say so before anything is drawn.
            if (DesignCopies.Detect(fats.Where(f => InArea(f.Point))) is { } copy)
            {
                s.Write(DesignCopies.Message(copy, "FAT IDs") + L.T(" - choose the MASTER only (Master).", " - pilih MASTER saja (Master)."));
            }
            else if (prep.CopiedHomepass >= 20 && prep.CopiedHomepass * 4 >= prep.Homepass)
            {
                s.Write(L.T($"  WARNING: {prep.CopiedHomepass} homepass are in the area twice, shifted like a copy - the MASTER and an ANNOTATION copy? The copy's homepass would get arrows too: answer No and choose the MASTER only (Master / window).",
                    $"  PERINGATAN: {prep.CopiedHomepass} homepass ada dua kali di area, bergeser seperti salinan - MASTER dan salinan ANNOTATION? Homepass salinan ikut diberi arrow: jawab No lalu pilih MASTER saja (Master / window)."));
            }
            // Places(null) lists the too-far places with nothing skipped; without a UI the first
            // 30 are printed now, because no list window will show them.
            var missing = prep.Places(null);
            if (missing.Count > 0)
            {
                s.Write(L.T($"  {missing.Sum(x => x.Homepass.Count)} homepass are more than {profile.MaxPoleToHomepass:0.#} m from a pole, in {missing.Count} places (see the list).",
                    $"  {missing.Sum(x => x.Homepass.Count)} homepass lebih dari {profile.MaxPoleToHomepass:0.#} m dari tiang, di {missing.Count} tempat (lihat daftar)."));
                if (!PluginEntry.HasUi)
                {
                    foreach (var item in PlaceItems(missing).Take(30))
                    {
                        s.Write("    " + item.Message);
                    }
                }
            }
            // The command stops only when nothing needs an arrow and there is no earlier output of
            // its own to replace; when old arrows or circles exist it goes on even with ToAssign
            // at zero, so a rerun redraws them.
            if (prep.ToAssign == 0 && ownArrows.Count == 0 && ownCircles.Count == 0)
            {
                s.Write(L.T("Every homepass in the area has an ARROW line - nothing to do.",
                    "Semua homepass di area sudah punya garis ARROW - tidak ada yang dikerjakan."));
                return;
            }

            // The skip set starts from the saved handles of homepass in this area; saved handles
            // of homepass elsewhere stay in storage untouched.
            var skip = new HashSet<PointText>(houses.Where(h => savedSkip.Contains(h.Handle)));
            // Keep is offered only when something is saved. Enter and Keep both leave the set as
            // loaded, None empties it, and Select adds the picked texts to it.
            var skipPrompt = new PromptKeywordOptions(skip.Count > 0
                ? L.T($"\nSkip homepass [Select/None/Keep] <Keep {skip.Count}>: ", $"\nLewati homepass [Select/None/Keep] <Keep {skip.Count}>: ")
                : L.T("\nSkip homepass [Select/None] <None>: ", "\nLewati homepass [Select/None] <None>: "),
                skip.Count > 0 ? "Select None Keep" : "Select None") { AllowNone = true };
            var skipPick = ed.GetKeywords(skipPrompt);
            CommandScope.Check(skipPick.Status);
            if (skipPick.Status == PromptStatus.OK && skipPick.StringResult == "None")
            {
                skip.Clear();        // None: the kept list is forgotten
            }
            else if (skipPick.Status == PromptStatus.OK && skipPick.StringResult == "Select")
            {
                // DXF group 0 limits the pick to single-line TEXT and group 8 to the homepass
                // layer pattern; picked texts outside the chosen area are not in houses and are
                // ignored.
                var filter = new SelectionFilter(new[] { new TypedValue(0, "TEXT"), new TypedValue(8, profile.HomepassLayer) });
                var pick = ed.GetSelection(new PromptSelectionOptions { MessageForAdding = L.T("\nHOMEPASS texts to leave out: ", "\nTeks HOMEPASS yang dilewati: ") }, filter);
                CommandScope.Check(pick.Status);
                if (pick.Status == PromptStatus.OK)
                {
                    // Picked objects are matched to homepass by handle string, case-insensitively,
                    // the same form the skip list uses.
                    var picked = pick.Value.GetObjectIds().Select(i => i.Handle.ToString()).ToHashSet(StringComparer.OrdinalIgnoreCase);
                    foreach (var h in houses.Where(h => picked.Contains(h.Handle)))
                    {
                        skip.Add(h);
                    }
                }
            }

            var ask = new PromptKeywordOptions(L.T("\nDraw the ARROW lines? [Yes/No/Places] <Yes>: ", "\nGambar garis ARROW? [Yes/No/Places] <Yes>: "), "Yes No Places") { AllowNone = true };
            var draw = ed.GetKeywords(ask);
            CommandScope.Check(draw.Status);
            // Enter returns PromptStatus.None and is taken as the default Yes.
            var answer = draw.Status == PromptStatus.OK ? draw.StringResult : "Yes";
            if (answer == "No")
            {
                return;
            }
            if (answer == "Places")
            {
                // Only the list of places too far from a pole; nothing is drawn.
                var gaps = prep.Places(skip);
                var gapItems = new List<CheckItem>
                {
                    new(Severity.Info, "Auto arrows", gaps.Count > 0
                        ? L.T($"{gaps.Sum(x => x.Homepass.Count)} homepass more than {profile.MaxPoleToHomepass:0.#} m from a pole, in {gaps.Count} places - nothing drawn.",
                            $"{gaps.Sum(x => x.Homepass.Count)} homepass lebih dari {profile.MaxPoleToHomepass:0.#} m dari tiang, di {gaps.Count} tempat - tidak ada yang digambar.")
                        : L.T($"Every homepass is within {profile.MaxPoleToHomepass:0.#} m of a pole - nothing drawn.",
                            $"Semua homepass dalam {profile.MaxPoleToHomepass:0.#} m dari tiang - tidak ada yang digambar.")),
                };
                gapItems.AddRange(PlaceItems(gaps));
                // Returns without committing, so the transaction is discarded and the skip choice
                // made above is not saved either.
                Report(s, gapItems, gaps.Count, "Auto arrows", "KJTAUTOARROW");
                return;
            }

            // The plan is built with the final skip set. Erasing comes after it on the same
            // transaction, so an exception before Commit leaves the drawing as it was.
            var plan = prep.Plan(skip);
            // Only once everything has been read and planned: erase the last run's arrows and circles.
            foreach (var (oldArrow, _) in ownArrows)
            {
                tr.GetObject(oldArrow, OpenMode.ForWrite).Erase();
            }
            foreach (var old in ownCircles)
            {
                tr.GetObject(old, OpenMode.ForWrite).Erase();
            }
            // XDATA can only be attached under an application name registered in the RegApp table,
            // so registration comes before the first XData assignment below.
            EnsureAutoArrowApp(tr, db);
            // The arrow layer setting may hold several comma-separated patterns; new objects go on
            // the first one, trimmed.
            var arrowLayer = profile.ArrowLayer.Split(',')[0].Trim();
            CadUtil.EnsureLayer(tr, db, arrowLayer);
            var model = CadUtil.ModelSpace(tr, db, OpenMode.ForWrite);
            foreach (var a in plan.Arrows)
            {
                // Each arrow runs from the chosen pole point to the homepass text point.
                var line = new Line(CadUtil.P3(a.From), CadUtil.P3(a.Homepass.Point));
                line.SetDatabaseDefaults(db);
                line.Layer = arrowLayer;
                // With mark colours on, a marked arrow gets its ACI colour from MarkColor, for
                // example 1 (red) for Far, and an unmarked one is ByLayer because MarkColor gives
                // 256; with them off, every arrow is ByLayer with 256.
                line.Color = Color.FromColorIndex(
                    profile.AutoArrowMarkColors && a.Mark != ArrowMark.None ? ColorMethod.ByAci : ColorMethod.ByLayer,
                    profile.AutoArrowMarkColors ? MarkColor(a.Mark) : (short)256);
                // Group 1001 names the registered application and 1000 adds a text; the rerun test
                // only checks that the application's XDATA is present, not this text.
                line.XData = new ResultBuffer(new TypedValue(1001, AutoArrowApp), new TypedValue(1000, "KJTAUTOARROW"));
                model.AppendEntity(line);
                tr.AddNewlyCreatedDBObject(line, true);
            }
            // A homepass with no pole on its road gets a 3 m red circle at it, on the arrow layer,
            // stamped with the same XDATA so a rerun can erase it.
            foreach (var hp in plan.NoArrow)
            {
                // Radius 3 drawing units around the homepass text point, in ACI 1 (red).
                var mark = new Circle(CadUtil.P3(hp.Point), Vector3d.ZAxis, 3.0);
                mark.SetDatabaseDefaults(db);
                mark.Layer = arrowLayer;
                mark.Color = Color.FromColorIndex(ColorMethod.ByAci, 1);
                mark.XData = new ResultBuffer(new TypedValue(1001, AutoArrowApp), new TypedValue(1000, "NO POLE ON ITS ROAD"));
                model.AppendEntity(mark);
                tr.AddNewlyCreatedDBObject(mark, true);
            }
            // The skip list is written to the drawing only after this commit, so it changes only
            // when the arrows were drawn.
            tr.Commit();
            // The new list keeps saved handles of homepass outside this area and adds the current
            // skip set: saved A,B with A in the area and skip now C gives B,C. It is compared with
            // the old list as joined text and written only when different.
            var kept = string.Join(",", savedSkip.Where(h => !houses.Any(x => x.Handle.Equals(h, StringComparison.OrdinalIgnoreCase))).Concat(skip.Select(h => h.Handle)));
            if (kept != string.Join(",", savedSkip))
            {
                DrawingStore.Write(db, AutoArrowSkipKey, kept);
            }
            // Counts per mark for the summary, matching MarkColor: Far is red, Crossed yellow,
            // Long orange.
            var red = plan.Arrows.Count(a => a.Mark == ArrowMark.Far);
            var yellow = plan.Arrows.Count(a => a.Mark == ArrowMark.Crossed);
            var orange = plan.Arrows.Count(a => a.Mark == ArrowMark.Long);
            // A planned FAT marked Existing is one already in the drawing and reused; the rest are
            // new FAT poles.
            var newPoles = plan.Fats.Count(f => !f.Existing);
            var reused = plan.Fats.Count(f => f.Existing);
            // The summary goes first because Report prints items[0] on the command line.
            var items = new List<CheckItem>
            {
                new(Severity.Info, "Auto arrows", L.T($"{plan.Arrows.Count} ARROW lines from {newPoles} new FAT poles" + (reused > 0 ? $" and {reused} existing FATs" : "")
                    + $" ({plan.Skipped} homepass skipped" + (plan.NoArrow.Count > 0 ? $", {plan.NoArrow.Count} without an arrow - no pole on their road, red circle" : "")
                    + $"). {red + yellow + orange} marked for checking (red {red} / yellow {yellow} / orange {orange})."
                    + " Next: FAT on Poles (KJTFATPOLE), then FAT Area (KJTFATAREA).",
                    $"{plan.Arrows.Count} garis ARROW dari {newPoles} tiang FAT baru" + (reused > 0 ? $" dan {reused} FAT yang ada" : "")
                    + $" ({plan.Skipped} homepass dilewati" + (plan.NoArrow.Count > 0 ? $", {plan.NoArrow.Count} tanpa arrow - tidak ada tiang di jalannya, lingkaran merah" : "")
                    + $"). {red + yellow + orange} ditandai untuk dicek (merah {red} / kuning {yellow} / oranye {orange})."
                    + " Berikutnya: FAT di Tiang (KJTFATPOLE), lalu FAT Area (KJTFATAREA).")),
            };
            // Planner warnings keep their own locations, so each can be zoomed to from the list.
            items.AddRange(plan.Warnings.Select(w => new CheckItem(Severity.Warning, "Auto arrows", w.Message, w.Location)));
            // Places are listed again with the final skip set, so skipped homepass no longer show
            // as too far from a pole.
            items.AddRange(PlaceItems(prep.Places(skip)));  // left out and beyond reach: say so, do not invent an arrow
            // Marked arrows are listed with the highest mark value first and, within one mark, the
            // longest drop first.
            foreach (var a in plan.Arrows.Where(a => a.Mark != ArrowMark.None).OrderByDescending(a => a.Mark).ThenByDescending(a => a.Drop))
            {
                items.Add(new CheckItem(Severity.Warning, "Auto arrows",
                    a.Mark == ArrowMark.Far
                        ? L.T($"Red: \"{a.Homepass.Text}\" is more than {profile.MaxPoleToHomepass:0.#} m from every pole (drop {a.Drop:0} m).",
                            $"Merah: \"{a.Homepass.Text}\" lebih dari {profile.MaxPoleToHomepass:0.#} m dari semua tiang (drop {a.Drop:0} m).")
                        : a.Mark == ArrowMark.Crossed
                            ? L.T($"Yellow: the arrow to \"{a.Homepass.Text}\" crosses an arrow of another FAT (a swap would break the {profile.MaxDropLength:0} m drop).",
                                $"Kuning: arrow ke \"{a.Homepass.Text}\" memotong arrow FAT lain (ditukar akan melewati drop {profile.MaxDropLength:0} m).")
                            : L.T($"Orange: \"{a.Homepass.Text}\" drop {a.Drop:0} m (over {profile.AutoArrowCheckDrop:0} m).",
                                $"Oranye: \"{a.Homepass.Text}\" drop {a.Drop:0} m (lebih dari {profile.AutoArrowCheckDrop:0} m)."),
                    a.Homepass.Point));
            }
            // Every item that is not Info counts as a warning in the summary line.
            Report(s, items, items.Count(i => i.Severity != Severity.Info), "Auto arrows", "KJTAUTOARROW");
        });
    }

    /// <summary>The check colour of a marked arrow: red far, yellow crossed, orange long.</summary>
    private static short MarkColor(ArrowMark mark) => mark switch
    {
        ArrowMark.Far => 1, ArrowMark.Crossed => 2, ArrowMark.Long => 30, _ => 256,
    };

    /// <summary>One check item per place farther from a pole than the limit.</summary>
    private static IEnumerable<CheckItem> PlaceItems(List<MissingPolePlace> places) =>
        places.Select(x =>
        {
            // The sample names up to four homepass texts and adds ", ..." when there are more; six
            // homepass give four names and the ellipsis.
            var sample = string.Join(", ", x.Homepass.Take(4).Select(h => h.Text)) + (x.Homepass.Count > 4 ? ", ..." : "");
            // A place where some homepass cannot get an arrow is an Error, otherwise a Warning;
            // the message checks NoRoadPole first, then NoArrow, and each item points at the
            // place's Suggested position.
            return new CheckItem(x.NoArrow ? Severity.Error : Severity.Warning, "Missing pole",
                x.NoRoadPole
                    ? L.T($"{x.Homepass.Count} homepass with no pole on the road they face: {sample} - put a pole on that road here (red circle on them).",
                        $"{x.Homepass.Count} homepass tanpa tiang di jalan yang dihadapnya: {sample} - taruh tiang di jalan itu di sini (lingkaran merah).")
                    : x.NoArrow
                        ? L.T($"{x.Homepass.Count} homepass up to {x.Farthest:0} m from a pole, some can't get an arrow (drop limit): {sample} - put a pole near here.",
                            $"{x.Homepass.Count} homepass sampai {x.Farthest:0} m dari tiang, sebagian tidak bisa diberi arrow (batas drop): {sample} - taruh tiang di dekat sini.")
                    : L.T($"{x.Homepass.Count} homepass up to {x.Farthest:0} m from a pole: {sample} - a pole near here helps.",
                        $"{x.Homepass.Count} homepass sampai {x.Farthest:0} m dari tiang: {sample} - tiang di dekat sini membantu."),
                x.Suggested);
        });

    /// <summary>Registered once per drawing: AutoArrow stamps its lines and circles with this.</summary>
    private static void EnsureAutoArrowApp(Transaction tr, Database db)
    {
        // The table is opened for read; UpgradeOpen is needed only when the name is absent, and
        // the new record must be handed to the transaction after Add.
        var apps = (RegAppTable)tr.GetObject(db.RegAppTableId, OpenMode.ForRead);
        if (apps.Has(AutoArrowApp))
        {
            return;
        }
        apps.UpgradeOpen();
        var record = new RegAppTableRecord { Name = AutoArrowApp };
        apps.Add(record);
        tr.AddNewlyCreatedDBObject(record, true);
    }

    /// <summary>The FAT blocks, homepass texts, ARROW lines, DENAH and FAT AREAs of the model space.</summary>
    private static Drawing Read(Transaction tr, Database db, ToolProfile p)
    {
        // Used by FatArea and FatArrow. Unlike AutoArrow's reader, a FAT block must match both the
        // FAT layer and the FAT block name and must carry the ID attribute, or it is skipped;
        // poles, cables and XDATA stamps are not read.
        var d = new Drawing();
        foreach (var id in CadUtil.ModelSpace(tr, db))
        {
            if (tr.GetObject(id, OpenMode.ForRead) is not Entity e || !CadUtil.IsVisible(tr, e))
            {
                continue;
            }
            var layer = e.Layer;
            switch (e)
            {
            case BlockReference b:
                if (Wildcard.IsMatch(layer, p.FatLayer) && CadUtil.EffectiveName(tr, b).Equals(p.FatBlock, StringComparison.OrdinalIgnoreCase))
                {
                    if (CadUtil.Attribute(tr, b, p.FatIdTag) is { } fid)
                    {
                        d.Fats.Add(new FatBlock(fid, CadUtil.XY(b.Position), CadUtil.Handle(b)));
                    }
                }
                break;
            case DBText t when Wildcard.IsMatch(layer, p.HomepassLayer):
                d.Texts.Add(new PointText(t.TextString, CadUtil.XY(CadUtil.TextPoint(t)), CadUtil.Handle(t)));
                break;
            // An ARROW line is tested before a DENAH line, so a layer that matches both patterns
            // is read as ARROW.
            case Line l when Wildcard.IsMatch(layer, p.ArrowLayer):
                d.Arrows.Add(new Segment(CadUtil.XY(l.StartPoint), CadUtil.XY(l.EndPoint), CadUtil.Handle(l)));
                break;
            case Polyline pl when Wildcard.IsMatch(layer, p.ArrowLayer) && pl.NumberOfVertices >= 2:
                d.Arrows.Add(new Segment(CadUtil.XY(pl.StartPoint), CadUtil.XY(pl.EndPoint), CadUtil.Handle(pl)));
                break;
            case Line l when Wildcard.IsMatch(layer, p.DenahLayer):
                d.Denah.Add([CadUtil.XY(l.StartPoint), CadUtil.XY(l.EndPoint)]);
                break;
            // LWPOLYLINE may carry bulges, so keep those arc-flattened.
            case Curve c when Wildcard.IsMatch(layer, p.DenahLayer) || Wildcard.IsMatch(layer, p.FatAreaLayer):
                // DENAH and FAT AREA curves both come through here. A route needs at least two
                // points, and a closed one gets its first point appended. DENAH keeps open and
                // closed routes; a FAT AREA is kept only when closed, with its ObjectId so FatArea
                // can erase it.
                var route = c is Polyline poly ? WithArcs(poly) : CadUtil.Vertices(tr, c);
                if (route == null || route.Count < 2)
                {
                    break;
                }
                if (CadUtil.IsClosed(c))
                {
                    route.Add(route[0]);
                }
                if (Wildcard.IsMatch(layer, p.DenahLayer))
                {
                    d.Denah.Add(route);
                }
                else if (CadUtil.IsClosed(c))
                {
                    d.FatAreas.Add((id, route));
                }
                break;
            }
        }
        return d;
    }

    /// <summary>A polyline's vertices with its arcs (bulges) flattened into points; CadUtil.Vertices
    /// alone would give straight chords.</summary>
    internal static List<XY> WithArcs(Polyline pl)
    {
        // Each vertex is added, followed by the inner points of its outgoing arc; a segment's end
        // comes from the next vertex, and for a closed polyline the caller appends the first point
        // again.
        var pts = new List<XY>();
        var n = pl.NumberOfVertices;
        // A closed polyline has n segments and an open one n - 1; the last vertex of an open
        // polyline has no outgoing segment, so its bulge is not read.
        var last = pl.Closed ? n : n - 1;
        for (var v = 0; v < n; v++)
        {
            pts.Add(CadUtil.XY(pl.GetPoint3dAt(v)));
            var bulge = v < last ? pl.GetBulgeAt(v) : 0.0;
            // Straight segments and zero-length segments add no extra points.
            if (Math.Abs(bulge) < 1e-9 || pl.GetPoint2dAt(v).GetDistanceTo(pl.GetPoint2dAt((v + 1) % n)) < 1e-9)
            {
                continue;
            }
            // About one point per 10 degrees of arc.
            var steps = Math.Max(2, (int)Math.Ceiling(4 * Math.Atan(Math.Abs(bulge)) * 180 / Math.PI / 10));
            for (var s = 1; s < steps; s++)
            {
                // Polyline parameters v to v + 1 cover segment v, so v + s/steps is a point inside
                // that arc.
                pts.Add(CadUtil.XY(pl.GetPointAtParameter(v + (double)s / steps)));
            }
        }
        return pts;
    }

    /// <summary>
    /// KJTFATAREA: builds a closed FAT AREA polyline for each FAT block in the chosen area from its
    /// homepass and ARROW lines. It replaces old AREAs that hold those homepass and keeps the
    /// others as obstacles for the new ones.
    /// </summary>
    [CommandMethod("KJTFATAREA")]
    public static void FatArea()
    {
        CommandScope.Run("FAT area", scope =>
        {
            var s = scope;
            var ed = s.Editor;
            var db = s.Document.Database;
            var p = ProfileStore.ForCommand(db);
            var area = AskArea(ed, db, L.T("FAT blocks to make FAT AREAs for", "Blok FAT yang dibuatkan FAT AREA"));
            if (area is { Count: < 3 })
            {
                return;
            }

            using var tr = db.TransactionManager.StartTransaction();
            // Read keeps only FAT blocks that carry an ID attribute, which the no-block message
            // below relies on.
            var d = Read(tr, db, p);
            var fats = d.Fats;
            var oldAreas = d.FatAreas;
            // The FAT blocks in the chosen area get new AREAs; an old AREA is replaced when it holds one
            // of their homepasses, the other old AREAs stay.
            var generate = fats.Where(f => area == null || Planar.PointInPolygon(f.Point, area)).ToList();
            if (generate.Count == 0)
            {
                s.Write(L.T($"No {p.FatBlock} block (layer {p.FatLayer}) with a {p.FatIdTag} attribute in the chosen area.",
                    $"Tidak ada blok {p.FatBlock} (layer {p.FatLayer}) dengan atribut {p.FatIdTag} di area yang dipilih."));
                return;
            }
            // MaxDropLength also serves as the farthest distance at which a homepass without an
            // arrow may be added to a FAT.
            var options = new FatAreaOptions
            {
                GapClose = p.FatAreaGapClose,
                Reach = p.FatAreaReach,
                Bridge = p.FatAreaBridge,
                MaxBridge = p.FatAreaMaxBridge,
                Inset = p.FatAreaInset,
                FallbackBox = p.FatAreaFallbackBox,
                AddHomepassWithoutArrow = p.FatAreaAddWithoutArrow,
                MaxHomepassPerFat = (int)p.MaxHpPerFat,
                MaxAddDistance = p.MaxDropLength,
            };
            // First without adding: how many homepass near these FATs have no ARROW line.
            var links = FatAreaBuilder.Assign(fats, generate, d.Texts, d.Arrows, new FatAreaOptions { AddHomepassWithoutArrow = false });
            var linked = links.Values.SelectMany(v => v).ToHashSet();
            var unlinked = d.Texts.Count(t => !linked.Contains(t) && generate.Any(f => Planar.Distance(f.Point, t.Point) <= options.MaxAddDistance));
            if (unlinked > 0)
            {
                // The default shown is the profile's policy; Enter keeps it and only an explicit
                // keyword changes it.
                var action = ed.GetKeywords(new PromptKeywordOptions(L.T($"\n{unlinked} HOMEPASS text(s) near these FATs have no ARROW line - [Add to nearest FAT/Leave out] <{(options.AddHomepassWithoutArrow ? "Add" : "Leave")}>: ",
                    $"\n{unlinked} teks HOMEPASS dekat FAT ini tidak punya garis ARROW - [Add to nearest FAT/Leave out] <{(options.AddHomepassWithoutArrow ? "Add" : "Leave")}>: "), "Add Leave") { AllowNone = true });
                CommandScope.Check(action.Status);
                if (action.Status == PromptStatus.OK)
                {
                    options.AddHomepassWithoutArrow = action.StringResult == "Add";
                }
            }
            // Then under the chosen policy.
            links = FatAreaBuilder.Assign(fats, generate, d.Texts, d.Arrows, options);
            // A generated FAT with no entry in links adds no homepass.
            var ownHps = generate.Where(links.ContainsKey).SelectMany(f => links[f]).ToList();
            // An old AREA is replaced as a whole when any homepass assigned to the generated FATs
            // lies inside its loop, even one among twenty.
            var replaced = oldAreas.Where(x => ownHps.Any(h => Planar.PointInPolygon(h.Point, x.Loop))).ToList();
            // The old AREAs that hold none of these homepasses stay, and the new ones keep clear of them.
            var othersAreas = oldAreas.Except(replaced).Select(x => (IReadOnlyList<XY>)x.Loop).ToList();
            // Build gets every FAT, the generated ones to draw for, the DENAH routes and the kept
            // AREAs to stay clear of; its Added list pairs a homepass (Item1) with the FAT (Item2)
            // it was added to.
            var added = FatAreaBuilder.Build(fats, generate, d.Texts, d.Arrows, d.Denah, othersAreas, options);
            // Only additions to the generated FATs are counted and may get arrows.
            var ownAdded = added.Added.Where(a => generate.Contains(a.Item2)).ToList();
            var arrowsDrawn = 0;
            if (ownAdded.Count > 0)
            {
                var ans = ed.GetKeywords(new PromptKeywordOptions(L.T($"\n{ownAdded.Count} homepass(es) without an ARROW line were added to the nearest FAT. Draw their ARROW lines? [Yes/No] <No>: ",
                    $"\n{ownAdded.Count} homepass tanpa garis ARROW ditambahkan ke FAT terdekat. Gambar garis ARROW-nya? [Yes/No] <No>: "), "Yes No") { AllowNone = true });
                CommandScope.Check(ans.Status);
                if (ans.Status == PromptStatus.OK && ans.StringResult == "Yes")
                {
                    // Arrows are drawn from FAT to homepass, without the AutoArrow stamp, on the
                    // same transaction.
                    arrowsDrawn = DrawArrows(tr, db, p, ownAdded.Select(a => new NewArrow(a.Item2, a.Item1)));
                }
            }
            // Old AREAs are erased only after every prompt has been answered.
            foreach (var old in replaced)
            {
                tr.GetObject(old.Id, OpenMode.ForWrite).Erase();
            }
            // New AREAs go on the first of the comma-separated FAT AREA layers.
            var layer = p.FatAreaLayer.Split(',')[0].Trim();
            CadUtil.EnsureLayer(tr, db, layer);
            var model = CadUtil.ModelSpace(tr, db, OpenMode.ForWrite);
            foreach (var area2 in added.Areas)
            {
                var pl = new Polyline();
                pl.SetDatabaseDefaults(db);
                for (var i = 0; i < area2.Ring.Count; i++)
                {
                    // Ring points become straight vertices with zero bulge and zero widths;
                    // ConstantWidth then sets the whole outline's width from the profile.
                    pl.AddVertexAt(i, new Point2d(area2.Ring[i].X, area2.Ring[i].Y), 0, 0, 0);
                }
                pl.Closed = true;
                pl.Layer = layer;
                pl.Color = Color.FromColorIndex(ColorMethod.ByLayer, 256);
                pl.ConstantWidth = p.FatAreaWidth;
                model.AppendEntity(pl);
                tr.AddNewlyCreatedDBObject(pl, true);
            }
            tr.Commit();
            var items = new List<CheckItem>
            {
                new(Severity.Info, "FAT area", L.T($"{added.Areas.Count} FAT AREA(s) made for {generate.Count} FAT block(s), {replaced.Count} old FAT AREA(s) replaced, ",
                    $"{added.Areas.Count} FAT AREA dibuat untuk {generate.Count} blok FAT, {replaced.Count} FAT AREA lama diganti, ")
                    + L.T($"{added.Areas.Sum(a => a.Homepasses.Count)} homepasses ({ownAdded.Count} without an ARROW line, {arrowsDrawn} ARROW line(s) drawn).",
                    $"{added.Areas.Sum(a => a.Homepasses.Count)} homepass ({ownAdded.Count} tanpa garis ARROW, {arrowsDrawn} garis ARROW digambar).")),
            };
            // The shared design-copy message is reworded with Replace; if the message lacks that
            // sentence it stays as it is.
            if (DesignCopies.Detect(generate) is { } copy)
            {
                items.Add(new CheckItem(Severity.Warning, "FAT area", DesignCopies.Message(copy, "FAT IDs").Replace(
                    "Counts, lengths and the KMZ include both copies",
                    "FAT AREAs were made in both copies")));
            }
            items.AddRange(added.Areas.Select(a => new CheckItem(Severity.Info, "FAT area", L.T($"FAT {a.Fat.Id}: {a.Homepasses.Count} homepasses.", $"FAT {a.Fat.Id}: {a.Homepasses.Count} homepass."), a.Fat.Point)));
            items.AddRange(added.Warnings.Select(w => new CheckItem(Severity.Warning, "FAT area", w.Message, w.Location)));
            // Only the builder's warnings are counted; the copy warning is listed but not counted.
            Report(s, items, added.Warnings.Count, "FAT area", "KJTFATAREA");
        });
    }

    /// <summary>
    /// KJTFATARROW: draws the ARROW lines missing between each FAT and the homepasses of the FAT AREA
    /// around it.
    /// </summary>
    [CommandMethod("KJTFATARROW")]
    public static void FatArrow()
    {
        CommandScope.Run("FAT arrows", scope =>
        {
            var s = scope;
            var ed = s.Editor;
            var db = s.Document.Database;
            var p = ProfileStore.ForCommand(db);
            var area = AskArea(ed, db, L.T("FAT AREAs to draw ARROW lines for", "FAT AREA yang dibuatkan garis ARROW"));
            if (area is { Count: < 3 })
            {
                return;
            }

            using var tr = db.TransactionManager.StartTransaction();
            var d = Read(tr, db, p);
            // Each ring carries the handle of its polyline as text.
            var rings = d.FatAreas.Select(a => new FatAreaRing(a.Loop, a.Id.Handle.ToString())).ToList();
            // Every FAT AREA of the drawing counts as a boundary; only those touching the chosen area are worked on.
            var judged = rings.Where(a => area == null || Planar.CurveTouchesPolygon(a.Ring, area)).ToList();
            if (judged.Count == 0)
            {
                s.Write(L.T($"No closed FAT AREA polyline (layer {p.FatAreaLayer}) in the chosen area.",
                    $"Tidak ada polyline FAT AREA tertutup (layer {p.FatAreaLayer}) di area yang dipilih."));
                return;
            }
            // The judged rings are the ones to fill, and every ring is passed as well; MaxHpPerFat
            // is truncated to an int.
            var res = FatArrowBuilder.Build(d.Fats, d.Texts, d.Arrows, judged, rings, 1.0, (int)p.MaxHpPerFat);
            var drawn = DrawArrows(tr, db, p, res.Arrows);
            tr.Commit();

            var items = new List<CheckItem>
            {
                new(Severity.Info, "FAT arrows", L.T($"{drawn} ARROW line(s) drawn for {res.Areas.Count} of {judged.Count} FAT AREA(s).",
                    $"{drawn} garis ARROW digambar untuk {res.Areas.Count} dari {judged.Count} FAT AREA.")),
            };
            // Copy detection looks at FATs whose point lies in the area, unlike the ring test,
            // which only needs a touch.
            if (DesignCopies.Detect(d.Fats.Where(f => area == null || Planar.PointInPolygon(f.Point, area))) is { } copy)
            {
                items.Add(new CheckItem(Severity.Warning, "FAT arrows",
                    DesignCopies.Message(copy, "FAT IDs").Replace(
                        "Counts, lengths and the KMZ include both copies",
                        "The ANNOTATION copy has no ARROW lines to follow")));
            }
            // Each res.Areas entry gives the FAT as Item2 and its homepass count as Item3; the
            // FAT's new-arrow count is taken from res.Arrows.
            items.AddRange(res.Areas.Select(a => new CheckItem(Severity.Info, "FAT arrows",
                L.T($"FAT {a.Item2.Id}: {res.Arrows.Count(x => Equals(x.Fat, a.Item2))} new ARROW line(s), {a.Item3} homepasses.",
                    $"FAT {a.Item2.Id}: {res.Arrows.Count(x => Equals(x.Fat, a.Item2))} garis ARROW baru, {a.Item3} homepass."),
                a.Item2.Point)));
            items.AddRange(res.Warnings.Select(w => new CheckItem(Severity.Warning, "FAT arrows", w.Message, w.Location)));
            Report(s, items, res.Warnings.Count, "FAT arrows", "KJTFATARROW");
        });
    }

    /// <summary>Draws the given ARROW lines, FAT to homepass, ByLayer on the first ARROW layer, and
    /// returns how many were drawn.</summary>
    private static int DrawArrows(Transaction tr, Database db, ToolProfile p, IEnumerable<NewArrow> arrows)
    {
        // Lines go on the first comma-separated ARROW layer and carry no XDATA stamp, so
        // KJTAUTOARROW treats them as existing arrows and never erases them.
        var layer = p.ArrowLayer.Split(',')[0].Trim();
        CadUtil.EnsureLayer(tr, db, layer);
        var model = CadUtil.ModelSpace(tr, db, OpenMode.ForWrite);
        // The count is taken while the sequence is drawn, so a lazily built sequence is enumerated
        // only once.
        var n = 0;
        foreach (var a in arrows)
        {
            var line = new Line(CadUtil.P3(a.Fat.Point), CadUtil.P3(a.Homepass.Point));
            line.SetDatabaseDefaults(db);
            line.Layer = layer;
            line.Color = Color.FromColorIndex(ColorMethod.ByLayer, 256);
            model.AppendEntity(line);
            tr.AddNewlyCreatedDBObject(line, true);
            n++;
        }
        return n;
    }

    /// <summary>
    /// The window, MASTER, boundary or polygon the commands work in, in world coordinates: null for
    /// the whole drawing, an empty list when the window's other corner is not given.
    /// </summary>
    private static List<XY>? AskArea(Editor ed, Database db, string what)
    {
        // AllowNone lets Enter choose the default All.
        var prompt = new PromptPointOptions(L.T("\n" + what + " - first corner of a window or [Master/Boundary/Polygon/All] <All>: ",
            "\n" + what + " - sudut pertama window atau [Master/Boundary/Polygon/All] <All>: ")) { AllowNone = true };
        prompt.Keywords.Add("Master");
        prompt.Keywords.Add("Boundary");
        prompt.Keywords.Add("Polygon");
        prompt.Keywords.Add("All");
        var first = ed.GetPoint(prompt);
        CommandScope.Check(first.Status);
        // Picked points are in the current UCS; the four corners are built with Z set to 0 and
        // moved to world coordinates, so in a rotated UCS the window becomes a rotated ring in
        // world XY.
        var ucs = ed.CurrentUserCoordinateSystem;
        if (first.Status == PromptStatus.OK)
        {
            var other = ed.GetCorner(L.T("\nOther corner: ", "\nSudut lainnya: "), first.Value);
            CommandScope.Check(other.Status);
            if (other.Status != PromptStatus.OK)
            {
                // An empty list, not null, so the callers stop on Count < 3 instead of taking the
                // whole drawing.
                return [];
            }
            var p0 = first.Value;
            var p1 = other.Value;
            return new[]
            {
                new Point3d(p0.X, p0.Y, 0), new Point3d(p1.X, p0.Y, 0), new Point3d(p1.X, p1.Y, 0), new Point3d(p0.X, p1.Y, 0),
            }
                .Select(q => CadUtil.XY(q.TransformBy(ucs))).ToList();
        }
        // Enter and All both mean the whole drawing.
        if (first.Status == PromptStatus.None || first.StringResult == "All")
        {
            return null;
        }
        // Master and Boundary are handed to AreaInput with the database; any other keyword left
        // here is Polygon.
        return first.StringResult switch
        {
            "Master" => AreaInput.Master(ed, db),
            "Boundary" => AreaInput.Boundary(ed, db),
            _ => AreaInput.Polygon(ed),
        };
    }

    /// <summary>
    /// The first item is the summary: its message plus the warning count goes to the command line.
    /// With a UI the whole list goes to the check window; without one, the remaining items are
    /// printed as "[Severity] message". Every caller here passes a summary item first.
    /// </summary>
    internal static void Report(CommandScope scope, List<CheckItem> items, int warnings, string title, string command)
    {
        scope.Write(items[0].Message + L.T($" {warnings} warning(s).", $" {warnings} peringatan."));
        if (PluginEntry.HasUi)
        {
            Show(scope.Document.Name, items, title, command);
        }
        else
        {
            foreach (var i in items.Skip(1))
            {
                scope.Write($"[{i.Severity}] {i.Message}");
            }
        }
    }

    /// <summary>
    /// Kept out of line so that Report's body does not itself reference CheckWindow; the window
    /// type is resolved only when Show runs, which Report does only with a UI.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void Show(string drawing, List<CheckItem> items, string title, string command)
    {
        // A new window is made when none exists or the old one is not loaded; otherwise the loaded
        // one is refilled with this report and brought to the front.
        if (_window == null || !_window.IsLoaded)
        {
            _window = new CheckWindow();
            // Clearing the field on close makes the next report open a fresh window.
            _window.Closed += (_, _) => _window = null;
            _window.Load(drawing, items, title, command);
            Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModelessWindow(_window);
        }
        else
        {
            _window.Load(drawing, items, title, command);
            _window.Activate();
        }
    }

    /// <summary>
    /// KJTFATPOLE: puts a FAT block on each pole the ARROW lines start from, writes its homepass count
    /// and moves those ARROW starts onto it. A pole that has a FAT already gets nothing new. The FAT
    /// blocks then get their IDs from KJTAUTOPOLE / KJTRENUMBER.
    /// </summary>
    [CommandMethod("KJTFATPOLE")]
    public static void FatPole()
    {
        CommandScope.Run("FAT on poles", scope =>
        {
            var s = scope;
            var ed = s.Editor;
            var db = s.Document.Database;
            var p = ProfileStore.ForCommand(db);
            var area = AskArea(ed, db, L.T("Poles with ARROW lines to put a FAT on", "Tiang dengan garis ARROW yang diberi FAT"));
            if (area is { Count: < 3 })
            {
                return;
            }
            // The distance from a pole within which an arrow end counts as starting there; the 1 m
            // in the loose-arrow warning text is written separately and must follow any change
            // here.
            var reach = 1.0;  // a pole to the drawn end of the ARROW lines that start there
            // Ensure is given the FAT block name, and a non-empty result stops the command before
            // anything is read; the BlockTable lookup further down relies on the block being
            // present after this check.
            if (ZalmerelBlockLibrary.Ensure(db, [p.FatBlock], null, s.Write).Count > 0)
            {
                s.Write(L.T($"Block {p.FatBlock} is not in the drawing or the ZALMEREL block library - nothing done.",
                    $"Blok {p.FatBlock} tidak ada di drawing maupun library blok ZALMEREL - tidak ada yang dikerjakan."));
                return;
            }

            // A block named or layered as a FAT is an existing FAT; poles count only in the chosen area,
            // an arrow when either of its ends is in it.
            var poleBlocks = new[] { p.NewPoleBlock, p.PoleBlock }.Concat(p.ExistingPoleBlockList)
                .Where(n => n.Length > 0).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var poles = new List<PolePoint>();
            var fatXYs = new List<XY>();
            var arrows = new List<Segment>();
            var arrowIds = new Dictionary<Segment, ObjectId>();
            bool InArea(XY q) => area == null || Planar.PointInPolygon(q, area);
            var houses = new List<XY>();
            using var tr = db.TransactionManager.StartTransaction();
            foreach (var id in CadUtil.ModelSpace(tr, db))
            {
                if (tr.GetObject(id, OpenMode.ForRead) is not Entity entity || !CadUtil.IsVisible(tr, entity))
                {
                    continue;
                }
                var layer = entity.Layer;
                switch (entity)
                {
                case BlockReference block:
                    var name = CadUtil.EffectiveName(tr, block);
                    var at = CadUtil.XY(block.Position);
                    // FAT positions are collected from the whole drawing regardless of area, while
                    // poles are kept only inside it, each with its ObjectId.
                    if (name.Equals(p.FatBlock, StringComparison.OrdinalIgnoreCase) || Wildcard.IsMatch(layer, p.FatLayer))
                    {
                        fatXYs.Add(at);
                    }
                    else if ((poleBlocks.Contains(name) || Wildcard.IsMatch(layer, p.PoleLayerPattern)) && InArea(at))
                    {
                        poles.Add(new PolePoint(id, at));
                    }
                    break;
                case DBText txt when Wildcard.IsMatch(layer, p.HomepassLayer):
                    // Homepass points come from the whole drawing, not only the area.
                    houses.Add(CadUtil.XY(CadUtil.TextPoint(txt)));
                    break;
                case Line line when Wildcard.IsMatch(layer, p.ArrowLayer):
                    var segment = new Segment(CadUtil.XY(line.StartPoint), CadUtil.XY(line.EndPoint), CadUtil.Handle(line));
                    // An arrow counts when either end is in the area; arrowIds maps its segment
                    // back to the entity so a snap can edit it.
                    if (InArea(segment.Start) || InArea(segment.End))
                    {
                        arrows.Add(segment);
                        arrowIds[segment] = id;
                    }
                    break;
                case Polyline pl when Wildcard.IsMatch(layer, p.ArrowLayer) && pl.NumberOfVertices >= 2:
                    var seg = new Segment(CadUtil.XY(pl.StartPoint), CadUtil.XY(pl.EndPoint), CadUtil.Handle(pl));
                    if (InArea(seg.Start) || InArea(seg.End))
                    {
                        arrows.Add(seg);
                        arrowIds[seg] = id;
                    }
                    break;
                }
            }

            // The FAT poles are found only from ARROW lines, so with none in the area there is
            // nothing to plan.
            if (arrows.Count == 0)
            {
                s.Write(L.T($"No ARROW line (layer {p.ArrowLayer}) in the chosen area: the FAT poles are found from the ARROW lines to the homepasses.",
                    $"Tidak ada garis ARROW (layer {p.ArrowLayer}) di area yang dipilih: tiang FAT dicari dari garis ARROW ke homepass."));
                return;
            }

            // The planner gets the poles, arrows, homepass points, existing FAT positions and the
            // reach.
            var plan = FatPolePlanner.Plan(poles, arrows, houses, fatXYs, reach);
            var todo = plan.Poles.Where(f => !f.HasFat).ToList();          // an existing FAT gets nothing new
            var fatLayer = p.FatLayer.Split(',')[0].Trim();
            CadUtil.EnsureLayer(tr, db, fatLayer);
            var model = CadUtil.ModelSpace(tr, db, OpenMode.ForWrite);
            // The FAT block is looked up by name in the BlockTable opened for read.
            var blockId = ((BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead))[p.FatBlock];
            var snapped = 0;
            foreach (var f in todo)
            {
                // The FAT is inserted at the pole point on the first FAT layer at scale 1, and the
                // pole's homepass count goes into the FatHpTag attribute.
                var block = KmzImportEngine.InsertBlock(tr, model, blockId, CadUtil.P3(f.Pole.Point), fatLayer, 1);
                CadUtil.SetAttribute(tr, block, p.FatHpTag, f.Homepasses.ToString());
                // The arrow's end snap moves the arrow only: the pole stays where it is.
                foreach (var snap in f.Snaps)
                {
                    var at = CadUtil.P3(f.Pole.Point);
                    // A line's end is set directly; for a polyline the first or last vertex is
                    // moved. The pole block itself is never moved.
                    if (tr.GetObject(arrowIds[snap.Arrow], OpenMode.ForWrite) is Line l)
                    {
                        if (snap.AtStart)
                        {
                            l.StartPoint = at;
                        }
                        else
                        {
                            l.EndPoint = at;
                        }
                    }
                    else if (tr.GetObject(arrowIds[snap.Arrow], OpenMode.ForWrite) is Polyline pl)
                    {
                        pl.SetPointAt(snap.AtStart ? 0 : pl.NumberOfVertices - 1, new Point2d(at.X, at.Y));
                    }
                    // Counted once per snap for the summary.
                    snapped++;
                }
            }
            tr.Commit();
            var max = (int)p.MaxHpPerFat;  // capacity: a pole with more homepasses than a FAT takes is warned about
            var items = new List<CheckItem>
            {
                new(Severity.Info, "FAT poles", L.T($"{todo.Count} {p.FatBlock} block(s) put on the poles the ARROW lines start from ({todo.Sum(f => f.Homepasses)} homepasses), {snapped} ARROW start(s) moved onto the FAT"
                    + (plan.Poles.Count > todo.Count ? $", {plan.Poles.Count - todo.Count} pole(s) had a FAT already." : ".")
                    + (todo.Count > 0 ? " FAT IDs: KJTAUTOPOLE or KJTRENUMBER after the FDT and cables are drawn." : ""),
                    $"{todo.Count} blok {p.FatBlock} ditaruh di tiang tempat garis ARROW berawal ({todo.Sum(f => f.Homepasses)} homepass), {snapped} ujung ARROW dipindah ke FAT"
                    + (plan.Poles.Count > todo.Count ? $", {plan.Poles.Count - todo.Count} tiang sudah punya FAT." : ".")
                    + (todo.Count > 0 ? " ID FAT: KJTAUTOPOLE atau KJTRENUMBER setelah FDT dan kabel digambar." : ""))),
            };
            // Loose arrows start where no pole lies within reach, so no FAT is put there.
            items.AddRange(plan.Loose.Select(l => new CheckItem(Severity.Warning, "FAT poles",
                L.T($"{l.Arrows} ARROW line(s) start at {l.Point.X:0.00}, {l.Point.Y:0.00} with no pole within 1 m - no FAT put there.",
                    $"{l.Arrows} garis ARROW berawal di {l.Point.X:0.00}, {l.Point.Y:0.00} tanpa tiang dalam 1 m - tidak diberi FAT."), l.Point)));
            // The capacity check covers every planned pole, including those that already had a
            // FAT.
            items.AddRange(plan.Poles.Where(f => f.Homepasses > max).Select(f => new CheckItem(Severity.Warning, "FAT poles",
                L.T($"FAT pole with {f.Homepasses} homepasses (more than {max}).", $"Tiang FAT dengan {f.Homepasses} homepass (lebih dari {max})."), f.Pole.Point)));
            items.AddRange(todo.Select(f => new CheckItem(Severity.Info, "FAT poles",
                L.T($"FAT put on the pole: {f.Homepasses} homepasses" + (f.Snaps.Count > 0 ? $", {f.Snaps.Count} ARROW start(s) moved onto it." : "."),
                    $"FAT ditaruh di tiang: {f.Homepasses} homepass" + (f.Snaps.Count > 0 ? $", {f.Snaps.Count} ujung ARROW dipindah ke FAT." : ".")), f.Pole.Point)));
            // Loose arrows and over-capacity poles are the only Warning items counted.
            var warnings = items.Count(i => i.Severity == Severity.Warning);
            Report(s, items, warnings, "FAT poles", "KJTFATPOLE");
        });
    }

    /// <summary>
    /// Result of Read: FAT blocks with IDs, homepass texts, ARROW segments, DENAH routes, and
    /// closed FAT AREA loops with their ObjectIds so FatArea can erase the replaced ones.
    /// </summary>
    private sealed class Drawing
    {
        public List<FatBlock> Fats { get; } = new();
        public List<PointText> Texts { get; } = new();
        public List<Segment> Arrows { get; } = new();
        public List<IReadOnlyList<XY>> Denah { get; } = new();
        public List<(ObjectId Id, List<XY> Loop)> FatAreas { get; } = new();
    }
}
