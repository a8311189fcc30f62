using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using JalteRo.Cad;
using JalteRo.Core;
using JalteRo.Core.Annotation;
using JalteRo.Core.Export;
using JalteRo.Core.Geo;
using JalteRo.Core.Text;
using JalteRo.Profiles;

namespace JalteRo.Tools;

/// <summary>Cleans up poles, pole readings, FAT/FDT blocks and INFO blocks inside each boundary.</summary>
public sealed class CleanupEngine
{
    /// <summary>Radius in drawing units within which a text counts as belonging to a pole.</summary>
    const double TextSearchRadius = 4.0;

    readonly Transaction _tr;
    readonly Database _db;
    readonly ToolProfile _p;

    readonly CleanupReport _report = new();

    /// <summary>Spot of each INFO block already placed in this run, so later boundaries avoid it.</summary>
    readonly List<InfoPlacer.Spot> _infoBoxes = [];

    /// <summary>Leader of each INFO block already placed in this run, so a later leader is not
    /// drawn across one of them.</summary>
    readonly List<(XY From, XY To)> _infoLeaders = [];

    public CleanupEngine(Transaction tr, Database db, ToolProfile p)
    { _tr = tr; _db = db; _p = p; }

    /// <summary>
    /// Every block name the cleanup needs to insert, so the missing ones can be imported from the
    /// .dwg library. Computed without touching the drawing.
    /// </summary>
    public static IEnumerable<string> RequiredBlocks(ToolProfile p, CleanupSteps steps)
    {
        if (steps.ReplacePoles) yield return p.PoleBlock;
        if (steps.PlaceInfoBlocks)
        {
            yield return p.FatInfoBlock;
            yield return p.FdtInfoBlock;
        }
    }

    /// <summary>
    /// Steps run per boundary in a fixed order: poles, pole texts, INFO blocks, then FAT and FDT
    /// moves. INFO blocks are placed before FATs and FDTs move, so boxes and leaders are laid out
    /// from their earlier positions.
    /// </summary>
    public CleanupReport Run(List<ObjectId> boundaryIds, CleanupSteps steps)
    {
        // Boundary vertices are read once up front; everything downstream works on those.
        var boundaries = boundaryIds
            .Select(id => (id, vertices: CadUtil.Vertices(_tr, (Entity)_tr.GetObject(id, OpenMode.ForRead))))
            .ToList();

        // Old INFO blocks are removed across all boundaries before any are placed again.
        if (steps.PlaceInfoBlocks)
            DeleteInfoBlocks(boundaries.Select(b => (b.id, b.vertices)).ToList());

        // Boundaries are handled in list order. In nearest mode, INFO placement in a later
        // boundary avoids the boxes and leaders placed for earlier ones, so reordering the list
        // can change the result.
        foreach (var (id, vertices) in boundaries)
        {
            if (steps.ReplacePoles) ReplacePoles(vertices);
            if (steps.PlacePoleText) PlacePoleTexts(vertices, steps.LabelsBelowPole);
            if (steps.PlaceInfoBlocks)
                PlaceInfoBlocks(id, vertices, steps.InfoNearest,
                    boundaries.Where(b => b.id != id).Select(b => b.vertices).ToList());
            if (steps.MoveFats) MoveFatsAbovePoles(vertices);
            if (steps.MoveFdts) MoveFdtsAbovePoles(vertices);
        }
        return _report;
    }

    IEnumerable<Entity> ModelEntities()
    {
        var ms = CadUtil.ModelSpace(_tr, _db, OpenMode.ForRead);
        // This is lazy and walks model space afresh on each call, so it sees what earlier steps
        // added or erased. Entities come back open for read; callers call UpgradeOpen before
        // changing one, and call ToList before changing model space inside a loop.
        return ms.Cast<ObjectId>().Select(id => (Entity)_tr.GetObject(id, OpenMode.ForRead));
    }

    bool Inside(XY p, List<XY> boundary) => Planar.PointInPolygon(p, boundary);

    bool VisibleInside(Entity e, XY p, List<XY> boundary)
        => CadUtil.IsVisible(_tr, e) && Inside(p, boundary);

