/*
 * Static helpers that convert AutoCAD points to and from the export layer's XY values, and that
 * read or change block attributes, layers, visibility and geometry. Each method that opens objects
 * does so through the transaction the caller passes in, so the caller controls that transaction's
 * lifetime and commit. Converting to XY drops Z, and converting back always sets Z to 0.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using JalteRo.Core.Export;

namespace JalteRo.Cad;

public static class CadUtil
{
    public static XY XY(this Point3d p) => new(p.X, p.Y);

    public static Point3d P3(XY p) => new(p.X, p.Y, 0);

    public static string EffectiveName(Transaction tr, BlockReference br)
    {
        // A dynamic block reference can point to an anonymous record. DynamicBlockTableRecord
        // gives the definition that was actually inserted, so the returned name is the one the
        // block was defined with.
        ObjectId id = br.IsDynamicBlock ? br.DynamicBlockTableRecord : br.BlockTableRecord;
        return ((BlockTableRecord)tr.GetObject(id, OpenMode.ForRead)).Name;
    }

    public static IEnumerable<ObjectId> AttributeIds(BlockReference br)
    {
        foreach (ObjectId id in br.AttributeCollection)
        {
            // Null or erased attribute ids are skipped, so callers can open every id this yields.
            if (!id.IsNull && !id.IsErased) yield return id;
        }
    }

    public static string? Attribute(Transaction tr, BlockReference br, string tag)
    {
        foreach (ObjectId id in AttributeIds(br))
        {
            AttributeReference attr = (AttributeReference)tr.GetObject(id, OpenMode.ForRead);
            // The tag is matched ignoring case and the first match wins. Null means no attribute
            // has the tag, which is different from an attribute whose text is empty.
            if (attr.Tag.Equals(tag, StringComparison.OrdinalIgnoreCase)) return attr.TextString;
        }

        return null;
    }

    public static bool SetAttribute(Transaction tr, BlockReference br, string tag, string value)
    {
        // Unlike Attribute, this sets every attribute carrying the tag, not only the first. The
        // result is true when at least one attribute matched.
        bool done = false;
        foreach (ObjectId id in AttributeIds(br))
        {
            AttributeReference attr = (AttributeReference)tr.GetObject(id, OpenMode.ForRead);
            if (!attr.Tag.Equals(tag, StringComparison.OrdinalIgnoreCase)) continue;
            // Each attribute is opened for read and upgraded to write only on a match, so
            // non-matching attributes are never opened for write.
            attr.UpgradeOpen();
            attr.TextString = value;
            // Aligned or justified attributes are positioned from their alignment point, so their
            // geometry is recomputed after the text changes. Base-left attributes are placed by
            // Position alone and need no adjustment.
            if (attr.Justify != AttachmentPoint.BaseLeft) attr.AdjustAlignment(br.Database);
            done = true;
        }

        return done;
    }

    public static bool IsVisible(Transaction tr, Entity e)
    {
        if (!e.Visible) return false;
        LayerTableRecord layer = (LayerTableRecord)tr.GetObject(e.LayerId, OpenMode.ForRead);
        // An entity counts as visible only when its own Visible flag is set and its layer is
        // neither frozen nor off.
        return !layer.IsFrozen && !layer.IsOff;
    }

    /// <summary>
    /// Only the three polyline kinds can report closed. Every other entity, such as a circle, gives
    /// false.
    /// </summary>
    public static bool IsClosed(Entity e) => e switch
    {
        Polyline p => p.Closed,
        Polyline2d p2 => p2.Closed,
        Polyline3d p3 => p3.Closed,
        _ => false,
    };

    /// <summary>
    /// Justified text is anchored at AlignmentPoint, while base-left text uses Position. This
    /// matches how SetAttribute decides when alignment needs recomputing.
    /// </summary>
    public static Point3d TextPoint(DBText t) =>
        t.Justify != AttachmentPoint.BaseLeft ? t.AlignmentPoint : t.Position;

    public static string Handle(DBObject o) => o.Handle.ToString();

    public static void EnsureLayer(Transaction tr, Database db, string name)
    {
        LayerTable table = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
        // When the layer already exists, nothing changes. Otherwise the table is upgraded to write
        // and a layer with default properties is added.
        if (table.Has(name)) return;
        table.UpgradeOpen();
        LayerTableRecord layer = new() { Name = name };
        table.Add(layer);
        tr.AddNewlyCreatedDBObject(layer, true);
    }

    public static BlockTableRecord ModelSpace(Transaction tr, Database db, OpenMode mode = OpenMode.ForRead)
        => (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), mode);

    public static string LayerOf(Entity e) => e.Layer;

    /// <summary>The vertices of a polyline (light, 2D or 3D) or a line; null for any other entity.</summary>
    public static List<XY>? Vertices(Transaction tr, Entity e) => e switch
    {
        Polyline p => Enumerable.Range(0, p.NumberOfVertices).Select(i => XY(p.GetPoint3dAt(i))).ToList(),
        Polyline2d p2 => p2.Cast<ObjectId>().Select(id => (Vertex2d)tr.GetObject(id, OpenMode.ForRead))
            .Where(v => v.VertexType != Vertex2dType.SplineControlVertex).Select(v => XY(p2.VertexPosition(v))).ToList(),
        Polyline3d p3 => Enumerable.Range(0, (int)p3.EndParam + (p3.Closed ? 0 : 1)).Select(i => XY(p3.GetPointAtParameter(i))).ToList(),
        Line l => [XY(l.StartPoint), XY(l.EndPoint)],
        _ => null,
    };
}
