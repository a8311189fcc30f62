using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using JalteRo.Cad;
using JalteRo.Core.Export;
using JalteRo.Geo;

namespace JalteRo.Tests.Plugin;

/// <summary>KJTNAVAREA's three answers (AskArea), each stored in the drawing, and the commands that read it back.</summary>
[Collection(CommandRunner.Collection)]
public class NavigatorAreaTests
{
    private static readonly XY[] Square = [new(0, 0), new(10, 0), new(10, 10), new(0, 10)];

    [Theory]
    [InlineData("B", "5,0")]
    [InlineData("D", "0,0", "10,0", "10,10", "0,10", "")]
    [InlineData("W")]
    public void KjtNavAreaStoresTheAnswer(params string[] input)
    {
        Document doc = StandInHost.Open(null);
        try
        {
            Database db = doc.Database;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var pl = new Polyline { Closed = true };
                for (int i = 0; i < Square.Length; i++) pl.AddVertexAt(i, new Point2d(Square[i].X, Square[i].Y), 0, 0, 0);
                ((BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite)).AppendEntity(pl);
                tr.AddNewlyCreatedDBObject(pl, true);
                tr.Commit();
            }

            CommandRunner.Run(doc, "KJTNAVAREA", input);
            Assert.Equal(input[0] == "W" ? [] : Square, SiteStore.ReadArea(db));

            // The stored area is used without asking for it again (a coordinate system spares its own prompt).
            DrawingGeo.SetCoordinateSystem(db, "UTM84-49S", Point3d.Origin);
            string said = CommandRunner.Run(doc, "KJTSUMMARYUPDATE");
            Assert.Contains("(KJTNAVAREA changes it)", said);
            Assert.DoesNotContain("[Boundary/Draw polygon/Whole drawing]", said);
        }
        finally { StandInHost.Close(doc); }
    }
}