    static XY Center(Entity e)
    {
        var x = e.GeometricExtents;
        return new XY((x.MinPoint.X + x.MaxPoint.X) / 2.0, (x.MinPoint.Y + x.MaxPoint.Y) / 2.0);
    }

    /// <summary>A text together with the centre of its extents; the centre is kept in step when
    /// the text is moved.</summary>
    sealed class TextSpot
    {
        public required Entity Text { get; init; }
        public XY Center { get; set; }
    }

    List<TextSpot> TextsInside(List<XY> boundary)
    {
        var list = new List<TextSpot>();
        foreach (var e in ModelEntities())
        {
            if (e is not (DBText or MText)) continue;
            // Membership is judged by the insertion point, not the extents, so a text whose body
            // crosses the boundary still counts.
            var p = e is DBText t ? t.Position.XY() : ((MText)e).Location.XY();
            if (!VisibleInside(e, p, boundary)) continue;
            // A text whose extents cannot be read is skipped without a note.
            try { list.Add(new TextSpot { Text = e, Center = Center(e) }); }
            catch (Autodesk.AutoCAD.Runtime.Exception) { }
        }
        return list;
    }

    static TextSpot? NearestText(XY pt, List<TextSpot> texts, double radius)
    {
        TextSpot? best = null;
        double bestD = double.MaxValue;
        foreach (var b in texts)
        {
            double d = Planar.Distance(pt, b.Center);
            // The comparison is strict, so a text exactly at the radius is not picked. On a tie
            // the earlier text in the list wins. The result is null for an empty list.
            if (d < bestD && d < radius) { bestD = d; best = b; }
        }
        return best;
    }

    List<BlockReference> PoleBlocks(List<XY> boundary) =>
        [.. ModelEntities().OfType<BlockReference>()
            .Where(b => Wildcard.IsMatch(b.Layer, _p.PoleLayerPattern) &&
                        VisibleInside(b, b.Position.XY(), boundary))];

    // ------------------------------------------------------------- 1. poles

    void ReplacePoles(List<XY> boundary)
    {
        if (!ZalmerelBlockLibrary.Has(_tr, _db, _p.PoleBlock))
        {
            _report.Notes.Add(L.T(
                $"Block '{_p.PoleBlock}' not available - poles not replaced.",
                $"Blok '{_p.PoleBlock}' tidak tersedia - tiang tidak diganti."));
            return;
        }

        var ms = CadUtil.ModelSpace(_tr, _db, OpenMode.ForWrite);
        var bt = (BlockTable)_tr.GetObject(_db.BlockTableId, OpenMode.ForRead);

        // This list is fixed before any new block is appended, so inserted poles never enter the
        // loop. Old poles are found by effective name, not by the pole layer.
        var olds = ModelEntities().OfType<BlockReference>()
            .Where(b => CadUtil.EffectiveName(_tr, b).Equals(_p.NewPoleBlock, StringComparison.OrdinalIgnoreCase) &&
                        VisibleInside(b, b.Position.XY(), boundary))
            .ToList();

        var texts = TextsInside(boundary);
        var used = new HashSet<Entity>();

        // Each new pole takes the layer of the nearest unused text, falling back to the nearest
        // text at all, and to layer "0" when there is none.
        foreach (var o in olds)
        {
            var at = o.Position;
            var pos = at.XY();
            // Unused texts are tried first so neighbouring poles get different labels' layers. The
            // fallback lets a second pole reuse a text already taken.
            var spot = NearestText(pos, texts.Where(t => !used.Contains(t.Text)).ToList(),
                TextSearchRadius)
                    ?? NearestText(pos, texts, TextSearchRadius);
            if (spot != null) used.Add(spot.Text);
            // A pole with no text within 4 units goes on layer "0".
            var layer = spot?.Text.Layer ?? "0";
            CadUtil.EnsureLayer(_tr, _db, layer);

            // Only the insertion point carries over; the new block's rotation and scale stay at
            // their defaults.
            var br = new BlockReference(at, bt[_p.PoleBlock]) { Layer = layer };
            ms.AppendEntity(br);
            _tr.AddNewlyCreatedDBObject(br, true);
            // A layer without an entry in PoleVisibility keeps the block's default visibility
            // state.
            if (_p.PoleVisibility.TryGetValue(layer, out var vis)) SetVisibility(br, vis);

            o.UpgradeOpen();
            o.Erase();
            _report.PolesReplaced++;
        }
    }

