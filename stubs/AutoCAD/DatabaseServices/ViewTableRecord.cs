// Stand-in for AutoCAD's API (Autodesk.AutoCAD.DatabaseServices.ViewTableRecord): a view, as Editor.GetCurrentView gives it.
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices;

/// <summary>A view: its centre and size in view coordinates, its target, direction and twist.</summary>
public class ViewTableRecord : IDisposable
{
    public Point2d CenterPoint { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }
    public Point3d Target { get; set; }
    public Vector3d ViewDirection { get; set; } = Vector3d.ZAxis;
    public double ViewTwist { get; set; }

    public void Dispose() { }
}
