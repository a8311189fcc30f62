using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace JalteRo.Tests.Poles;

[Collection(CommandRunner.Collection)]
public class PoleCommandTests
{
    private const string Fdt = "-2,-1.8", Cable = "15,0";

    /// <summary>
    /// MYREP's block library with a route drawn on it: the FDT VRZ-018.1 at the origin, one FO cable east through
    /// its poles to (90,0), NEW poles (NP7250) at x 30, 60 and 90, and a FAT named for another FDT above the last pole.
    /// </summary>
    private static Document Route(out string fdt, out string cable)
    {
        Document doc = StandInHost.Open(Path.Combine(AppContext.BaseDirectory, "Resources", "ZalmerelBlocks.dwg"));
        Database db = doc.Database;
        using Transaction tr = db.TransactionManager.StartTransaction();
        var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
        var blocks = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
        ObjectId Add(Entity e)
        {
            ObjectId id = ms.AppendEntity(e);
            tr.AddNewlyCreatedDBObject(e, true);
            return id;
        }
        ObjectId Insert(string name, string layer, double x, double y, params string[] tagsAndValues)
        {
            var br = new BlockReference(new Point3d(x, y, 0), blocks[name]) { Layer = layer };
            ObjectId id = Add(br);
            foreach (ObjectId d in (BlockTableRecord)tr.GetObject(blocks[name], OpenMode.ForRead))
            {
                if (tr.GetObject(d, OpenMode.ForRead) is not AttributeDefinition ad) continue;
                var ar = new AttributeReference();
                ar.SetAttributeFromBlock(ad, br.BlockTransform);
                ar.TextString = tagsAndValues.SkipWhile(t => t != ad.Tag).Skip(1).FirstOrDefault() ?? "";
                br.AttributeCollection.AppendAttribute(ar);
                tr.AddNewlyCreatedDBObject(ar, true);
            }
            return id;
        }

        fdt = Insert("FDT", "FDT", 0, 0, "FDT_ID", "VRZ-018.1").Handle.ToString();
        var line = new Polyline { Layer = "FO 24 CORE" };
        for (int i = 0; i < 4; i++) line.AddVertexAt(i, new Point2d(30 * i, 0), 0, 0, 0);
        cable = Add(line).Handle.ToString();
        foreach (double x in new[] { 60.0, 30, 90 }) Insert("NP7250", "POLE", x, 0);
        Insert("FAT NEW", "FAT", 90, 3, "NAME", "ABC-001.B07");
        tr.Commit();
        return doc;
    }

    // The pole labels by their x, from the FDT outward.
    private static List<string> Labels(Database db)
    {
        using Transaction tr = db.TransactionManager.StartOpenCloseTransaction();
        var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
        return ms.Cast<ObjectId>().Select(id => tr.GetObject(id, OpenMode.ForRead)).OfType<DBText>()
            .Where(t => t is not AttributeReference && t.Layer.StartsWith("POLE"))
            .OrderBy(t => t.AlignmentPoint.X).Select(t => t.TextString).ToList();
    }

    private static string FatId(Database db)
    {
        using Transaction tr = db.TransactionManager.StartOpenCloseTransaction();
        var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
        var fat = ms.Cast<ObjectId>().Select(id => tr.GetObject(id, OpenMode.ForRead)).OfType<BlockReference>().Single(b => b.Layer == "FAT");
        return fat.AttributeCollection.Cast<ObjectId>().Select(id => (AttributeReference)tr.GetObject(id, OpenMode.ForRead)).Single(a => a.Tag == "NAME").TextString;
    }

    [Fact]
    public void AutoPoleNumbersThePolesFromTheFdtOutwardAndTheFatOnTheRoute()
    {
        Document doc = Route(out _, out _);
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
        Document doc = Route(out _, out _);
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
        Document doc = Route(out string fdt, out string cable);
        string file = Path.GetTempFileName();
        try
        {
            string said = CommandRunner.Run(doc, "-KJTAUTOPOLEPLAN", fdt, cable, file);
            Assert.Equal(["N.P001;30;0;POLE 7-3", "N.P002;60;0;POLE 7-3", "N.P003;90;0;POLE 7-4"], File.ReadAllLines(file));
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
