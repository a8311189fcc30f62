// Stand-in for AutoCAD's API (Autodesk.AutoCAD.DatabaseServices): reads an ASCII DXF into a drawing.
namespace Autodesk.AutoCAD.DatabaseServices;

internal static class DxfReader
{
    public static void Read(Database db, string text) { }
}
