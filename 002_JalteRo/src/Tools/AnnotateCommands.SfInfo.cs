/*
 * Draws construction annotations into model space: an info frame for each FDT, a tag-plus-body
 * frame for each joint closure, and an attribute-filled coil block for each slack, each with a
 * leader back to its point. SfInfo first measures every label and queues its box size with a
 * deferred build callback. It then asks SfAnnotation.Place to position all boxes together away
 * from the cable routes, and runs the callbacks in the same order inside one transaction that
 * commits at the end. Mtext, Frame, Leader, Add and Layer are the shared drawing helpers.
 * DrawSfSheetFrames separately erases tagged sheet frames and page numbers and redraws one
 * numbered frame per tile.
 */
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using JalteRo.Cad;
using JalteRo.Core.Abd;
using JalteRo.Core.Annotation;
using JalteRo.Core.Export;
using JalteRo.Core.Geo;
using JalteRo.Core.Summary;
using JalteRo.Profiles;
using System.Globalization;
using System.Text.RegularExpressions;

namespace JalteRo.Tools;

public partial class AnnotateCommands
{
    /// <summary>施工圖標註：FDT 放置資訊框（HP、FAT、座標）、接頭盒標註（容量標籤＋編號/座標/
    /// 饋入 FDT）、續纜塊（芯數/管數標示）＋引線；全部避開光纜路徑後放置。</summary>
    private static (int Fdts, int Jcs, int Slacks) SfInfo(Database db, ToolProfile p, string drawingPath, List<ExportEntity> fdts, List<ExportEntity> jcs, List<ExportEntity> slacks, List<ExportEntity> cables, List<PoleText> poles, Dictionary<string, (int Hp, int Fat)> counts, Func<XY, XY> at)
    {
        // The text height doubles as the spacing unit: the inner margin of every box, the gap
        // inside closure boxes and half the spacing passed to Place.
        var pad = p.SfInfoTextHeight;
        var cluster = Kop.ClusterName(drawingPath);
        var sfCables = cables.Select(c => new SfAnnotation.Cable(c.FdtId, c.Capacity, c.Vertices)).ToList();
        // The result is indexed in parallel with jcs. Every closure and FDT must carry a Point, or
        // .Value throws.
        var jcFeeds = SfAnnotation.JcFeeds(jcs.Select(j => (j.Point!.Value, j.Capacity)).ToList(), sfCables, fdts.Select(f => (f.Text, f.Point!.Value)).ToList(), 5);
        // Everything below is added inside this one transaction, so nothing persists unless the
        // Commit at the end is reached.
        using var tr = db.TransactionManager.StartTransaction();
        var ms = CadUtil.ModelSpace(tr, db, OpenMode.ForWrite);
        var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
        // Layers are created with these colour indexes only when missing; existing layers keep
        // their own colour.
        Layer(tr, db, p.SfFdtInfoLayer, 6);
        Layer(tr, db, p.SfClosureLayer, 1);
        Layer(tr, db, p.SfCoilLayer, 7);

        // Each entry holds the anchor in drawing coordinates, the box width and height, and a
        // callback that draws once Place has chosen the box's position.
        var items = new List<(XY Anchor, double W, double H, Action<SfAnnotation.Placed> Build)>();
        // 資訊框：FDT 編號、HP/FAT 數（查無時以「-」表示）、座標
        foreach (var f in fdts)
        {
            var fdtId = f.Text.Trim();
            // Counts are keyed by the trimmed FDT text; an FDT absent from the dictionary shows
            // "-" for both values.
            var (hp, fat) = counts.TryGetValue(fdtId, out var hf)
                ? (hf.Hp.ToString(), hf.Fat.ToString()) : ("-", "-");
            var text = Mtext(db, p.SfFdtInfoLayer, SfAnnotation.Fill(p.SfFdtInfoText, new Dictionary<string, string>
            {
                ["FDT"] = fdtId, ["HP"] = hp, ["FAT"] = fat, ["COORD"] = SfAnnotation.Coordinate(f.LonLat),
            }), pad, 7);
            // The same mapping is applied to the cable routes before placement, so boxes and
            // routes are compared in one coordinate space.
            var fdtAt = at(f.Point!.Value);
            // The box adds pad on every side. For example, text 40 wide and 12 high with pad 2.5
            // gives a 45 by 17 box.
            items.Add((fdtAt, text.W + 2 * pad, text.H + 2 * pad, r =>
            {
                Add(tr, ms, Frame(r, p.SfFdtInfoLayer, null));
                // With top-left attachment, this puts the text's corner one pad inside the box's
                // top-left corner.
                text.Text.Location = new Point3d(r.X + pad, r.Top - pad, 0);
                Add(tr, ms, text.Text);
                // The leader runs from the anchor to the bottom centre of the placed box.
                Add(tr, ms, Leader(fdtAt, new XY((r.X + r.Right) / 2, r.Y), p.SfFdtInfoLayer, null));
            }));
        }

        // 接頭盒：上方容量標籤（窄字），下方本體（編號、座標、饋入 FDT 逐行）
        for (var i = 0; i < jcs.Count; i++)
        {
            var jc = jcs[i];
            // \P is the MText paragraph break, so each feeding FDT gets its own line.
            var splice = string.Join("\\P", jcFeeds[i].Select(feed => feed.Trim()));
            // The {\W0.7;…} wrapper narrows the tag's characters; Mtext strips it again when it
            // has to estimate size.
            var tag = Mtext(db, p.SfClosureLayer, "{\\W0.7;" + SfAnnotation.Fill(p.SfClosureTag, new Dictionary<string, string> { ["CAP"] = jc.Capacity }) + "}",
                pad * 1.6, null);
            var body = Mtext(db, p.SfClosureLayer, SfAnnotation.Fill(p.SfClosureText, new Dictionary<string, string>
            {
                ["ID"] = jc.Text, ["COORD"] = SfAnnotation.Coordinate(jc.LonLat), ["SPLICE"] = splice,
            }), pad * 1.75, 7);
            // 寬度取標籤與本體較寬者
            var tw = tag.W + 2 * pad; var th = tag.H + 2 * pad;
            var bw = body.W + 2 * pad; var bh = body.H + 2 * pad;
            var jcAt = at(jc.Point!.Value);
            // Width is the wider part; height stacks tag box, a 3-pad gap and body box. With pad
            // 2, a 20×3.2 tag and a 30×10 body give 24×7.2 and 34×14, so the box is 34 by 27.2.
            items.Add((jcAt, Math.Max(tw, bw), th + 3 * pad + bh, r =>
            {
                var width = r.Right - r.X;
                Add(tr, ms, Frame(r, p.SfClosureLayer, null));
                // The tag's sub-box is centred horizontally in the shared width and hangs from the
                // top edge.
                tag.Text.Location = new Point3d(r.X + (width - tw) / 2 + pad, r.Top - pad, 0);
                // The body's top is placed bh − pad above the bottom, so its sub-box sits on the
                // bottom edge.
                body.Text.Location = new Point3d(r.X + (width - bw) / 2 + pad, r.Y + bh - pad, 0);
                Add(tr, ms, tag.Text);
                Add(tr, ms, body.Text);
                Add(tr, ms, Leader(jcAt, new XY((r.X + r.Right) / 2, r.Y), p.SfClosureLayer, null));
            }));
        }

        // 續纜：插入續纜塊（屬性填入編號、位置、長度、座標、芯數/管數、識別），並拉引線
        if (bt.Has(p.SfCoilBlock))
        {
            Extents3d ext;
            // This reference is never added to the database; it only measures the scaled block's
            // extents at the origin.
            using (var probe = new BlockReference(Point3d.Origin, bt[p.SfCoilBlock]) { ScaleFactors = new Scale3d(p.SfCoilScale) })
                ext = probe.GeometricExtents;
            // Every slack uses the same box size, the scaled extents of the block.
            var bw = ext.MaxPoint.X - ext.MinPoint.X; var bh = ext.MaxPoint.Y - ext.MinPoint.Y;
            foreach (var s in slacks)
            {
                var pt = s.Point!.Value;
                // Poles with NaN NearX are skipped. With none left, near is null and PLACE shows
                // "-".
                var near = poles.Where(pl => !double.IsNaN(pl.NearX)).MinBy(pl => Planar.Distance(pl.NearX, pl.NearY, pt.X, pt.Y));
                // The core count comes from the capacity of the cable nearest the slack.
                var cores = SfAnnotation.Cores(CapacityAt(pt));
                // Tubes are cores / 12 with a minimum of 1: 48 cores give 4, 6 cores give 1.
                // Without a positive core count both show "-".
                var values = new Dictionary<string, string>
                {
                    ["ID"] = s.Text, ["PLACE"] = near?.Text ?? "-", ["SLACK"] = p.SfSlackLength,
                    ["LAT"] = SfAnnotation.Coordinate(s.LonLat),
                    ["MARKING"] = SfAnnotation.Fill(p.SfCoilMarking, new Dictionary<string, string>
                    {
                        ["CORES"] = cores > 0 ? cores.ToString() : "-",
                        ["TUBES"] = cores > 0 ? Math.Max(1, cores / 12).ToString() : "-",
                    }),
                    ["IDENTITY"] = p.SfCoilIdentity, ["IDENTITY2"] = cluster,
                };
                var slackAt = at(pt);
                items.Add((slackAt, bw, bh, r =>
                {
                    // Offsetting by the measured minimum lands the block's lower-left extent
                    // exactly on the placed box's corner.
                    var coil = new BlockReference(new Point3d(r.X - ext.MinPoint.X, r.Y - ext.MinPoint.Y, 0), bt[p.SfCoilBlock])
                    {
                        ScaleFactors = new Scale3d(p.SfCoilScale),
                    };
                    coil.Layer = p.SfCoilLayer;
                    Add(tr, ms, coil);
                    var def = (BlockTableRecord)tr.GetObject(bt[p.SfCoilBlock], OpenMode.ForRead);
                    // Attribute references are built from the definition because a new
                    // BlockReference has none; tags missing from values keep the definition's
                    // default text.
                    foreach (ObjectId id in def)
                    {
                        // Constant attributes are skipped; they are not given references here.
                        if (tr.GetObject(id, OpenMode.ForRead) is not AttributeDefinition ad || ad.Constant) continue;
                        var ar = new AttributeReference();
                        ar.SetAttributeFromBlock(ad, coil.BlockTransform);
                        if (values.TryGetValue(ad.Tag, out var v)) ar.TextString = v;
                        coil.AttributeCollection.AppendAttribute(ar);
                        tr.AddNewlyCreatedDBObject(ar, true);
                    }
                    Add(tr, ms, Leader(slackAt, new XY((r.X + r.Right) / 2, r.Y), p.SfCoilLayer, null));
                }));
            }
        }

        var routes = cables.Select(c => (IReadOnlyList<XY>)c.Vertices.Select(at).ToList()).ToList();
        // Place returns one position per box, in input order, which is why the callbacks below are
        // matched by index.
        var placed = SfAnnotation.Place(items.Select(i => new SfAnnotation.Box(i.Anchor, i.W, i.H)).ToList(),
            routes, p.SfInfoDistance, 2 * pad, 5);
        for (var i = 0; i < items.Count; i++)
            items[i].Build(placed[i]);

        tr.Commit();
        // Slacks count as zero when the coil block is missing, because none were drawn.
        return (fdts.Count, jcs.Count, bt.Has(p.SfCoilBlock) ? slacks.Count : 0);

        // Picks the cable with the smallest distance to any of its segments, or to its only
        // vertex. Cables with no vertices are skipped, and no candidate gives "".
        string CapacityAt(XY point) => cables
            .Where(c => c.Vertices.Count > 0)
            .MinBy(c => c.Vertices.Count == 1
                ? Planar.Distance(point, c.Vertices[0])
                : Enumerable.Range(0, c.Vertices.Count - 1).Min(k => Planar.DistanceToSegment(point, c.Vertices[k], c.Vertices[k + 1])))
            ?.Capacity ?? "";
    }

