// Stand-in for AutoCAD's API (Autodesk.AutoCAD.DatabaseServices): points, hatches, dimensions, images, viewports and OLE frames.
using System.Collections;
using System.IO;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices;

/// <summary>A point.</summary>
public class DBPoint : Entity
{
    public DBPoint() { }
    public DBPoint(Point3d position) => Position = position;
    public Point3d Position { get; set; }
    internal override Extents3d? TryExtents() => new Extents3d(Position, Position);
    public override void TransformBy(Matrix3d transform) => Position = Position.TransformBy(transform);
}

/// <summary>A filled area bounded by polyline loops.</summary>
public class Hatch : Entity
{
    internal List<(Point2d[] Points, double[] Bulges)> Loops = [];
    internal string PatternName { get; private set; } = "SOLID";
    internal HatchPatternType PatternType { get; private set; } = HatchPatternType.PreDefined;
    internal double Elevation { get; set; }
    public void SetHatchPattern(HatchPatternType patType, string patName) { PatternType = patType; PatternName = patName; }
    public void AppendLoop(HatchLoopTypes loopType, Point2dCollection vertices, DoubleCollection bulges) =>
        Loops.Add((vertices.ToArray(), bulges.ToArray()));
    /// <summary>The fill is not drawn here: nothing to work out.</summary>
    public void EvaluateHatch(bool underEstimateNumLines) { }
    internal override Extents3d? TryExtents() => Loops.Count == 0 ? null
        : Extents3d.Of(Loops.SelectMany(l => l.Points).Select(p => new Point3d(p.X, p.Y, Elevation)));
    public override void TransformBy(Matrix3d transform) =>
        Loops = Loops.Select(l => (l.Points.Select(p => new Point3d(p.X, p.Y, Elevation).TransformBy(transform))
            .Select(q => new Point2d(q.X, q.Y)).ToArray(), l.Bulges)).ToList();
}

/// <summary>A dimension: its style and text override; the points are its kind's.</summary>
public abstract class Dimension : Entity
{
    public ObjectId DimensionStyle { get; set; }
    internal string DimensionText { get; set; } = "";
    internal abstract Point3d[] Points { get; set; }
    internal override Extents3d? TryExtents() => Extents3d.Of(Points);
    public override void TransformBy(Matrix3d transform) => Points = Points.Select(p => p.TransformBy(transform)).ToArray();
}

/// <summary>A dimension of the distance between two points, parallel to them.</summary>
public class AlignedDimension : Dimension
{
    public AlignedDimension(Point3d xLine1Point, Point3d xLine2Point, Point3d dimLinePoint, string dimText, ObjectId dimStyle)
    { XLine1Point = xLine1Point; XLine2Point = xLine2Point; DimLinePoint = dimLinePoint; DimensionText = dimText; DimensionStyle = dimStyle; }
    internal Point3d XLine1Point { get; set; }
    internal Point3d XLine2Point { get; set; }
    internal Point3d DimLinePoint { get; set; }
    internal override Point3d[] Points
    {
        get => [XLine1Point, XLine2Point, DimLinePoint];
        set => (XLine1Point, XLine2Point, DimLinePoint) = (value[0], value[1], value[2]);
    }
}

/// <summary>A dimension of the length of an arc.</summary>
public class ArcDimension : Dimension
{
    public ArcDimension(Point3d centerPoint, Point3d xLine1Point, Point3d xLine2Point, Point3d arcPoint, string dimensionText, ObjectId dimensionStyle)
    {
        (Center, XLine1Point, XLine2Point, ArcPoint) = (centerPoint, xLine1Point, xLine2Point, arcPoint);
        (DimensionText, DimensionStyle) = (dimensionText, dimensionStyle);
    }
    internal Point3d Center { get; set; }
    internal Point3d XLine1Point { get; set; }
    internal Point3d XLine2Point { get; set; }
    internal Point3d ArcPoint { get; set; }
    internal override Point3d[] Points
    {
        get => [Center, XLine1Point, XLine2Point, ArcPoint];
        set => (Center, XLine1Point, XLine2Point, ArcPoint) = (value[0], value[1], value[2], value[3]);
    }
}

