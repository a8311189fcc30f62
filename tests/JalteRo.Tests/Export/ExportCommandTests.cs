using System.IO.Compression;
using System.Xml.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using JalteRo.Cad;
using JalteRo.Settings;
using JalteRo.Tests.Plugin;

namespace JalteRo.Tests.Export;

/// <summary>KJTCHECK, KJTEXPORTDS/SF, -KJTEXPORTKMZ and -KJTEXPORTCSV on the shared small drawings; files go to a temp folder.</summary>
[Collection(CommandRunner.Collection)]
public sealed class ExportCommandTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets its own folder and a freshly
    /// opened drawing.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("export").FullName;
    private readonly Document _doc = DrawingTest.OpenData("ds-small.dxf");

    public void Dispose()
    {
        StandInHost.Close(_doc);
        // The delete is recursive because the exports leave files in the folder.
        Directory.Delete(_dir, true);
    }

    [Fact]
    public void CheckFindsTheFatOfAnotherFdtAndTheHomepassOutsideEveryArea()
    {
        // Enter: the whole model space.
        string clean = CommandRunner.Run(_doc, "KJTCHECK", "");
        Assert.Contains("Check: 0 error(s), 0 warning(s).", clean);
        Assert.DoesNotContain("[Error]", clean);

        Database db = _doc.Database;
        using (Transaction tr = db.TransactionManager.StartTransaction())
        {
            BlockTableRecord ms = CadUtil.ModelSpace(tr, db, OpenMode.ForWrite);
            // Renaming the FAT to VRZ-019.A01 ties it to FDT 19, which the drawing lacks.
            CadUtil.SetAttribute(tr, DrawingTest.All<BlockReference>(db).Single(b => b.Layer == "FAT"), "NAME", "VRZ-019.A01");
            // y 9755500 puts this text outside every FAT AREA, which gives the second warning.
            var hp = new DBText { TextString = "HP 09", Layer = "HOMEPASS", Position = new Point3d(824060, 9755500, 0) };
            ms.AppendEntity(hp);
            tr.AddNewlyCreatedDBObject(hp, true);
            // The commit comes before the second KJTCHECK so the command sees both changes.
            tr.Commit();
        }
        string broken = CommandRunner.Run(_doc, "KJTCHECK", "");
        Assert.Contains("[Warning] IDs: FAT VRZ-019.A01 belongs to FDT19, but there is no such FDT in the selection - not exported", broken);
        Assert.Contains("[Warning] Homepass: Homepass \"HP 09\" is outside every FAT AREA.", broken);
    }

    [Fact]
    public void ExportDsAndSfPrintTheCountsHeadless()
    {
        Assert.Contains("11 objects read (Std IDs), 0 warning(s).", CommandRunner.Run(_doc, "KJTEXPORTDS", ""));
        Document sf = DrawingTest.OpenData("sf-small.dxf");
        // The SF drawing is a second document, so it is closed here. Dispose only closes _doc.
        try { Assert.Contains("9 objects read (Std IDs), 0 warning(s).", CommandRunner.Run(sf, "KJTEXPORTSF", "")); }
        finally { StandInHost.Close(sf); }
    }

    [Fact]
    public void ExportKmzPutsTheFdtFatAndHomepassPlacemarksInTheirFolders()
    {
        string kmz = Path.Combine(_dir, "ds.kmz");
        // The command saves the user's tool settings: they are put back as they were.
        using (new KeptFile(Path.Combine(ToolSettings.AppDataFolder, "tools.json")))
        {
            // DS, Auto IDs, the whole model space, the path.
            string said = CommandRunner.Run(_doc, "-KJTEXPORTKMZ", "DS", "Auto", "", kmz);
            // These counts add up to 11, the same total KJTEXPORTDS and -KJTEXPORTCSV report.
            Assert.Contains("-KJTEXPORTKMZ: Std IDs, FDT 1, FAT 1, POLE 4, CABLE 1, HOMEPASS_POLYGON 1, HOMEPASS_TEXT 3", said);
        }
        using ZipArchive zip = ZipFile.OpenRead(kmz);
        XDocument kml = XDocument.Load(zip.GetEntry("doc.kml")!.Open());
        XNamespace k = "http://www.opengis.net/kml/2.2";
        // Folder path -> the names of its placemarks.
        string[] In(params string[] path) => path.Aggregate(kml.Root!.Elements(k + "Document"), (at, name) => at.Elements(k + "Folder").Where(f => (string?)f.Element(k + "name") == name))
            .Elements(k + "Placemark").Select(p => (string)p.Element(k + "name")!).ToArray();
        Assert.Equal(["VRZ-018.1"], In("FDT"));
        Assert.Equal(["VRZ-018.A01"], In("LINE A", "FAT"));
        // The expected order is HP 03, HP 02, HP 01, as the exporter writes them.
        Assert.Equal(["HP 03", "HP 02", "HP 01"], In("LINE A", "HP COVER", "A01"));
        Assert.Single(In("LINE A", "DISTRIBUTION CABLE"));
    }

    [Fact]
    public void ExportCsvWritesTheHeaderARowPerEntityAndTheWarningsFile()
    {
        string csv = Path.Combine(_dir, "ds.csv");
        Assert.Contains("-KJTEXPORTCSV: 11 rows, 0 warnings -> " + csv, CommandRunner.Run(_doc, "-KJTEXPORTCSV", "DS", "Auto", csv));

        string[] lines = File.ReadAllLines(csv);
        Assert.StartsWith("ENTITY_TYPE,FDT_NUM,LINE_LETTER,FAT_ID,", lines[0]);
        Assert.Equal(["FDT", "FAT", "POLE", "POLE", "POLE", "POLE", "CABLE", "HOMEPASS_POLYGON", "HOMEPASS_TEXT", "HOMEPASS_TEXT", "HOMEPASS_TEXT"],
            lines.Skip(1).Select(l => l.Split(',')[0]));
        Assert.Contains("FAT,18,A,VRZ-018.A01,FAT,VRZ-018.A01,", lines[2]);
        // With no warnings, the file holds only the scheme line.
        Assert.Equal("scheme=Std", File.ReadAllText(Path.Combine(_dir, "ds.warnings.txt")).Trim());
    }
}
