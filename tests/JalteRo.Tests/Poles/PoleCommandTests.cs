using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using JalteRo.Cad;
using JalteRo.Tests.Plugin;

namespace JalteRo.Tests.Poles;

[Collection(CommandRunner.Collection)]
public class PoleCommandTests
{
    // route.dxf: the FDT VRZ-018.1 (handle 1E) and a picked point of it, the cable (handle 22) and a point on it.
    private const string Fdt = "823998,9755398.2", Cable = "824015,9755400", FdtHandle = "1E", CableHandle = "22";

    /// <summary>
    /// route.dxf with its FAT (on the last pole) named for another FDT, LINE B, and its first two poles swapped, so
    /// that they are drawn in another order than the route's.
    /// </summary>
    private static Document Route()
    {
        Document doc = DrawingTest.OpenData("route.dxf");
        using Transaction tr = doc.Database.TransactionManager.StartTransaction();
        CadUtil.SetAttribute(tr, Fat(doc.Database), "NAME", "ABC-001.B07");
        var poles = DrawingTest.All<BlockReference>(doc.Database).Where(b => b.Layer == "POLE")
            .Select(b => (BlockReference)tr.GetObject(b.ObjectId, OpenMode.ForWrite)).ToList();
        (poles[0].Position, poles[1].Position) = (poles[1].Position, poles[0].Position);
        tr.Commit();
        return doc;
    }

    // The pole labels by their x, from the FDT outward.
    private static List<string> Labels(Database db) => DrawingTest.All<DBText>(db).Where(t => t is not AttributeReference && t.Layer.StartsWith("POLE"))
        .OrderBy(t => t.AlignmentPoint.X).Select(t => t.TextString).ToList();

    // The NAME attribute of the one FAT.
    private static string? FatId(Database db)
    {
        using Transaction tr = db.TransactionManager.StartOpenCloseTransaction();
        return CadUtil.Attribute(tr, Fat(db), "NAME");
    }

    private static BlockReference Fat(Database db) => DrawingTest.All<BlockReference>(db).Single(b => b.Layer == "FAT");

    [Fact]
    public void AutoPoleNumbersThePolesFromTheFdtOutwardAndTheFatOnTheRoute()
    {
        Document doc = Route();
        try
        {
            string said = CommandRunner.Run(doc, "KJTAUTOPOLE", Fdt, Cable, "", "Yes");
            Assert.Equal(["MR.VRZ-018.1.P001", "MR.VRZ-018.1.P002", "MR.VRZ-018.1.P003"], Labels(doc.Database));
            // The route takes the LINE of the FAT on it (B), and the FAT the picked FDT's ID.
            Assert.Equal("VRZ-018.B01", FatId(doc.Database));
            Assert.Contains("Numbered 3 NEW and 0 EXISTING poles (3 labels). Last: MR.VRZ-018.1.P003; 1 FAT ID(s)", said);
        }
        finally { StandInHost.Close(doc); }
    }

    [Fact]
    public void RenumberRenamesTheLabelsFromTheFirstNumberGiven()
    {
        Document doc = Route();
        try
        {
            CommandRunner.Run(doc, "KJTAUTOPOLE", Fdt, Cable, "", "Yes");
            string said = CommandRunner.Run(doc, "KJTRENUMBER", Fdt, "5", Cable, "", "Yes");
            Assert.Equal(["VRZ-018.P005", "VRZ-018.P006", "VRZ-018.P007"], Labels(doc.Database));
            // The first cable picked is segment 1, LINE A.
            Assert.Equal("VRZ-018.A01", FatId(doc.Database));
            Assert.Contains("Done: 3 pole name(s) changed, 0 label(s) added, 1 FAT ID(s) changed.", said);
        }
        finally { StandInHost.Close(doc); }
    }

    [Fact]
    public void AutoPolePlanWritesOneLinePerPoleAndLeavesTheDrawing()
    {
        Document doc = Route();
        string file = Path.GetTempFileName();
        try
        {
            string said = CommandRunner.Run(doc, "-KJTAUTOPOLEPLAN", FdtHandle, CableHandle, file);
            Assert.Equal(["N.P001;824040;9755400;POLE 7-3", "N.P002;824080;9755400;POLE 7-3", "N.P003;824120;9755400;POLE 7-4"], File.ReadAllLines(file));
            Assert.Contains("-KJTAUTOPOLEPLAN: 3 labels -> ", said);
            Assert.Empty(Labels(doc.Database));
        }
        finally
        {
            StandInHost.Close(doc);
            File.Delete(file);
        }
    }
}
