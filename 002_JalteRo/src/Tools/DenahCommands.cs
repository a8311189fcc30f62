/*
 * Builds lot lines beside each house from road-edge polylines and house texts, taken from the
 * user's selection or from all of model space. A read-only transaction collects road vertices,
 * house points, earlier review lines and a count of existing DENAH lines. The lot builder turns
 * the roads and houses into segments. A second transaction erases the earlier review lines and
 * draws the new ones. Only if the user then answers Yes does a third transaction move review-layer
 * lines onto the first DENAH layer name. Every message is paired in English and Indonesian through
 * L.T.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using JalteRo.Cad;
using JalteRo.Core.Export;
using JalteRo.Core.Text;
using JalteRo.Export;
using JalteRo.Profiles;

namespace JalteRo.Tools;

/// <summary>
/// KJTDENAHLOT draws, beside each house, the part of the lot that belongs to it.
/// </summary>
/// <remarks>
/// The road edges are the DENAH polylines and the houses are the HOMEPASS texts. The new lot
/// lines are drawn on the lot review layer; running the command again replaces the previous
/// run's lines. When confirmed, the command moves them to the DENAH layer.
/// </remarks>
public class DenahCommands
{
    [CommandMethod("KJTDENAHLOT")]
    public static void DenahLots()
    {
        CommandScope.Run("DENAH lots", scope =>
        {
            var doc = scope.Document;
            var db = doc.Database;
            var ed = scope.Editor;

            var profile = ProfileStore.ForCommand(db);
            // When no selection comes back (null), the loop below scans every object in model
            // space instead.
            var ids = ExportService.PromptSelection(ed, L.T("the DENAH lots", "lot DENAH"));
            var roadLines = new List<IReadOnlyList<XY>>();
            var houses = new List<PointText>();
            var previous = new List<ObjectId>();
            var existing = 0;

            // An open-close transaction is enough here because this pass only reads.
            using (var tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                foreach (var id in ids ?? CadUtil.ModelSpace(tr, db, OpenMode.ForRead).Cast<ObjectId>().ToList())
                {
                    // Objects that are not entities, or are not visible, are skipped and never
                    // reach the layer tests.
                    if (tr.GetObject(id, OpenMode.ForRead) is not Entity entity || !CadUtil.IsVisible(tr, entity))
                    {
                        continue;
                    }

                    // The review-layer test runs before the switch. Anything on that layer is
                    // never treated as a road, a house or an existing DENAH line. Only its lines
                    // are remembered for erasing; other entity types on it are ignored.
                    if (Wildcard.IsMatch(entity.Layer, profile.DenahLotLayer))
                    {
                        if (entity is Line)
                        {
                            previous.Add(id);
                        }

                        continue;
                    }

                    switch (entity)
                    {
                        case Polyline polyline when Wildcard.IsMatch(entity.Layer, profile.DenahLayer):
                        {
                            // For a closed polyline the first vertex is appended again so the
                            // closing edge counts as road. A closed four-vertex outline yields
                            // five points.
                            var vertices = FatAreaCommands.WithArcs(polyline);
                            if (polyline.Closed && vertices.Count > 0)
                            {
                                vertices.Add(vertices[0]);
                            }

                            // A single point has no edge, so shorter vertex lists are dropped.
                            if (vertices.Count >= 2)
                            {
                                roadLines.Add(vertices);
                            }

                            break;
                        }

                        // Plain lines on the DENAH layer are only counted, for the warning after
                        // the report.
                        case Line when Wildcard.IsMatch(entity.Layer, profile.DenahLayer):
                            existing++;
                            break;

                        case DBText text when Wildcard.IsMatch(entity.Layer, profile.HomepassLayer):
                            // Each house is reduced to its text string, the XY of its text point
                            // and its handle.
                            houses.Add(new PointText(text.TextString, CadUtil.XY(CadUtil.TextPoint(text)), CadUtil.Handle(text)));
                            break;
                    }
                }
            }

            // Lots need at least one road edge and one house; otherwise the counts are reported
            // and nothing is changed.
            if (roadLines.Count == 0 || houses.Count == 0)
            {
                scope.Write(L.T(
                    $"Nothing to do: {roadLines.Count} DENAH polyline(s) (road edges on layer {profile.DenahLayer}) and {houses.Count} HOMEPASS text(s) in the area.",
                    $"Tidak ada yang dikerjakan: {roadLines.Count} polyline DENAH (tepi jalan di layer {profile.DenahLayer}) dan {houses.Count} teks HOMEPASS di area."));
                return;
            }

            // MaxDepth falls back to 0.01 when LotMeetWithin is zero or negative. MaxHalfWidth is
            // never below HalfWidth: a max of 3 and a half-width of 4 give 4.
            var options = new Core.Denah.LotOptions
            {
                DefaultDepth = profile.LotDepth,
                MaxDepth = profile.LotMeetWithin > 0 ? profile.LotMeetWithin : 0.01,
                HalfWidth = profile.LotHalfWidth,
                MaxHalfWidth = Math.Max(profile.LotMaxHalfWidth, profile.LotHalfWidth),
                MaxRoadDistance = profile.LotMaxRoadDistance,
                Frontage = profile.LotFrontage,
                ParallelMin = profile.LotParallelMin,
                MinWidth = profile.LotMinWidth,
            };

            scope.Write(L.T(
                $"Making lots for {houses.Count} homepass along {roadLines.Count} road edge(s) ...",
                $"Membuat lot untuk {houses.Count} homepass di sepanjang {roadLines.Count} tepi jalan ..."));
            var result = Core.Denah.LotBuilder.Build(roadLines, houses, options);

            using (var tr = db.TransactionManager.StartTransaction())
            {
                // Erasing the earlier lines in the same transaction as drawing the new ones means
                // both happen on the single commit, or neither does.
                foreach (var oid in previous)
                {
                    tr.GetObject(oid, OpenMode.ForWrite).Erase();
                }

                // the lot lines for review beside the roads, in a colour of their own.
                CadUtil.EnsureLayer(tr, db, profile.DenahLotLayer);
                var layers = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                var layer = (LayerTableRecord)tr.GetObject(layers[profile.DenahLotLayer], OpenMode.ForRead);
                // The colour changes to index 30 only while the layer still has index 7. A colour
                // the user has set on the layer is kept on later runs.
                if (layer.Color.ColorIndex == 7) // still the default white.
                {
                    layer.UpgradeOpen();
                    layer.Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, 30);
                }

                var space = CadUtil.ModelSpace(tr, db, OpenMode.ForWrite);
                // Each builder segment becomes a flat line at Z 0 on the review layer, with the
                // database defaults for other properties.
                foreach (var (from, to) in result.Lines)
                {
                    var line = new Line(new Point3d(from.X, from.Y, 0), new Point3d(to.X, to.Y, 0));
                    line.SetDatabaseDefaults(db);
                    line.Layer = profile.DenahLotLayer;
                    space.AppendEntity(line);
                    tr.AddNewlyCreatedDBObject(line, true);
                }

                tr.Commit();
            }

            var items = new List<CheckItem>
            {
                new(Severity.Info, "DENAH lots", L.T(
                    $"{result.Lines.Count} lot line(s) on layer {profile.DenahLotLayer} ({previous.Count} of an earlier run replaced): ",
                    $"{result.Lines.Count} garis lot di layer {profile.DenahLotLayer} ({previous.Count} dari proses sebelumnya diganti): ")
                    + L.T(
                        $"{result.RowHouses} homepass in rows along the roads, {result.SplitHouses} behind another house or far from the roads (a box of their own).",
                        $"{result.RowHouses} homepass berderet di sepanjang jalan, {result.SplitHouses} di belakang rumah lain atau jauh dari jalan (kotak sendiri)."), null),
            };

            // This warning appears only when hand-drawn DENAH lines were found, so the user can
            // compare them with the new ones.
            if (existing > 0)
            {
                items.Add(new(Severity.Warning, "DENAH lots", L.T(
                    $"The area already has {existing} DENAH line(s) (lots drawn by hand?) - the new lines are beside them on {profile.DenahLotLayer}; compare before keeping them.",
                    $"Area ini sudah punya {existing} garis DENAH (lot digambar manual?) - garis baru ada di sampingnya di {profile.DenahLotLayer}; bandingkan sebelum dipakai."), null));
            }

            // Each builder warning keeps its own location, so the report can point at it.
            items.AddRange(result.Warnings.Select(w => new CheckItem(Severity.Warning, "DENAH lots", w.Message, w.At)));
            FatAreaCommands.Report(scope, items, result.Warnings.Count, "DENAH lots", "KJTDENAHLOT");

            var options2 = new PromptKeywordOptions(L.T(
                $"\nPut the lot lines on layer {profile.DenahLayer} now [Yes/No] <No>: ",
                $"\nPindahkan garis lot ke layer {profile.DenahLayer} sekarang [Yes/No] <No>: "), "Yes No")
            { AllowNone = true };
            var ask = ed.GetKeywords(options2);
            CommandScope.Check(ask.Status);
            // Pressing Enter (AllowNone) or answering No leaves the lines on the review layer for
            // checking.
            if (ask.Status != PromptStatus.OK || ask.StringResult != "Yes")
            {
                scope.Write(L.T(
                    $"Review the lines on layer {profile.DenahLotLayer}; run KJTDENAHLOT again after changing the DENAH polylines, or put them on {profile.DenahLayer} when they are right.",
                    $"Periksa garis di layer {profile.DenahLotLayer}; jalankan KJTDENAHLOT lagi setelah mengubah polyline DENAH, atau pindahkan ke {profile.DenahLayer} kalau sudah benar."));
                return;
            }

            var moved = 0;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                // DenahLayer may hold several comma-separated patterns. Only the first, trimmed,
                // is used as the target layer name: "DENAH, DENAH2" gives "DENAH".
                CadUtil.EnsureLayer(tr, db, profile.DenahLayer.Split(',')[0].Trim());
                foreach (var oid in CadUtil.ModelSpace(tr, db, OpenMode.ForRead))
                {
                    // DXF name tests are cheap: entities other than lines are skipped
                    // without opening them.
                    if (oid.ObjectClass.DxfName != "LINE")
                    {
                        continue;
                    }

                    // Every model-space line on a layer matching the review pattern is moved, not
                    // only the ones this run drew.
                    if (tr.GetObject(oid, OpenMode.ForRead) is Line line
                        && Wildcard.IsMatch(line.Layer, profile.DenahLotLayer))
                    {
                        line.UpgradeOpen();
                        line.Layer = profile.DenahLayer.Split(',')[0].Trim();
                        moved++;
                    }
                }

                tr.Commit();
            }

            // The count covers all lines moved in the last transaction.
            scope.Write(L.T($"{moved} lot line(s) put on layer {profile.DenahLayer}.", $"{moved} garis lot dipindah ke layer {profile.DenahLayer}."));
        });
    }
}
