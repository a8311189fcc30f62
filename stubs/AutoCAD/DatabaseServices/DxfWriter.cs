// Stand-in for AutoCAD's API (Autodesk.AutoCAD.DatabaseServices): writes a drawing as ASCII DXF.
namespace Autodesk.AutoCAD.DatabaseServices;

internal static class DxfWriter
{
    public static string Write(Database db) => "  0\nEOF\n";
}
