using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using JalteRo.Cad;
using JalteRo.Core.Export;
using JalteRo.Core.Geo;
using JalteRo.Core.Drawing;
using JalteRo.Core.KmzImport;
using JalteRo.Core.Text;
using JalteRo.Geo;
using JalteRo.Profiles;

namespace JalteRo.Tools;

/// <summary>The WGS84 -> CAD drawing engine behind the KMZ import page. No UI: the
/// page reads the layers, blocks and texts out of the open drawing first, then gives the
/// engine the tool profile, the rules and the chosen options.</summary>
public static class KmzImportEngine
{
    /// <summary>
    /// The order is the priority: SetLabel takes the first tag in this list that the block has.
    /// </summary>
    private static readonly string[] LabelTags = ["NAME", "ID", "LABEL", "KML_NAME", "TEXT", "NO", "NOMOR"];
    /// <summary>What a drawn POINT leaves in the existing-object index: KML POINTs are
    /// always coordinate-drawn, so a point seen in the drawing is matched by its position
    /// alone -- the control byte keeps it from ever matching a label text.</summary>
    private const string PointMarker = "\u0001POINT";

    /// <summary>First live block name of a pipe list -- the fallback when the rule has no block.</summary>
    private static string FirstOf(string list, string fallback) =>
        list.Split(',').Select(s => s.Trim()).FirstOrDefault(s => s.Length > 0 && s.IndexOfAny(['*', '?']) < 0) ?? fallback;

    /// <summary>Defaults from the tool profile: what a fresh rule starts with and what the
    /// kind preset keeps when the user did not give it another block.</summary>
    public static ImportDefaults Defaults(ToolProfile p) => new()
    {
        HomepassLayer = p.HomepassLayer,
        NewPoleBlock = p.NewPoleBlock,
        ExistingPoleBlock = FirstOf(p.ExistingPoleBlocks, "POLE EXISTING"),
        NewPoleLayer = p.NewPoleLayer,
        ExistingPoleLayer = p.ExistingPoleLayer,
        FatBlock = p.FatBlock,
        FatLayer = FirstOf(p.FatLayer, "FAT"),
        FdtBlock = p.FdtBlock,
        FdtLayer = FirstOf(p.FdtLayer, "FDT"),
        SlackBlock = p.SlackBlock,
        FatAreaLayer = p.FatAreaLayer,
        SlingLayer = p.SlingLayerList.FirstOrDefault() ?? "SLING"
    };

    /// <summary>Fills the options' defaults from the tool profile -- the first time only,
    /// so what the user already keyed in this session is never overwritten.</summary>
    public static void InitOptions(KmzImportOptions o, ToolProfile p)
    {
        if (o.Initialized) return;
        o.TextHeight = p.PoleTextHeight;
        o.TextStyle = p.PoleTextStyle;
        o.TextBelowBlock = p.BelowPoleOffset;
        o.Initialized = true;
    }

    public static bool HasCoordinateSystem(Database db) => !DrawingGeo.GetGeoId(db).IsNull;