    static void SetVisibility(BlockReference br, string state)
    {
        if (!br.IsDynamicBlock) return;
        foreach (DynamicBlockReferenceProperty prop in br.DynamicBlockReferencePropertyCollection)
        {
            if (!prop.PropertyName.StartsWith("Visibility", StringComparison.OrdinalIgnoreCase))
                continue;
            // Allowed values may be numbers, so they are compared as strings, with ',' and '.'
            // treated alike when no exact match is found.
            var allowed = ((object[])prop.GetAllowedValues())
                .Select(v => v?.ToString() ?? "").ToList();
            // For example, a state of "1,5" matches an allowed value of "1.5" on the second try.
            var match = allowed.FirstOrDefault(v => v == state)
                ?? allowed.FirstOrDefault(v => v.Replace(',', '.') == state.Replace(',', '.'));
            if (match != null) prop.Value = match;
            // Only the first visibility property is looked at. When no value matches, the state is
            // left unchanged.
            return;
        }
    }

    // ------------------------------------------------------- 2. pole readings

    void PlacePoleTexts(List<XY> boundary, bool belowPole = false)
    {
        // Native mode: alignment is left to Align Texts over every visible text, curve and block
        // in the boundary. Below-pole mode does its own pass.
        if (_p.PoleTextPlacement == PoleTextPlacement.BesideCable && !belowPole)
        {
            var ids = ModelEntities()
                .Where(e => e is DBText or MText or Curve or BlockReference &&
                            CadUtil.IsVisible(_tr, e) && Inside(Anchor(e), boundary))
                .Select(e => e.ObjectId);
            // Only the first element of the returned tuple, the moved count, is used.
            _report.TextsMoved += TextCommands.Align(_tr, _db, _p, ids).Item1;
            return;
        }

        var texts = TextsInside(boundary);

        foreach (var pole in PoleBlocks(boundary))
        {
            // Two poles within reach of the same text will both move it.
            var spot = NearestText(pole.Position.XY(), texts, TextSearchRadius);
            if (spot == null) continue;

            var c = spot.Center;
            // The text's extents centre, not its insertion point, is brought to the target, and
            // only Y changes. For example, a pole at Y 100 with an offset of 3 puts the centre at
            // Y 97.
            double targetY = pole.Position.Y - _p.BelowPoleOffset;
            // Texts already within 1 unit of the target are left alone and are not counted.
            if (Math.Abs(c.Y - targetY) <= 1.0) continue;

            spot.Text.UpgradeOpen();
            spot.Text.TransformBy(Matrix3d.Displacement(new Vector3d(0, targetY - c.Y, 0)));
            // The cached centre is updated so that a later pole picking this text measures from
            // where it now is.
            spot.Center = new XY(c.X, targetY);   // keep the cached centre in step with the move
            _report.TextsMoved++;
        }
    }

    /// <summary>Anchor point used to decide whether an entity falls in a boundary: the insertion
    /// point of a text or block, or the start of a curve.</summary>
    XY Anchor(Entity e) => e switch
    {
        DBText t => t.Position.XY(),
        MText m => m.Location.XY(),
        BlockReference b => b.Position.XY(),
        Curve c => c.StartPoint.XY(),
        _ => new XY(double.NaN, double.NaN),
    };

    // --------------------------------------------------------- 3. FAT blocks

    void MoveFatsAbovePoles(List<XY> boundary)
    {
        var poles = PoleBlocks(boundary);
        if (poles.Count == 0) return;

        foreach (var br in ModelEntities().OfType<BlockReference>()
                     .Where(b => CadUtil.EffectiveName(_tr, b).Equals(_p.FatBlock, StringComparison.OrdinalIgnoreCase) &&
                                 VisibleInside(b, b.Position.XY(), boundary))
                     .ToList())
        {
            var pos = br.Position.XY();
            // FATs use no distance limit, so every FAT inside the boundary moves to its nearest
            // pole.
            var pole = poles.OrderBy(p => Planar.Distance(p.Position.XY(), pos)).First();
            // For example, a pole at Y 50 with an offset of 6 puts the FAT insertion point at Y
            // 56; X is kept.
            double targetY = pole.Position.Y + _p.FatAbovePoleOffset;
            // A FAT within 1 unit of the target keeps its current layer, because the layer is only
            // set when the block moves.
            if (Math.Abs(br.Position.Y - targetY) <= 1.0) continue;

            br.UpgradeOpen();
            CadUtil.EnsureLayer(_tr, _db, _p.FatLayer);
            br.Layer = _p.FatLayer;
            br.TransformBy(Matrix3d.Displacement(new Vector3d(0, targetY - br.Position.Y, 0)));
            _report.FatsMoved++;
        }
    }

