// Stand-in for AutoCAD's API (Autodesk.AutoCAD.DatabaseServices.GeoLocationData): a drawing's geographic location.
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices;

public enum TypeOfCoordinates { CoordinateTypeLocal = 0, CoordinateTypeGrid = 1, CoordinateTypeGeographic = 2 }

public enum ScaleEstimationMethod { Unity = 1, UserDefinedScaleFactor = 2, ReferencePoint = 3, Prismoidal = 4 }

public enum UnitsValue { Undefined = 0, Inches = 1, Feet = 2, Millimeters = 4, Centimeters = 5, Meters = 6 }

/// <summary>
/// The geographic location of a drawing (kept in the named objects dictionary under ACAD_GEOGRAPHICDATA): the
/// drawing's <see cref="DesignPoint"/> lies at the <see cref="ReferencePoint"/> of the <see cref="CoordinateSystem"/>
/// (grid coordinates, or longitude/latitude when the type is not grid), north along <see cref="NorthDirectionVector"/>.
/// Drawing units are taken as the system's units (scale 1).
/// </summary>
public class GeoLocationData : DBObject
{
    public ObjectId BlockTableRecordId { get; set; }
    public string CoordinateSystem { get; set; } = "";
    public TypeOfCoordinates TypeOfCoordinates { get; set; } = TypeOfCoordinates.CoordinateTypeGrid;
    public UnitsValue HorizontalUnits { get; set; } = UnitsValue.Meters;
    public UnitsValue VerticalUnits { get; set; } = UnitsValue.Meters;
    public Point3d DesignPoint { get; set; }
    public Point3d ReferencePoint { get; set; }
    public Vector2d NorthDirectionVector { get; set; } = Vector2d.YAxis;
    public ScaleEstimationMethod ScaleEstimationMethod { get; set; } = ScaleEstimationMethod.Unity;

    /// <summary>Puts this object in the drawing of its block table record, as the drawing's geographic data.</summary>
    public ObjectId PostToDb()
    {
        var nod = (DBDictionary)BlockTableRecordId.Database.NamedObjectsDictionaryId.GetObject(OpenMode.ForWrite);
        return nod.SetAt("ACAD_GEOGRAPHICDATA", this);
    }

    /// <summary>The transformation is worked out from the properties at each call: nothing to update.</summary>
    public void UpdateTransformationMatrix() { }

    public Point3d TransformToLonLatAlt(Point3d dwgPoint)
    {
        var d = dwgPoint - DesignPoint;
        var (sin, cos) = Math.SinCos(Turn);
        var r = GridReference;
        var grid = new Point3d(r.X + d.X * cos - d.Y * sin, r.Y + d.X * sin + d.Y * cos, dwgPoint.Z);
        return GeoCoordinateTransformer.TransformPoint(CoordinateSystem, "LL84", grid);
    }

    public Point3d TransformFromLonLatAlt(Point3d geoPoint)
    {
        var grid = GeoCoordinateTransformer.TransformPoint("LL84", CoordinateSystem, geoPoint);
        var r = GridReference;
        var (sin, cos) = Math.SinCos(-Turn);
        double dx = grid.X - r.X, dy = grid.Y - r.Y;
        return new Point3d(DesignPoint.X + dx * cos - dy * sin, DesignPoint.Y + dx * sin + dy * cos, geoPoint.Z);
    }

    // The angle that turns the drawing's north onto the grid's +Y.
    private double Turn => Math.PI / 2 - Math.Atan2(NorthDirectionVector.Y, NorthDirectionVector.X);

    private Point3d GridReference => TypeOfCoordinates == TypeOfCoordinates.CoordinateTypeGrid
        ? ReferencePoint : GeoCoordinateTransformer.TransformPoint("LL84", CoordinateSystem, ReferencePoint);
}