/// <summary>An image file that images show; the path may be relative to the drawing.</summary>
public class RasterImageDef : DBObject
{
    public string SourceFileName { get; set; } = "";
    public bool IsLoaded { get; private set; }
    /// <summary>The image's size in pixels (1 by 1 until known).</summary>
    internal Vector2d Size { get; set; } = new(1, 1);

    /// <summary>The file found for the source name: as given, or beside the drawing; empty when none.</summary>
    public string ActiveFileName
    {
        get
        {
            if (SourceFileName.Length == 0) return "";
            if (Path.IsPathRooted(SourceFileName)) return File.Exists(SourceFileName) ? SourceFileName : "";
            string dir = Db is { Filename.Length: > 0 } db ? Path.GetDirectoryName(Path.GetFullPath(db.Filename))! : Directory.GetCurrentDirectory();
            string path = Path.GetFullPath(Path.Combine(dir, SourceFileName.Replace('\\', Path.DirectorySeparatorChar)));
            return File.Exists(path) ? path : "";
        }
    }

    public void Load()
    {
        string file = ActiveFileName;
        if (file.Length == 0) throw new Runtime.Exception(ErrorStatus.FilerError, $"Image not found: {SourceFileName}");
        IsLoaded = true;
        if (PixelSize(file) is { } size) Size = size;
    }

    /// <summary>Width and height in pixels from a PNG or JPEG header; null for other files.</summary>
    private static Vector2d? PixelSize(string path)
    {
        byte[] b = File.ReadAllBytes(path);
        int Be(int i, int n) { int v = 0; for (int k = 0; k < n; k++) v = v << 8 | b[i + k]; return v; }
        if (b.Length > 24 && b[0] == 0x89 && b[1] == 'P' && b[2] == 'N' && b[3] == 'G') return new Vector2d(Be(16, 4), Be(20, 4));
        // JPEG: walk the segments to the frame header (SOFn), which holds height then width.
        for (int i = 2; b.Length > 3 && b[0] == 0xFF && b[1] == 0xD8 && i + 9 < b.Length && b[i] == 0xFF; i += 2 + Be(i + 2, 2))
            if (b[i + 1] is >= 0xC0 and <= 0xCF and not 0xC4 and not 0xC8 and not 0xCC) return new Vector2d(Be(i + 7, 2), Be(i + 5, 2));
        return null;
    }

    /// <summary>The drawing's image dictionary (ACAD_IMAGE_DICT), or null id.</summary>
    public static ObjectId GetImageDictionary(Database database) => database.NodEntry("ACAD_IMAGE_DICT");

    public static ObjectId CreateImageDictionary(Database database)
    {
        ObjectId id = GetImageDictionary(database);
        if (!id.IsNull) return id;
        var nod = (DBDictionary)database.NamedObjectsDictionaryId.Target!;
        var dict = new DBDictionary();
        id = nod.SetAt("ACAD_IMAGE_DICT", dict);
        database.TopTransaction?.AddNewlyCreatedDBObject(dict, true);
        return id;
    }
}

public enum ClipBoundaryType { Invalid, Rect, Poly }

/// <summary>A raster image placed by an origin and the vectors of its width and height.</summary>
public class RasterImage : Entity
{
    internal Point2d[] Clip = [];
    public ObjectId ImageDefId { get; set; }
    public byte Fade { get; set; }
    public byte Brightness { get; set; } = 50;
    public byte Contrast { get; set; } = 50;
    internal Point3d Origin { get; set; }
    internal Vector3d U { get; set; } = Vector3d.XAxis;
    internal Vector3d V { get; set; } = Vector3d.YAxis;
    private Vector2d Pixels => (ImageDefId.Target as RasterImageDef)?.Size ?? new Vector2d(1, 1);