    // --------------------------------------------------------- 4. FDT blocks

    void MoveFdtsAbovePoles(List<XY> boundary)
    {
        var poles = PoleBlocks(boundary);
        if (poles.Count == 0) return;

        foreach (var br in ModelEntities().OfType<BlockReference>()
                     .Where(b => CadUtil.EffectiveName(_tr, b).Equals(_p.FdtBlock, StringComparison.OrdinalIgnoreCase) &&
                                 VisibleInside(b, b.Position.XY(), boundary))
                     .ToList())
        {
            var pos = br.Position.XY();
            var pole = poles.MinBy(p => Planar.Distance(p.Position.XY(), pos))!;
            // The reach is InfoSearchRadius plus the FAT offset. For example, 10 + 6 gives 16
            // units.
            if (Planar.Distance(pole.Position.XY(), pos) > _p.InfoSearchRadius + _p.FatAbovePoleOffset)
                continue;   // an FDT with no pole nearby is left alone

            double targetY = pole.Position.Y + _p.FatAbovePoleOffset;
            // The tolerance here is 0.01, not 1.0 as for FATs. FDTs keep their layer when moved.
            if (Math.Abs(br.Position.Y - targetY) <= 0.01) continue;

            br.UpgradeOpen();
            br.TransformBy(Matrix3d.Displacement(new Vector3d(0, targetY - br.Position.Y, 0)));
            _report.FdtsMoved++;
        }
    }

    // --------------------------------------------------------- 5. INFO blocks

    void DeleteInfoBlocks(List<(ObjectId id, List<XY> vertices)> boundaries)
    {
        // Boundary curves are opened once, outside the block loop.
        var curves = boundaries.Select(b => (Curve)_tr.GetObject(b.id, OpenMode.ForRead)).ToList();

        var removed = new List<Extents3d>();
        foreach (var br in ModelEntities().OfType<BlockReference>().ToList())
        {
            string name = CadUtil.EffectiveName(_tr, br);
            bool fat = name.Equals(_p.FatInfoBlock, StringComparison.OrdinalIgnoreCase);
            bool fdt = name.Equals(_p.FdtInfoBlock, StringComparison.OrdinalIgnoreCase);
            if (!fat && !fdt) continue;

            var pos = br.Position.XY();
            // A block is removed when it lies inside any boundary or within InfoDeleteBuffer of
            // one. The distance is taken to the curve itself, which is not extended.
            bool nearBoundary = Enumerable.Range(0, boundaries.Count).Any(i =>
                Inside(pos, boundaries[i].vertices) ||
                br.Position.DistanceTo(curves[i].GetClosestPointTo(br.Position, false))
                < _p.InfoDeleteBuffer);
            if (!nearBoundary) continue;

            // Extents must be read before the erase. If they cannot be read, the block is still
            // erased but its leader is not found.
            try { removed.Add(br.GeometricExtents); } catch (Autodesk.AutoCAD.Runtime.Exception) { }
            br.UpgradeOpen();
            br.Erase();
            _report.InfoDeleted++;
        }

        if (removed.Count == 0) return;
        foreach (var pl in ModelEntities().OfType<Polyline>().ToList())
        {
            // Only two-vertex polylines on the INFO layers are considered, which matches what
            // AddLeader draws.
            if (pl.NumberOfVertices != 2) continue;
            if (!pl.Layer.Equals(_p.FatInfoLayer, StringComparison.OrdinalIgnoreCase) &&
                !pl.Layer.Equals(_p.FdtInfoLayer, StringComparison.OrdinalIgnoreCase))
                continue;
            // Vertex 1 is the box end of a leader. The leader is erased when that end lies within
            // a removed block's extents grown by 0.01 on every side.
            var end = pl.GetPoint3dAt(1);
            bool nearRemoved = removed.Any(e =>
                end.X >= e.MinPoint.X - 0.01 && end.X <= e.MaxPoint.X + 0.01 &&
                end.Y >= e.MinPoint.Y - 0.01 && end.Y <= e.MaxPoint.Y + 0.01);
            if (!nearRemoved) continue;
            pl.UpgradeOpen();
            pl.Erase();
        }
    }

