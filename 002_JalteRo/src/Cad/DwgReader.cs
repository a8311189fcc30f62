/*
 * Collects FDT, FAT, junction, slack, pole, homepass, arrow, cable, sling and FAT-area records
 * from model space, or from a given selection, into a DrawingData. Entities are matched by the
 * ToolProfile's layer patterns, block names and attribute tags. ReadRaw walks the entities in
 * descending handle order inside an open-close transaction and skips erased, invalid and hidden
 * ones. Read then replaces the FDT list with ExtFdtStore's resolution whenever an external FDT id
 * is present. AllFdtIds and ResolveScheme scan the FDT ids to choose the id scheme unless the
 * profile fixes one.
 */
using Autodesk.AutoCAD.DatabaseServices;
using JalteRo.Core.Export;
using JalteRo.Core.Ids;
using JalteRo.Core.Text;
using JalteRo.Profiles;

namespace JalteRo.Cad;

/// <summary>
/// Reads a drawing and classifies its entities into plain records. Pure
/// reading: the drawing is not changed.
/// </summary>
public static class DwgReader
{
    /// <summary>
    /// A block counts as coil information when its name equals SfCoilBlock or when it carries a
    /// MARKING or IDENTITY attribute. Such blocks on a slack layer are not counted as slacks.
    /// </summary>
    private static bool IsCoilInfo(Transaction tr, BlockReference br, string name, ToolProfile p)
        => name.Equals(p.SfCoilBlock, StringComparison.OrdinalIgnoreCase)
           || CadUtil.Attribute(tr, br, "MARKING") is not null
           || CadUtil.Attribute(tr, br, "IDENTITY") is not null;

    public static DrawingData Read(Database db, ToolProfile p,
        ICollection<ObjectId>? selection = null, ExportMode mode = ExportMode.DS)
    {
        DrawingData d = ReadRaw(db, p, selection, mode);
        // Resolution runs only when at least one FDT id is external. The whole list is then
        // swapped for the resolved list, not merged with it.
        if (d.Fdts.Any(f => ExtFdt.IsExt(f.Id)))
        {
            List<FdtBlock> resolved = ExtFdtStore.Resolve(db, p, d.Fdts);
            d.Fdts.Clear();
            d.Fdts.AddRange(resolved);
        }
        return d;
    }