    /// <summary>The bottom-left corner and the vectors of the image's width and height.</summary>
    public CoordinateSystem3d Orientation
    {
        get => new(Origin, U, V);
        set => (Origin, U, V) = (value.Origin, value.Xaxis, value.Yaxis);
    }
    public bool ShowImage { get; set; } = true;
    /// <summary>Whether the clip boundary applies; turning it off drops the boundary.</summary>
    public bool IsClipped { get => Clip.Length > 0; set { if (!value) Clip = []; } }

    /// <summary>Sets the clip boundary in pixels: two corners (Rect) or a closed ring (Poly).</summary>
    public void SetClipBoundary(ClipBoundaryType type, Point2dCollection points) => Clip = points.ToArray();

    /// <summary>Image reactors only matter inside AutoCAD.</summary>
    public static void EnableReactors(bool enable) { }

    public void AssociateRasterDef(RasterImageDef imageDef) => ImageDefId = imageDef.ObjectId;

    /// <summary>Pixel coordinates (x right, y down from the top left) to the drawing.</summary>
    public Matrix3d PixelToModelTransform
    {
        get
        {
            Vector3d u = U / Pixels.X, v = V / Pixels.Y;
            Point3d top = Origin + V;
            return new Matrix3d([u.X, -v.X, 0, top.X, u.Y, -v.Y, 0, top.Y, u.Z, -v.Z, 1, top.Z, 0, 0, 0, 1]);
        }
    }

    /// <summary>The clip boundary in pixels; the whole image (two corners) when not clipped.</summary>
    public Point2dCollection GetClipBoundary() => new(Clip.Length > 0 ? Clip : [new Point2d(0, 0), new Point2d(Pixels.X, Pixels.Y)]);

    internal override Extents3d? TryExtents() => Extents3d.Of([Origin, Origin + U, Origin + V, Origin + U + V]);
    public override void TransformBy(Matrix3d transform)
    {
        Point3d o = Origin.TransformBy(transform);
        (U, V, Origin) = ((Origin + U).TransformBy(transform) - o, (Origin + V).TransformBy(transform) - o, o);
    }
}

/// <summary>A window on a paper sheet showing part of model space.</summary>
public class Viewport : Entity
{
    internal List<ObjectId> Frozen = [];
    public Point3d CenterPoint { get; set; }
    public double Width { get; set; } = 100;
    public double Height { get; set; } = 100;
    public bool On { get; set; } = true;
    internal bool Locked { get; set; }
    public Point2d ViewCenter { get; set; }
    public double ViewHeight { get; set; } = 100;
    public Point3d ViewTarget { get; internal set; }
    internal Vector3d ViewDirection { get; set; } = Vector3d.ZAxis;
    internal double TwistAngle { get; set; }

    public void FreezeLayersInViewport(IEnumerator layerIds)
    {
        while (layerIds.MoveNext())
            if (layerIds.Current is ObjectId id && !Frozen.Contains(id)) Frozen.Add(id);
    }

    internal override Extents3d? TryExtents() => new Extents3d(CenterPoint - new Vector3d(Width / 2, Height / 2, 0), CenterPoint + new Vector3d(Width / 2, Height / 2, 0));
    public override void TransformBy(Matrix3d transform) => CenterPoint = CenterPoint.TransformBy(transform);
}

/// <summary>An embedded OLE object (e.g. a pasted sheet); only its frame is kept.</summary>
public class Ole2Frame : Entity
{
    public bool LockAspect { get; set; } = true;
    public Rectangle3d Position3d { get; set; }
    internal override Extents3d? TryExtents() =>
        Extents3d.Of([Position3d.UpperLeft, Position3d.UpperRight, Position3d.LowerLeft, Position3d.LowerRight]);
    public override void TransformBy(Matrix3d transform) =>
        Position3d = new Rectangle3d(Position3d.UpperLeft.TransformBy(transform), Position3d.UpperRight.TransformBy(transform),
            Position3d.LowerLeft.TransformBy(transform), Position3d.LowerRight.TransformBy(transform));
}