    void PlaceInfoBlocks(ObjectId boundaryId, List<XY> boundary, bool nearest,
        IReadOnlyList<List<XY>> others)
    {
        // Both INFO blocks must be available before anything is placed.
        var missing = new[] { _p.FatInfoBlock, _p.FdtInfoBlock }
            .Where(n => !ZalmerelBlockLibrary.Has(_tr, _db, n)).ToList();
        if (missing.Count > 0)
        {
            _report.Notes.Add(L.T(
                $"Block(s) {string.Join(", ", missing)} not available - INFO blocks not placed.",
                $"Blok {string.Join(", ", missing)} tidak tersedia - blok INFO tidak dipasang."));
            return;
        }

        var curve = (Curve)_tr.GetObject(boundaryId, OpenMode.ForRead);

        // FATs and FDTs inside this boundary, and the pole each one takes its location from.
        var records = new List<(BlockReference pole, BlockReference target, bool isFat)>();
        var fats = ModelEntities().OfType<BlockReference>()
            .Where(b =>
            {
                string n = CadUtil.EffectiveName(_tr, b);
                return (n.Equals(_p.FatBlock, StringComparison.OrdinalIgnoreCase) ||
                        n.Equals(_p.FdtBlock, StringComparison.OrdinalIgnoreCase)) &&
                       VisibleInside(b, b.Position.XY(), boundary);
            })
            .ToList();

        foreach (var pole in PoleBlocks(boundary))
        {
            var pos = pole.Position.XY();
            // Each pole takes its nearest FAT/FDT within InfoSearchRadius. Outside nearest mode,
            // one FAT claimed by several poles gets one INFO block per pole.
            var target = fats.OrderBy(b => Planar.Distance(b.Position.XY(), pos)).FirstOrDefault();
            if (target == null) continue;
            if (Planar.Distance(target.Position.XY(), pos) > _p.InfoSearchRadius) continue;

            bool isFat = CadUtil.EffectiveName(_tr, target).Equals(_p.FatBlock, StringComparison.OrdinalIgnoreCase);
            records.Add((pole, target, isFat));
        }

        if (records.Count == 0) return;

        // In nearest mode a FAT/FDT claimed by several poles keeps only its closest pole.
        if (nearest)
            records = records
                .GroupBy(r => r.target.ObjectId)
                .Select(g => g.OrderBy(r => r.pole.Position.DistanceTo(r.target.Position)).First())
                .ToList();

        var ms = CadUtil.ModelSpace(_tr, _db, OpenMode.ForWrite);
        var bt = (BlockTable)_tr.GetObject(_db.BlockTableId, OpenMode.ForRead);

        if (nearest)
        {
            PlaceInfoAround(records, boundary, others, ms, bt);
            return;
        }

        // Slots evenly spaced along the boundary, one per record.
        double total = curve.GetDistanceAtParameter(curve.EndParam);
        // GetPointAtDist(0) is the curve start. For example, a length of 400 with 4 records gives
        // slots at 0, 100, 200 and 300.
        double spacing = total / records.Count;
        var slots = Enumerable.Range(0, records.Count)
            .Select(i => curve.GetPointAtDist(i * spacing)).ToList();

        // Greedy assignment of records to slots, nearest pole/slot pair first.
        var pairs = Enumerable.Range(0, records.Count)
            .SelectMany(r => Enumerable.Range(0, slots.Count).Select(s =>
            {
                return (dist: records[r].pole.Position.DistanceTo(new Point3d(slots[s].X, slots[s].Y, records[r].pole.Position.Z)),
                        r, s);
            })).OrderBy(x => x.dist).ToList();
        var usedR = new HashSet<int>();
        var usedS = new HashSet<int>();
        foreach (var (_, r, s) in pairs)
        {
            if (usedR.Contains(r) || usedS.Contains(s)) continue;
            usedR.Add(r);
            usedS.Add(s);
            var (pole, target, isFat) = records[r];
            var cell = slots[s];
            // The box is set off from its slot by the boundary offset, away from its pole; the
            // leader runs from the pole to the side of the box facing it.
            var dir = new Vector3d(cell.X - pole.Position.X, cell.Y - pole.Position.Y, 0);
            // A pole lying on its slot, within 0.001, has its box pushed along +X instead.
            var at = dir.Length < 1e-3
                ? cell + Vector3d.XAxis * _p.InfoBoundaryOffset
                : cell + dir.GetNormal() * _p.InfoBoundaryOffset;
            var block = InsertInfo(ms, bt, target, isFat, at);
            AddLeader(ms, block.Layer, pole.Position, EdgePoint(block, pole.Position));
        }
    }

