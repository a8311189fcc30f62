using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace JalteRo.Tests.Plugin;

[Collection(CommandRunner.Collection)]
public class DraftingCommandTests
{
    [Fact]
    public void TlenTotalsTheCurvesPerLayerAndSkipsTexts()
    {
        Document doc = StandInHost.Open(null);
        try
        {
            Database db = doc.Database;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                foreach (Entity e in new Entity[]
                {
                    new Line(new Point3d(0, 0, 0), new Point3d(10, 0, 0)) { Layer = "A" },
                    new Line(new Point3d(0, 5, 0), new Point3d(0, 7, 0)) { Layer = "A" },
                    new Line(new Point3d(0, 0, 0), new Point3d(3, 4, 0)) { Layer = "B" },
                    new DBText { TextString = "not a curve", Layer = "B" },
                })
                {
                    ms.AppendEntity(e);
                    tr.AddNewlyCreatedDBObject(e, true);
                }
                tr.Commit();
            }

            string said = CommandRunner.Run(doc, "TLEN", "ALL", "");
            Assert.Contains("Total length of 3 object(s): 17", said);
            Assert.Contains("  A: 12 (2 object(s))", said);
            Assert.Contains("  B: 5 (1 object(s))", said);
        }
        finally { StandInHost.Close(doc); }
    }
}
