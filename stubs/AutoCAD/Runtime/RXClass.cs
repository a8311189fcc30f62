// Stand-in for AutoCAD's API (Autodesk.AutoCAD.Runtime): runtime classes of objects and their DXF names.
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.AutoCAD.Runtime;

/// <summary>Base of the host's objects.</summary>
public abstract class RXObject : IDisposable
{
    public static RXClass GetClass(Type type) => RXClass.Of(type);
    public virtual void Dispose() { }
}

/// <summary>The runtime class of an object type.</summary>
public sealed class RXClass
{
    private static readonly Dictionary<Type, RXClass> Cache = new();
    private static readonly Dictionary<Type, string> Dxf = new()
    {
        [typeof(Line)] = "LINE", [typeof(Polyline)] = "LWPOLYLINE", [typeof(Polyline2d)] = "POLYLINE",
        [typeof(Polyline3d)] = "POLYLINE", [typeof(Vertex2d)] = "VERTEX", [typeof(Circle)] = "CIRCLE", [typeof(Arc)] = "ARC",
        [typeof(DBPoint)] = "POINT", [typeof(DBText)] = "TEXT", [typeof(MText)] = "MTEXT", [typeof(BlockReference)] = "INSERT",
        [typeof(AttributeReference)] = "ATTRIB", [typeof(AttributeDefinition)] = "ATTDEF", [typeof(Hatch)] = "HATCH",
        [typeof(AlignedDimension)] = "DIMENSION", [typeof(ArcDimension)] = "ARC_DIMENSION", [typeof(RasterImage)] = "IMAGE",
        [typeof(RasterImageDef)] = "IMAGEDEF", [typeof(Viewport)] = "VIEWPORT",
        [typeof(Ray)] = "RAY", [typeof(Xline)] = "XLINE", [typeof(Ole2Frame)] = "OLE2FRAME",
        [typeof(Xrecord)] = "XRECORD", [typeof(DBDictionary)] = "DICTIONARY", [typeof(Layout)] = "LAYOUT",
        [typeof(BlockTableRecord)] = "BLOCK_RECORD", [typeof(LayerTableRecord)] = "LAYER", [typeof(TextStyleTableRecord)] = "STYLE",
        [typeof(RegAppTableRecord)] = "APPID", [typeof(DimStyleTableRecord)] = "DIMSTYLE", [typeof(PlotSettings)] = "PLOTSETTINGS",
    };

    private RXClass(Type type) => Type = type;
    internal Type Type { get; }
    internal static RXClass Of(Type type)
    {
        lock (Cache)
        {
            if (!Cache.TryGetValue(type, out RXClass? c)) Cache[type] = c = new RXClass(type);
            return c;
        }
    }

    /// <summary>
    /// The name is "AcDb" plus the .NET type name, so DBText gives "AcDbDBText" in this stub, where
    /// AutoCAD names that class "AcDbText".
    /// </summary>
    public string Name => "AcDb" + Type.Name;
    public string DxfName
    {
        get
        {
            for (Type? t = Type; t is not null; t = t.BaseType)
                if (Dxf.TryGetValue(t, out string? n)) return n;
            return Type.Name.ToUpperInvariant();
        }
    }
    public bool IsDerivedFrom(RXClass other) => other.Type.IsAssignableFrom(Type);
    public override string ToString() => Name;
}
