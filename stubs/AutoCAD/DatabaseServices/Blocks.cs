// Stand-in for AutoCAD's API (Autodesk.AutoCAD.DatabaseServices): block inserts with their attributes and dynamic properties.
using System.Collections;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices;

/// <summary>An insert of a block definition, placed by position, rotation and scale; owns its attributes.</summary>
public class BlockReference : Entity
{
    internal List<ObjectId> Attributes = [];
    internal List<DynamicBlockReferenceProperty> DynProps = [];

    public BlockReference(Point3d position, ObjectId blockTableRecord) { Position = position; BlockTableRecord = blockTableRecord; }
    public Point3d Position { get; set; }
    public double Rotation { get; set; }
    /// <summary>Inserts lie in the XY plane here.</summary>
    public Vector3d Normal => Vector3d.ZAxis;
    public Scale3d ScaleFactors { get; set; } = new(1);
    public ObjectId BlockTableRecord { get; set; }
    public string Name => (BlockTableRecord.Target as BlockTableRecord)?.Name ?? "";
    public bool IsDynamicBlock => DynProps.Count > 0;
    public ObjectId DynamicBlockTableRecord => BlockTableRecord;
    public DynamicBlockReferencePropertyCollection DynamicBlockReferencePropertyCollection => new(DynProps);
    public AttributeCollection AttributeCollection => new(this);

    /// <summary>From block coordinates to the space the insert sits in.</summary>
    public Matrix3d BlockTransform
    {
        get
        {
            Point3d origin = (BlockTableRecord.Target as BlockTableRecord)?.Origin ?? Point3d.Origin;
            double c = Math.Cos(Rotation), s = Math.Sin(Rotation);
            Scale3d k = ScaleFactors;
            var placed = new Matrix3d([c * k.X, -s * k.Y, 0, Position.X, s * k.X, c * k.Y, 0, Position.Y, 0, 0, k.Z, Position.Z, 0, 0, 0, 1]);
            return placed * Matrix3d.Displacement(Point3d.Origin - origin);
        }
    }

    /// <summary>Graphics are not kept here: nothing to refresh.</summary>
    public void RecordGraphicsModified(bool setModified) { }

    internal override Extents3d? TryExtents()
    {
        List<Point3d> pts = [];
        if (BlockTableRecord.Target is BlockTableRecord btr)
        {
            Matrix3d m = BlockTransform;
            foreach (ObjectId id in btr)
                if (id.Target is Entity e and not AttributeDefinition && e.TryExtents() is { } x)
                {
                    x.TransformBy(m);
                    pts.Add(x.MinPoint);
                    pts.Add(x.MaxPoint);
                }
        }
        foreach (ObjectId id in Attributes)
            if (id.Target is AttributeReference { IsErased: false, Invisible: false } a && a.TryExtents() is { } x)
            {
                pts.Add(x.MinPoint);
                pts.Add(x.MaxPoint);
            }
        return pts.Count == 0 ? null : Extents3d.Of(pts);
    }

    /// <summary>Moves, turns and scales the insert and its attributes.</summary>
    public override void TransformBy(Matrix3d transform)
    {
        Vector3d x = new Vector3d(Math.Cos(Rotation), Math.Sin(Rotation), 0).TransformBy(transform);
        Vector3d y = new Vector3d(-Math.Sin(Rotation), Math.Cos(Rotation), 0).TransformBy(transform);
        bool mirrored = x.X * y.Y - x.Y * y.X < 0;
        ScaleFactors = new Scale3d(ScaleFactors.X * x.Length * (mirrored ? -1 : 1), ScaleFactors.Y * y.Length, ScaleFactors.Z * Vector3d.ZAxis.TransformBy(transform).Length);
        Rotation = Math.Atan2(x.Y, x.X);
        Position = Position.TransformBy(transform);
        foreach (ObjectId id in Attributes)
            if (id.Target is AttributeReference a)
            {
                Db?.TopTransaction?.Snap(a);
                a.TransformBy(transform);
            }
    }

    internal override void OnErased(bool erasing)
    {
        foreach (ObjectId id in Attributes)
            if (id.Target is AttributeReference a) a.Erase(erasing);
    }

    internal override void AfterClone(DBObject source)
    {
        Attributes = [];
        DynProps = DynProps.Select(p => new DynamicBlockReferenceProperty(p.PropertyName, p.Value, p.AllowedValues)).ToList();
    }
}

/// <summary>The attributes of an insert.</summary>
public sealed class AttributeCollection : IEnumerable<ObjectId>
{
    private readonly BlockReference _owner;
    internal AttributeCollection(BlockReference owner) => _owner = owner;
    public int Count => _owner.Attributes.Count;

    /// <summary>Adds the attribute to the drawing, owned by the insert (which must be in the drawing).</summary>
    public ObjectId AppendAttribute(AttributeReference attributeToAdd)
    {
        Database db = _owner.Db ?? throw new Runtime.Exception(ErrorStatus.NotApplicable, "The insert is not in a drawing");
        db.TopTransaction?.Snap(_owner);
        ObjectId id = db.Add(attributeToAdd, _owner.ObjectId);
        _owner.Attributes.Add(id);
        attributeToAdd.AdjustAlignment(db);
        return id;
    }

    public IEnumerator<ObjectId> GetEnumerator() => _owner.Attributes.ToList().GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>A dynamic block property: a plain holder of a name, a value and the allowed values.</summary>
public sealed class DynamicBlockReferenceProperty
{
    internal object[] AllowedValues;
    public DynamicBlockReferenceProperty(string propertyName, object value, object[] allowedValues)
    { PropertyName = propertyName; Value = value; AllowedValues = allowedValues; }
    public string PropertyName { get; }
    public object Value { get; set; }
    public object[] GetAllowedValues() => AllowedValues;
}

/// <summary>The dynamic properties of an insert.</summary>
public sealed class DynamicBlockReferencePropertyCollection : IEnumerable<DynamicBlockReferenceProperty>
{
    private readonly List<DynamicBlockReferenceProperty> _items;
    internal DynamicBlockReferencePropertyCollection(List<DynamicBlockReferenceProperty> items) => _items = items;
    /// <summary>Adds a property (the host's block editor would define them).</summary>
    public void Add(DynamicBlockReferenceProperty property) => _items.Add(property);
    public IEnumerator<DynamicBlockReferenceProperty> GetEnumerator() => _items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