    /// <summary>建立 MText 並回傳其尺寸；attachment 固定左上。實際尺寸取不到時依字數/行數估算。</summary>
    private static SizedText Mtext(Database db, string layer, string contents, double height, short? color)
    {
        var t = new MText();
        t.SetDatabaseDefaults(db);
        t.Layer = layer; t.Attachment = AttachmentPoint.TopLeft; t.TextHeight = height; t.Width = 0; t.Contents = contents;
        if (color is short c) t.Color = Color.FromColorIndex(ColorMethod.ByAci, c);
        // These sizes can come back as zero or less, so the fallback estimate below is used then.
        var (w, h) = (t.ActualWidth, t.ActualHeight);
        if (w <= 0 || h <= 0)
        {
            // Formatting codes such as \W0.7; and braces are removed before counting. Two lines,
            // the longest 10 characters, at height 2.5 estimate 20 wide and 8.35 high.
            var lines = Regex.Replace(contents, @"\\[A-Za-z][^;\\]*;|[{}]", "").Split("\\P");
            (w, h) = (lines.Max(l => l.Length) * height * 0.8, lines.Length * height * 1.67);
        }
        return new SizedText { Text = t, W = w, H = h };
    }

    private static Polyline Frame(SfAnnotation.Placed b, string layer, short? color)
    {
        // Vertices run counter-clockwise from the bottom-left corner of the placed box.
        var frame = new Polyline { Layer = layer, Closed = true };
        frame.AddVertexAt(0, new Point2d(b.X, b.Y), 0, 0, 0);
        frame.AddVertexAt(1, new Point2d(b.Right, b.Y), 0, 0, 0);
        frame.AddVertexAt(2, new Point2d(b.Right, b.Top), 0, 0, 0);
        frame.AddVertexAt(3, new Point2d(b.X, b.Top), 0, 0, 0);
        if (color is short c) frame.Color = Color.FromColorIndex(ColorMethod.ByAci, c);
        return frame;
    }