    void PlaceInfoAround(List<(BlockReference pole, BlockReference target, bool isFat)> records,
        List<XY> boundary, IReadOnlyList<List<XY>> others, BlockTableRecord ms, BlockTable bt)
    {
        // Insert the blocks at the origin first to learn their real size, then move each to its spot.
        var brs = records.Select(r => InsertInfo(ms, bt, r.target, r.isFat, Point3d.Origin)).ToList();
        var boxes = brs.Select(b => { try { return (Extents3d?)b.GeometricExtents; }
                                     catch (Autodesk.AutoCAD.Runtime.Exception) { return null; } }).ToList();

        // Largest readable size per kind; blocks whose extents cannot be read are left out, and
        // with none readable 20 x 10 is used.
        (double W, double H) SizeOf(bool fat)
        {
            var known = boxes.Where((x, i) => x.HasValue && records[i].isFat == fat)
                .Select(x => x!.Value).ToList();
            return known.Count == 0
                ? (20, 10)
                : (known.Max(e => e.MaxPoint.X - e.MinPoint.X), known.Max(e => e.MaxPoint.Y - e.MinPoint.Y));
        }
        var fatSize = SizeOf(true);
        var fdtSize = SizeOf(false);

        var items = records.Select(r => new InfoPlacer.Item(r.pole.Position.XY(),
            r.isFat ? fatSize.W : fdtSize.W, r.isFat ? fatSize.H : fdtSize.H)).ToList();

        var result = InfoPlacer.Place(items, boundary, _p.AnnotationInfoDistance,
            _p.AnnotationInfoGap, others,
            new InfoPlacer.Fixed(_infoBoxes, _infoLeaders));

        for (int i = 0; i < records.Count; i++)
        {
            var spot = result.Spots[i];

            // Centre the block on its slot: block origins are not centred and the two sizes differ.
            double dx = spot.X + spot.Width / 2 - (boxes[i]?.MinPoint.X + boxes[i]?.MaxPoint.X ?? 0) / 2;
            double dy = spot.Y + spot.Height / 2 - (boxes[i]?.MinPoint.Y + boxes[i]?.MaxPoint.Y ?? 0) / 2;
            brs[i].TransformBy(Matrix3d.Displacement(new Vector3d(dx, dy, 0)));

            // Direct leader from the pole to the spot's attach point.
            AddLeader(ms, brs[i].Layer, records[i].pole.Position,
                new Point3d(spot.Attach.X, spot.Attach.Y, 0));
            // Only this path records spots and leaders. INFO blocks placed by even spacing are not
            // added, so later boundaries do not avoid them.
            _infoBoxes.Add(spot);
            _infoLeaders.Add((records[i].pole.Position.XY(), spot.Attach));
        }

        if (result.Overlaps + result.Crossings + result.ThroughBoxes > 0)
            _report.Notes.Add(L.T(
                $"INFO blocks: {result.Overlaps} pair(s) too close or overlapping, " +
                $"{result.Crossings} crossing leader(s), {result.ThroughBoxes} leader(s) through a " +
                "block could not be avoided - check them.",
                $"Blok INFO: {result.Overlaps} pasang terlalu dekat atau tumpang tindih, " +
                $"{result.Crossings} leader bersilangan, {result.ThroughBoxes} leader melewati blok " +
                "tidak bisa dihindari - periksa."));
    }