    /// <summary>Block definitions in the drawing -- the page's pick list.</summary>
    public static List<string> BlockNames(Database db)
    {
        using var tr = db.TransactionManager.StartOpenCloseTransaction();
        var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
        var names = new List<string>();
        foreach (ObjectId id in bt)
        {
            var rec = (BlockTableRecord)tr.GetObject(id, OpenMode.ForRead);
            // Layouts, anonymous, xref and dependent definitions cannot be picked.
            if (rec.IsLayout || rec.IsAnonymous || rec.IsFromExternalReference || rec.IsDependent) continue;
            names.Add(rec.Name);
        }
        return names.OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>Layer names in the drawing -- dependent (xref/block-local) ones left out.</summary>
    public static List<string> LayerNames(Database db)
    {
        using var tr = db.TransactionManager.StartOpenCloseTransaction();
        var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
        var names = new List<string>();
        foreach (ObjectId id in lt)
        {
            var rec = (LayerTableRecord)tr.GetObject(id, OpenMode.ForRead);
            if (!rec.IsDependent) names.Add(rec.Name);
        }
        return names.OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>Text style names.</summary>
    public static List<string> TextStyles(Database db)
    {
        using var tr = db.TransactionManager.StartOpenCloseTransaction();
        var tt = (TextStyleTable)tr.GetObject(db.TextStyleTableId, OpenMode.ForRead);
        var names = new List<string>();
        foreach (ObjectId id in tt)
        {
            var rec = (TextStyleTableRecord)tr.GetObject(id, OpenMode.ForRead);
            // Shape-file styles and unnamed styles are left out.
            if (!rec.IsShapeFile && !rec.IsDependent && rec.Name.Length > 0) names.Add(rec.Name);
        }
        return names.OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>Every text and attribute value already in the drawing (model space) -- the
    /// page's translate-list reference.</summary>
    public static List<string> DrawingLabels(Database db)
    {
        var labels = new List<string>();
        // ReadDrawing fills both the index and the labels. Here only the labels are kept.
        ReadDrawing(db, new ExistingIndex(0.5), labels);
        return labels;
    }

    /// <param name="area">Drawing XYs of the drawn parcel; null = no area filter.</param>
    public static KmzImportResult Run(
        Database db, ToolProfile p, IReadOnlyList<ImportRule> rules, KmzImportOptions o, IReadOnlyList<XY>? area)
    {
        // This counts the objects of unticked rules, not the rules themselves.
        var result = new KmzImportResult { NotTicked = rules.Where(r => !r.On).Sum(r => r.Count) };
        // Blocks first: who is drawn from a block and whether that block is there. Outside
        // the drawing edit's transaction -- a block found in the library pulls its
        // definition into the drawing even if the import undoes.
        var missing = rules.Where(r => r.On && r.Geometry == PlacemarkGeometry.Point
                                    && ImportPlanner.UsesBlock(r.Draw) && r.Block.Trim().Length > 0)
                           .Select(r => r.Block.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        result.MissingBlocks.AddRange(ZalmerelBlockLibrary.Ensure(db, missing));
        result.NoBlockChosen.AddRange(rules
            .Where(r => r.On && r.Geometry == PlacemarkGeometry.Point && ImportPlanner.UsesBlock(r.Draw)
                     && r.Block.Trim().Length == 0)
            .Select(r => r.Layer).Distinct(StringComparer.OrdinalIgnoreCase));
        // These block names were found nowhere. The draw loop turns their rules into text.
        var noBlock = new HashSet<string>(result.MissingBlocks, StringComparer.OrdinalIgnoreCase);

        var existing = new ExistingIndex(0.5);
        var labels = new List<string>();
        // The index is read once, in its own transaction, before anything is drawn. Objects this
        // run draws are never added to it, so the skip test only matches what was in the drawing
        // before the run.
        ReadDrawing(db, existing, labels);

        using var tr = db.TransactionManager.StartTransaction();
        var geo = DrawingGeo.Open(tr, db) ?? throw new InvalidOperationException(
            L.T("The drawing has no coordinate system. Run MAPCOORDSYS first.",
                "Drawing belum punya sistem koordinat. Jalankan MAPCOORDSYS dulu."));
        var ms = CadUtil.ModelSpace(tr, db, OpenMode.ForWrite);
        var styleTable = (TextStyleTable)tr.GetObject(db.TextStyleTableId, OpenMode.ForRead);
        // An empty or unknown style name falls back to the drawing's current text style.
        var textStyle = o.TextStyle.Trim().Length > 0 && styleTable.Has(o.TextStyle.Trim())
            ? styleTable[o.TextStyle.Trim()] : db.Textstyle;
        var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
        var made = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // This caches each placemark's drawing XYs, so the area filter and the draw loop transform
        // it only once. X is longitude and Y is latitude going in, and the altitude is dropped, so
        // every point lands at Z = 0.
        var grid = new Dictionary<KmlPlacemark, List<Point3d>>();
        List<Point3d> Grid(KmlPlacemark pm) => grid.TryGetValue(pm, out var g)
            ? g
            : grid[pm] = [.. pm.Coordinates.Select(ll => geo.TransformFromLonLatAlt(new Point3d(ll.Lon, ll.Lat, 0)))
                                           .Select(q => new Point3d(q.X, q.Y, 0))];

        // The KML's own names translate -- through the one shared table, all rules in one
        // pass, only objects that are drawn this run (inside the area, not already there).
        result.Prepared = ImportPreparer.Prepare(rules, o, labels, item =>
        {
            List<XY> points = [.. Grid(item.Placemark).Select(CadUtil.XY)];
            bool isPoint = item.Rule.Geometry == PlacemarkGeometry.Point;
            // The area test runs before the existing test, so an object outside the area is
            // counted only as OutsideArea, never as SkippedExisting. Points test their first
            // coordinate inside the parcel. Lines and areas pass if any part touches it.
            if (area is not null
                && !(isPoint ? Planar.PointInPolygon(points[0], area)
                                  : Planar.CurveTouchesPolygon(points, area)))
            {
                result.OutsideArea++;
                return false;
            }
            // With SkipExisting off, every object inside the area is drawn.
            if (!o.SkipExisting) return true;
            DrawAs drawAs = item.Rule.Draw;
            // The label is drawn TextBelowBlock under the block: an object whose label
            // already sits there counts as drawn too.
            XY taggedLabel = new(points[0].X, points[0].Y - o.TextBelowBlock);
            // What a block or POINT was drawn as, by its anchor point alone.
            string? drawn = ImportPlanner.UsesBlock(drawAs) ? BlockMarker(item.Rule.Block)
                          : drawAs == DrawAs.Point ? PointMarker : null;
            // A Point rule counts as drawn when its label sits at the anchor, or below it for
            // BlockAndLabel, or when the same block or a POINT sits at the anchor. A text-drawn
            // point with an empty label can never match. Lines and areas match by layer, vertices
            // and closedness.
            bool exists = isPoint
                ? (item.Label.Length > 0 && (existing.HasLabel(item.Label, points[0])
                       || (drawAs == DrawAs.BlockText && existing.HasLabel(item.Label, taggedLabel))))
                  || (drawn is not null && existing.HasLabel(drawn, points[0]))
                : existing.HasShape(item.Layer, points, item.Rule.Geometry == PlacemarkGeometry.Polygon);
            if (exists) result.SkippedExisting++;
            return !exists;
        });

        // The rule loop draws exactly what the preparer booked: drawn items in order, no
        // re-derived skip condition.
        foreach (var item in result.Prepared.Items)
        {
            ImportRule rule = item.Rule;
            var points = Grid(item.Placemark);
            var polygon = rule.Geometry == PlacemarkGeometry.Polygon;
            var drawAs = rule.Draw;
            var block = rule.Block.Trim();
            // A block that is blank, was not found by Ensure, or is not in the block table falls
            // back to text. The fallback is counted under Text in Drawn below.
            if (ImportPlanner.UsesBlock(drawAs) && (block.Length == 0 || noBlock.Contains(block) || !bt.Has(block)))
                drawAs = DrawAs.Text; // the kind preset's safety net for named blocks

            // The made set means each layer is ensured only once per run.
            if (made.Add(item.Layer)) CadUtil.EnsureLayer(tr, db, item.Layer);

            switch (drawAs)
            {
                case DrawAs.Text:
                    AddText(tr, db, ms, item.Label, points[0], item.Layer, o.TextHeight, textStyle);
                    break;
                case DrawAs.Point:
                    Add(tr, ms, new DBPoint(points[0]) { Layer = item.Layer });
                    break;
                case DrawAs.Block:
                case DrawAs.BlockText:
                    var br = InsertBlock(tr, ms, bt[block], points[0], item.Layer, o.BlockScale);
                    // The profile's ID tag is tried only for the FAT and FDT kinds. Every other
                    // kind goes straight to the LabelTags order.
                    SetLabel(tr, br, item.Label, rule.Kind == "FAT" ? p.FatIdTag : rule.Kind == "FDT" ? p.FdtIdTag : null);
                    if (drawAs == DrawAs.BlockText)
                        AddText(tr, db, ms, item.Label,
                            new Point3d(points[0].X, points[0].Y - o.TextBelowBlock, 0), item.Layer, o.TextHeight, textStyle);
                    break;
                default: // polyline / polygon
                    var pl = new Polyline(points.Count) { Layer = item.Layer, Closed = polygon };
                    for (int i = 0; i < points.Count; i++) pl.AddVertexAt(i, new Point2d(points[i].X, points[i].Y), 0, 0, 0);
                    Add(tr, ms, pl);
                    break;
            }
            foreach (Point3d q in points) result.Grow(q);
            // The block name is part of the key only for block draws, so text and point counts are
            // never split by the rule's block.
            result.Drawn[(item.Layer, rule.Geometry, drawAs, ImportPlanner.UsesBlock(drawAs) ? block : "")] =
                result.Drawn.GetValueOrDefault((item.Layer, rule.Geometry, drawAs, ImportPlanner.UsesBlock(drawAs) ? block : "")) + 1;
        }
        // Everything is drawn in this one transaction, which is what makes the import one undo
        // step. The exception thrown above disposes it uncommitted, and nothing is drawn.
        tr.Commit();
        return result;
    }

    /// <summary>The block marker the existing-object index holds: a block's name, so a
    /// re-run tells one block at a point from another block there. The \u0001 control
    /// byte keeps it from ever matching a label.</summary>
    private static string BlockMarker(string block) => "\u0001BLOCK " + block.Trim();
    private static void ReadDrawing(Database db, ExistingIndex existing, List<string> labels)
    {
        using var tr = db.TransactionManager.StartOpenCloseTransaction();
        foreach (ObjectId id in CadUtil.ModelSpace(tr, db, OpenMode.ForRead))
        {
            switch (tr.GetObject(id, OpenMode.ForRead))
            {
                case DBText t:
                    labels.Add(t.TextString);
                    existing.AddLabel(t.TextString, CadUtil.XY(CadUtil.TextPoint(t)));
                    break;
                case BlockReference b:
                    // Attribute values are indexed at the block's insertion point, not at the
                    // attribute's own position, so a label kept in an attribute matches the
                    // placemark's anchor. Blank attributes are left out.
                    existing.AddLabel(BlockMarker(CadUtil.EffectiveName(tr, b)), CadUtil.XY(b.Position));
                    foreach (ObjectId aid in CadUtil.AttributeIds(b))
                        if (tr.GetObject(aid, OpenMode.ForRead) is AttributeReference a && a.TextString.Trim().Length > 0)
                        {
                            labels.Add(a.TextString);
                            existing.AddLabel(a.TextString, CadUtil.XY(b.Position));
                        }
                    break;
                case DBPoint dbp:
                    existing.AddLabel(PointMarker, CadUtil.XY(dbp.Position));
                    break;
                // Only curves with at least two vertices are indexed, keyed by their layer.
                case Curve c:
                    var xy = CadUtil.Vertices(tr, c);
                    if (xy is { Count: >= 2 })
                        existing.AddShape(c.Layer, xy, CadUtil.IsClosed(c));
                    break;
            }
        }
    }

    private static void Add(Transaction tr, BlockTableRecord ms, Entity e)
    {
        ms.AppendEntity(e);
        tr.AddNewlyCreatedDBObject(e, true);
    }

    private static void AddText(
        Transaction tr, Database db, BlockTableRecord ms, string text, Point3d at, string layer, double height, ObjectId style)
    {
        // An empty label draws nothing. The object is still counted in Drawn by the loop.
        if (text.Length == 0) return;
        var t = new DBText
        {
            TextString = text,
            Height = height > 0 ? height : 1,
            TextStyleId = style,
            Layer = layer,
            Position = at,
            Justify = AttachmentPoint.MiddleCenter,
            AlignmentPoint = at
        };
        // The text has to be in the database before AdjustAlignment runs.
        Add(tr, ms, t);
        t.AdjustAlignment(db); // the AcDbText rule: a non-left alignment needs this.
    }

    /// <summary>Inserts a block reference with its attributes.</summary>
    internal static BlockReference InsertBlock(
        Transaction tr, BlockTableRecord ms, ObjectId blockId, Point3d at, string layer, double scale)
    {
        var br = new BlockReference(at, blockId)
        {
            Layer = layer,
            ScaleFactors = new Scale3d(scale > 0 ? scale : 1)
        };
        // The reference goes into model space before its attributes are appended, the order
        // AutoCAD needs for attribute references.
        Add(tr, ms, br);
        var def = (BlockTableRecord)tr.GetObject(blockId, OpenMode.ForRead);
        foreach (ObjectId id in def)
            if (tr.GetObject(id, OpenMode.ForRead) is AttributeDefinition d && !d.Constant)
            {
                var attr = new AttributeReference();
                // BlockTransform places each attribute by the insert's position and scale.
                attr.SetAttributeFromBlock(d, br.BlockTransform);
                attr.TextString = d.TextString;
                br.AttributeCollection.AppendAttribute(attr);
                tr.AddNewlyCreatedDBObject(attr, true);
            }
        return br;
    }

    /// <summary>Puts the object's name/id into the block: the given ID tag first, then
    /// a NAME-ish attribute, else the first attribute.</summary>
    private static void SetLabel(Transaction tr, BlockReference br, string label, string? tag)
    {
        if (label.Length == 0 || br.AttributeCollection.Count == 0) return;
        var attrs = CadUtil.AttributeIds(br)
            .Select(id => (AttributeReference)tr.GetObject(id, OpenMode.ForWrite)).ToList();
        // The order is the given tag, then LabelTags in list order, then the first attribute.
        // attrs[0] exists because the count was checked above.
        var target = (tag is null ? null : attrs.FirstOrDefault(a => a.Tag.Equals(tag, StringComparison.OrdinalIgnoreCase)))
                     ?? LabelTags.Select(t => attrs.FirstOrDefault(a => a.Tag.Equals(t, StringComparison.OrdinalIgnoreCase)))
                                  .FirstOrDefault(a => a is not null)
                     ?? attrs[0];
        target.TextString = label;
    }

    // ---- report ------------------------------------------------------------------------

    public static IEnumerable<string> Report(KmzImportResult r, string file, string cs)
    {
        yield return $"KJTIMPORTKMZ: {file} (WGS84 -> {cs})";
        // Lines are sorted by the geometry enum order, then by layer case-insensitively.
        foreach (var ((layer, geom, draw, block), n) in r.Drawn.OrderBy(d => d.Key.Geometry).ThenBy(d => d.Key.Layer, StringComparer.OrdinalIgnoreCase))
            yield return $"  {n,5} {KmzImportNames.Geometry(geom),-8} -> {KmzImportNames.Draw(draw)}{(block.Length > 0 ? " (" + block + ")" : "")} {L.T("on", "di")} {layer}";
        if (r.Total == 0) yield return L.T("  Nothing drawn.", "  Tidak ada yang digambar.");
        if (r.Prepared.Numbered.Count > 0)
            yield return L.T($"  {r.Prepared.Numbered.Count} NN label(s) got a number: ", $"  {r.Prepared.Numbered.Count} label NN diberi nomor: ")
                + string.Join(", ", r.Prepared.Numbered.Take(8).Select(n => n.Final)) + (r.Prepared.Numbered.Count > 8 ? " ..." : "");
        if (r.SkippedExisting > 0) yield return L.T($"  {r.SkippedExisting} skipped: already in the drawing.", $"  {r.SkippedExisting} dilewati: sudah ada di drawing.");
        if (r.OutsideArea > 0) yield return L.T($"  {r.OutsideArea} outside the area.", $"  {r.OutsideArea} di luar area.");
        if (r.NotTicked > 0) yield return L.T($"  Not ticked: {r.NotTicked} object(s).", $"  Tidak dicentang: {r.NotTicked} objek.");
        if (r.NoBlockChosen.Count > 0) yield return L.T("  No block chosen, drawn as text: " + string.Join(", ", r.NoBlockChosen), "  Blok belum dipilih, digambar sebagai teks: " + string.Join(", ", r.NoBlockChosen));
        if (r.MissingBlocks.Count > 0) yield return L.T("  Block(s) not found (in the drawing or the ZALMEREL library), drawn as text: " + string.Join(", ", r.MissingBlocks), "  Blok tidak ditemukan (di drawing atau library ZALMEREL), digambar sebagai teks: " + string.Join(", ", r.MissingBlocks));
        if (r.Prepared.Repeated.Count > 0) yield return L.T("  Note: same label more than once in the KMZ: ", "  Catatan: label yang sama lebih dari sekali di KMZ: ") + string.Join(", ", r.Prepared.Repeated.Take(10)) + (r.Prepared.Repeated.Count > 10 ? " ..." : "");
        if (r.Total > 0) yield return L.T("  One undo step: U removes the import.", "  Satu langkah undo: U menghapus hasil import.");
    }
}
