// Stand-in for AutoCAD's API (Autodesk.AutoCAD.Geometry): for now only Point2d, which TileMath uses.
// The full stand-in (its own issue) replaces this file.
namespace Autodesk.AutoCAD.Geometry;

/// <summary>A point in 2D.</summary>
public readonly struct Point2d
{
    public Point2d(double x, double y) { X = x; Y = y; }
    public double X { get; }
    public double Y { get; }
}