    /// <summary>
    /// Inserts one FAT/FDT INFO block at <paramref name="at"/> on its own layer and copies the ids
    /// from the FAT/FDT block it describes.
    /// </summary>
    BlockReference InsertInfo(BlockTableRecord ms, BlockTable bt, BlockReference target,
        bool isFat, Point3d at)
    {
        var layer = isFat ? _p.FatInfoLayer : _p.FdtInfoLayer;
        CadUtil.EnsureLayer(_tr, _db, layer);

        var br = InsertWithAttributes(ms, bt[isFat ? _p.FatInfoBlock : _p.FdtInfoBlock], at, layer);
        if (isFat)
        {
            // A missing tag on the FAT/FDT writes an empty string. The INFO attribute tags are
            // fixed names.
            CadUtil.SetAttribute(_tr, br, "NAME", CadUtil.Attribute(_tr, target, _p.FatIdTag) ?? "");
        }
        else
        {
            CadUtil.SetAttribute(_tr, br, "FDT_ID", CadUtil.Attribute(_tr, target, _p.FdtIdTag) ?? "");
            CadUtil.SetAttribute(_tr, br, "FDT_OLT_ID", CadUtil.Attribute(_tr, target, _p.OltIdTag) ?? "");
        }

        // This counts every insert, including those made at the origin before they are moved.
        _report.InfoPlaced++;
        return br;
    }

    void AddLeader(BlockTableRecord ms, string layer, Point3d from, Point3d to)
    {
        var pl = new Polyline { Layer = layer };
        // The leader is straight (bulge 0) and drawn at elevation 0, whatever the pole's Z.
        pl.AddVertexAt(0, new Point2d(from.X, from.Y), 0, 0, 0);
        pl.AddVertexAt(1, new Point2d(to.X, to.Y), 0, 0, 0);
        ms.AppendEntity(pl);
        _tr.AddNewlyCreatedDBObject(pl, true);
    }

    BlockReference InsertWithAttributes(BlockTableRecord ms, ObjectId blockId, Point3d at, string layer)
    {
        var br = new BlockReference(at, blockId)
        {
            Layer = layer,
            // INFO blocks are inserted at the profile's scale.
            ScaleFactors = new Scale3d(_p.InfoBlockScale),
        };
        ms.AppendEntity(br);
        _tr.AddNewlyCreatedDBObject(br, true);

        foreach (ObjectId aid in (BlockTableRecord)_tr.GetObject(blockId, OpenMode.ForRead))
        {
            // Constant attributes live only in the definition and get no reference.
            if (_tr.GetObject(aid, OpenMode.ForRead) is not AttributeDefinition ad || ad.Constant) continue;
            var ar = new AttributeReference();
            // This uses the block's transform, so ScaleFactors must already be set for the
            // attribute to follow the scale.
            ar.SetAttributeFromBlock(ad, br.BlockTransform);
            ar.TextString = ad.TextString;
            br.AttributeCollection.AppendAttribute(ar);
            _tr.AddNewlyCreatedDBObject(ar, true);
        }
        return br;
    }

    /// <summary>The side of a block's box facing its target, so a leader reads from the pole.</summary>
    static Point3d EdgePoint(Entity block, Point3d target)
    {
        var x = block.GeometricExtents;
        double cx = (x.MinPoint.X + x.MaxPoint.X) / 2;
        double cy = (x.MinPoint.Y + x.MaxPoint.Y) / 2;
        double dx = target.X - cx, dy = target.Y - cy;
        // For example, a centre of (10, 10) and a target of (30, 15) give dx 20 > dy 5, so the
        // point is the right edge at Y 10. When |dx| equals |dy|, the top or bottom edge is used.
        return Math.Abs(dx) > Math.Abs(dy)
            ? new Point3d(dx > 0 ? x.MaxPoint.X : x.MinPoint.X, cy, 0)
            : new Point3d(cx, dy > 0 ? x.MaxPoint.Y : x.MinPoint.Y, 0);
    }
}