    private static DrawingData ReadRaw(Database db, ToolProfile p,
        ICollection<ObjectId>? selection, ExportMode mode)
    {
        DrawingData d = new();
        // The sling layers are materialized once, so the check for each curve does not
        // re-enumerate the profile value.
        List<string> slingLayers = p.SlingLayerList.ToList();
        List<KeptName> kept = [];          // kept real names of slacks

        using OpenCloseTransaction tr = db.TransactionManager.StartOpenCloseTransaction();

        // Newest first (highest handle first).
        List<ObjectId> ids = (selection ?? CadUtil.ModelSpace(tr, db).Cast<ObjectId>())
            .OrderByDescending(id => id.Handle.Value)
            .ToList();

        foreach (ObjectId id in ids)
        {
            // Ids from a caller's selection may be stale, so erased or invalid ones are dropped
            // before opening.
            if (id.IsErased || !id.IsValid) continue;
            Entity? e = tr.GetObject(id, OpenMode.ForRead) as Entity;
            // Non-entities, hidden entities and entities on off or frozen layers are skipped.
            if (e is null || !CadUtil.IsVisible(tr, e)) continue;
            string layer = e.Layer;
            string handle = CadUtil.Handle(e);

            switch (e)
            {
                case BlockReference br:
                {
                    // The FDT layer is tested before the FAT layer, so a layer matching both
                    // patterns yields only an FDT. Blocks without the id attribute are ignored.
                    if (Wildcard.IsMatch(layer, p.FdtLayer))
                    {
                        string? fdtId = CadUtil.Attribute(tr, br, p.FdtIdTag);
                        if (fdtId is not null)
                            d.Fdts.Add(new FdtBlock(fdtId, CadUtil.XY(br.Position),
                                CadUtil.Attribute(tr, br, p.OltIdTag), handle));
                    }
                    else if (Wildcard.IsMatch(layer, p.FatLayer))
                    {
                        string? fatId = CadUtil.Attribute(tr, br, p.FatIdTag);
                        if (fatId is not null) d.Fats.Add(new FatBlock(fatId, CadUtil.XY(br.Position), handle));
                    }

                    // FDT and FAT blocks are read in every mode; junction and slack blocks only in
                    // SF mode.
                    if (mode != ExportMode.SF) break;

                    // The effective name is used so that a dynamic block matches by its definition
                    // name rather than an anonymous one.
                    string name = CadUtil.EffectiveName(tr, br);
                    if (name.Equals(p.JcBlock, StringComparison.OrdinalIgnoreCase))
                    {
                        string? jcId = CadUtil.Attribute(tr, br, p.JcTag);
                        if (jcId is not null) d.Jcs.Add(new JcBlock(jcId, CadUtil.XY(br.Position), layer, handle));
                    }
                    else if (name.Equals(p.SlackBlock, StringComparison.OrdinalIgnoreCase)
                        || (p.SlackLayers.Trim().Length > 0 && Wildcard.IsMatch(layer, p.SlackLayers)
                            && !IsCoilInfo(tr, br, name, p)))
                    {
                        // A slack: the slack block, or a block on a slack layer that is not
                        // coil information. Its kept real name is collected as well.
                        d.Slacks.Add(new SlackBlock(layer, CadUtil.XY(br.Position), handle, ""));

                        // The slack above is added with an empty name. Any kept name is collected
                        // here and applied by handle after the loop.
                        KeptName? keep = KeptNameStore.Read(br);
                        if (keep is not null) kept.Add(keep);
                    }

                    break;
                }

                case DBText t:
                {
                    if (Wildcard.IsMatch(layer, p.PoleLayerPattern))
                    {
                        // A pole is classified only when its layer name contains EXISTING in any
                        // case; other poles get a null class.
                        string? cls = layer.ToUpperInvariant().Contains("EXISTING")
                            ? IdParser.ClassifyExistingPole(t.TextString) : null;
                        d.Poles.Add(new PoleText(t.TextString, CadUtil.XY(CadUtil.TextPoint(t)),
                            layer, cls, handle));
                    }
                    else if (Wildcard.IsMatch(layer, p.HomepassLayer))
                    {
                        // TextPoint supplies the text's anchor, which is the alignment point for
                        // justified text.
                        d.HomepassTexts.Add(new PointText(t.TextString, CadUtil.XY(CadUtil.TextPoint(t)), handle));
                    }

                    break;
                }

                // A Line on any other layer fails this guard and falls through to the Curve case
                // below, since Line is a Curve.
                case Line l when Wildcard.IsMatch(layer, p.ArrowLayer):
                    d.Arrows.Add(new Segment(CadUtil.XY(l.StartPoint), CadUtil.XY(l.EndPoint), handle));
                    break;

                case Curve c:
                {
                    // Vertices returns null for curves other than polylines and lines, such as
                    // arcs, so those are dropped.
                    List<XY>? vertices = CadUtil.Vertices(tr, c);
                    if (vertices is null || vertices.Count == 0) break;

                    // The order gives cables priority over slings and slings over FAT areas. Sling
                    // layers are compared by exact name, ignoring case, not by wildcard. FAT areas
                    // must also be closed polylines.
                    if (Wildcard.IsMatch(layer, p.CableLayerPattern))
                        d.Cables.Add(new PolylineData(layer, vertices, handle));
                    else if (slingLayers.Any(s => s.Equals(layer, StringComparison.OrdinalIgnoreCase)))
                        d.Slings.Add(new PolylineData(layer, vertices, handle));
                    else if (Wildcard.IsMatch(layer, p.FatAreaLayer) && CadUtil.IsClosed(c))
                        d.FatAreas.Add(new PolylineData(layer, vertices, handle));
                    break;
                }
            }
        }

        // Restore the kept real slack names, matched by handle.
        if (kept.Count > 0)
        {
            // Each slack whose handle has a resolved name is replaced by a copy carrying that
            // name. Slacks without an entry keep the empty name.
            Dictionary<string, string> names = KeptNames.Resolve(kept);
            for (int i = 0; i < d.Slacks.Count; i++)
            {
                if (names.TryGetValue(d.Slacks[i].Handle, out string? real))
                    d.Slacks[i] = d.Slacks[i] with { Name = real };
            }
        }

        return d;
    }

    /// <summary>Every FDT id in the drawing (for scheme auto-detection).</summary>
    public static List<string> AllFdtIds(Database db, ToolProfile p)
    {
        // This scan covers all of model space, with no visibility or mode filter, and keeps the
        // ids in stored order, duplicates included.
        List<string> ids = [];
        using OpenCloseTransaction tr = db.TransactionManager.StartOpenCloseTransaction();
        foreach (ObjectId id in CadUtil.ModelSpace(tr, db))
        {
            if (tr.GetObject(id, OpenMode.ForRead) is not BlockReference br) continue;
            if (!Wildcard.IsMatch(br.Layer, p.FdtLayer)) continue;
            string? fdtId = CadUtil.Attribute(tr, br, p.FdtIdTag);
            if (fdtId is not null) ids.Add(fdtId);
        }

        return ids;
    }

    /// <summary>
    /// A fixed scheme in the profile takes precedence; only when none is set are the drawing's FDT
    /// ids used for detection.
    /// </summary>
    public static IdScheme ResolveScheme(Database db, ToolProfile p)
        => p.FixedScheme ?? IdParser.DetectScheme(AllFdtIds(db, p));
}