    private static Polyline Leader(XY from, XY to, string layer, short? color)
    {
        var leader = new Polyline { Layer = layer };
        leader.AddVertexAt(0, new Point2d(from.X, from.Y), 0, 0, 0);
        leader.AddVertexAt(1, new Point2d(to.X, to.Y), 0, 0, 0);
        if (color is short c) leader.Color = Color.FromColorIndex(ColorMethod.ByAci, c);
        return leader;
    }

    private static void Add(Transaction tr, BlockTableRecord ms, Entity e)
    {
        ms.AppendEntity(e);
        tr.AddNewlyCreatedDBObject(e, true);
    }

    private static void Layer(Transaction tr, Database db, string name, short color)
    {
        var layers = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
        // An existing layer is left as it is; the table is upgraded for write only when a layer
        // must be added.
        if (layers.Has(name)) return;
        layers.UpgradeOpen();
        var record = new LayerTableRecord { Name = name, Color = Color.FromColorIndex(ColorMethod.ByAci, color) };
        layers.Add(record);
        tr.AddNewlyCreatedDBObject(record, true);
    }

    /// <summary>重畫 SF 圖幅框：先清除帶圖幅標記的舊框與頁碼，再逐一畫框並於左上標頁碼。</summary>
    internal static int DrawSfSheetFrames(Database db, ToolProfile p, IReadOnlyList<SfSheets.Tile> tiles)
    {
        using var tr = db.TransactionManager.StartTransaction();
        var ms = CadUtil.ModelSpace(tr, db, OpenMode.ForWrite);
        foreach (ObjectId id in ms)
        {
            // The DXF class name filters out other entities before any object is opened.
            var dxf = id.ObjectClass.DxfName;
            if (dxf != "LWPOLYLINE" && dxf != "TEXT") continue;
            // Only entities whose tag's first item equals SfSheetTag are erased, so other
            // polylines and text stay.
            if (tr.GetObject(id, OpenMode.ForRead) is Entity e && Tag(e)?.Item1 == SfSheetTag)
            {
                e.UpgradeOpen();
                e.Erase();
            }
        }
        // A blank layer setting falls back to layer "0".
        var layer = p.SfSheetFrameLayer.Trim().Length > 0 ? p.SfSheetFrameLayer.Trim() : "0";
        CadUtil.EnsureLayer(tr, db, layer);
        for (var i = 0; i < tiles.Count; i++)
        {
            var tile = tiles[i];
            var frame = new Polyline();
            frame.AddVertexAt(0, new Point2d(tile.X, tile.Top), 0, 0, 0);
            frame.AddVertexAt(1, new Point2d(tile.Right, tile.Top), 0, 0, 0);
            frame.AddVertexAt(2, new Point2d(tile.Right, tile.Y), 0, 0, 0);
            frame.AddVertexAt(3, new Point2d(tile.X, tile.Y), 0, 0, 0);
            frame.Closed = true;
            frame.SetDatabaseDefaults(db);
            frame.Layer = layer;
            ms.AppendEntity(frame);
            tr.AddNewlyCreatedDBObject(frame, true);
            // Tagging with the 1-based sheet number lets the next run find and erase this frame.
            SetTag(tr, db, frame, SfSheetTag, i + 1);

            // Number size and offset scale with tile height against 296.4. A tile 592.8 high gives
            // scale 2: height 20, placed 22 right and 40 below the top-left corner.
            var scale = tile.Height / 296.4;
            var number = new DBText
            {
                TextString = (i + 1).ToString(CultureInfo.InvariantCulture),
                Height = 10 * scale,
            };
            number.SetDatabaseDefaults(db);
            number.Layer = layer;
            number.Position = new Point3d(tile.X + 11 * scale, tile.Top - 20 * scale, 0);
            ms.AppendEntity(number);
            tr.AddNewlyCreatedDBObject(number, true);
            SetTag(tr, db, number, SfSheetTag, i + 1);
        }
        tr.Commit();
        return tiles.Count;
    }

    /// <summary>
    /// Each TextFont maps to a text style name, a font file, a typeface (empty for the .shx fonts)
    /// and a scale value.
    /// </summary>
    private static readonly Dictionary<TextFont, (string Name, string FileName, string Typeface, double Scale)> DiagramStyles = new()
    {
        [TextFont.Plain] = ("ZALMEREL ABD", "simplex.shx", "", 0.8),
        [TextFont.Title] = ("ZALMEREL ABD TITLE", "simsun.ttc", "SimSun", 0.7),
        [TextFont.Mark] = ("ZALMEREL ABD MARK", "arial.ttf", "Arial", 0.8),
        [TextFont.Core] = ("ZALMEREL ABD CORE", "romans.shx", "", 1),
        [TextFont.Label] = ("ZALMEREL ABD LABEL", "arial.ttf", "Arial", 0.82),
    };

    /// <summary>依副檔名選擇來源（.sor、.pdf，其餘視為 Excel / CSV）讀取量測表。</summary>
    internal static AbdMeasurements.Sheet ReadSheet(string path, bool otdr, int fdt, Action<string> log)
    {
        var extension = Path.GetExtension(path).ToLowerInvariant();
        // The extension match ignores case; anything else, including no extension, is read as a sheet (Excel / CSV).
        var src = extension == ".sor" ? OtdrSource.Sor : extension == ".pdf" ? OtdrSource.Pdf : OtdrSource.Excel;
        // ReadSource performs the actual read with the chosen source.
        return ReadSource(path, otdr, fdt, src, log);
    }

    private sealed partial record AbdCopyResult(int Count, double Shift, List<ObjectId> Lines, bool HasInfo, bool HasDims, ObjectId Outline, int Trimmed, string Fitted = "");
}
