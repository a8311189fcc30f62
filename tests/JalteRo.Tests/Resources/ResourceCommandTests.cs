using System.IO.Compression;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using ClosedXML.Excel;
using JalteRo.Cad;
using JalteRo.Core.Boq;
using JalteRo.Core.Sisir;
using JalteRo.Geo;
using JalteRo.Settings;
using JalteRo.Tests.Plugin;

namespace JalteRo.Tests.Resources;

/// <summary>The commands that write from the shipped resources: the BOQ template, the DIAGRAM SISIR template, the block library.</summary>
[Collection(CommandRunner.Collection)]
public sealed class ResourceCommandTests : IDisposable
{
    private static readonly Point3d Base = new(700000, 9200000, 0);
    private readonly string _dir = Directory.CreateTempSubdirectory("res").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// A small MYREP DS drawing saved as VRZ DS.dwg in UTM84-49S: FDT VRZ-018, two NP7250 poles on a 24-core
    /// cable, ARROW lines from the poles to three homepasses in two FAT AREAs, no FAT yet.
    /// </summary>
    private Document DsDrawing()
    {
        string path = Path.Combine(_dir, "VRZ DS.dwg");
        using (var db = new Database(true, true))
        {
            // Insert looks up FDT and NP7250 by name in the block table, so they must be in the
            // database before the transaction starts.
            ZalmerelBlockLibrary.Ensure(db, ["FDT", "NP7250"]);
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                BlockTableRecord ms = CadUtil.ModelSpace(tr, db, OpenMode.ForWrite);
                void Add(Entity e, string layer)
                {
                    CadUtil.EnsureLayer(tr, db, layer);
                    e.Layer = layer;
                    ms.AppendEntity(e);
                    tr.AddNewlyCreatedDBObject(e, true);
                }
                void Insert(string block, string layer, double x, double y, params (string Tag, string Value)[] attributes)
                {
                    var br = new BlockReference(At(x, y), ((BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead))[block]);
                    Add(br, layer);
                    foreach ((string tag, string value) in attributes)
                    {
                        var a = new AttributeReference { Tag = tag, TextString = value, Position = br.Position };
                        br.AttributeCollection.AppendAttribute(a);
                        tr.AddNewlyCreatedDBObject(a, true);
                    }
                }
                Polyline Pline(bool closed, params double[] xy)
                {
                    var pl = new Polyline { Closed = closed };
                    // xy holds x,y offset pairs from Base, so (50, 0) becomes vertex (700050,
                    // 9200000) with index i / 2. An odd-length list would read past the end.
                    for (int i = 0; i < xy.Length; i += 2) pl.AddVertexAt(i / 2, new Point2d(Base.X + xy[i], Base.Y + xy[i + 1]), 0, 0, 0);
                    return pl;
                }

                Insert("FDT", "FDT", 0, 0, ("FDT_ID", "VRZ-018"), ("OLT_ID", "OLT1"));
                Add(Pline(false, 0, 0, 50, 0, 100, 0), "FO 24 CORE");
                foreach ((int n, double x) in new[] { (1, 50.0), (2, 100.0) })
                {
                    Insert("NP7250", "POLE 7-4", x, 0);
                    // The P00{n} format gives three digits only while n stays below 10.
                    Add(new DBText { TextString = $"MR.VRZ-018.P00{n}", Position = At(x, 0) }, "POLE 7-4");
                }
                foreach ((string hp, double x, double pole) in new[] { ("HP 1", 45.0, 50.0), ("HP 2", 55.0, 50.0), ("HP 3", 100.0, 100.0) })
                {
                    Add(new DBText { TextString = hp, Position = At(x, 20) }, "HOMEPASS");
                    Add(new Line(At(pole, 0), At(x, 20)), "ARROW");
                }
                Add(Pline(true, 40, 10, 60, 10, 60, 30, 40, 30), "FAT AREA");
                Add(Pline(true, 90, 10, 110, 10, 110, 30, 90, 30), "FAT AREA");
                tr.Commit();
            }
            // The drawing is saved and then reopened through StandInHost, which opens from a path.
            // The coordinate system is set afterwards on the opened document.
            db.SaveAs(path, DwgVersion.Current);
        }
        Document doc = StandInHost.Open(path);
        DrawingGeo.SetCoordinateSystem(doc.Database, "UTM84-49S", Base);
        return doc;
    }

    private static Point3d At(double x, double y) => new(Base.X + x, Base.Y + y, 0);

    [Fact]
    public void BoqWritesTheDrawingsQuantitiesIntoTheTemplate()
    {
        Document doc = DrawingTest.DsSmall(_dir);
        try
        {
            // DS (the default), the whole model space.
            string said = CommandRunner.Run(doc, "KJTBOQ", "", "");

            string output = Path.Combine(_dir, "VRZ DS-BOQ.xlsx");
            Assert.Contains("BOQ DS -> " + output, said);
            using var wb = new XLWorkbook(output);
            IXLWorksheet bom = wb.Worksheet(BoqLayout.Bom);
            Assert.Equal("FDT 18", bom.Cell("D1").GetString());
            Assert.Equal(1, bom.Cell("D36").GetDouble());
            Assert.Equal(120, bom.Cell("D2").GetDouble());
            Assert.Equal((1, 2, 1), (bom.Cell("D54").GetDouble(), bom.Cell("D55").GetDouble(), bom.Cell("D58").GetDouble()));
            Assert.Equal(3, wb.Worksheet(BoqLayout.Cluster).Cell("O5").GetDouble());
        }
        finally { StandInHost.Close(doc); }
    }

    [Fact]
    public void SisirBothWritesTheManagementCoreAndTheDiagramSlide()
    {
        // The command saves the user's tool settings and its answers cache: they are put back as they were.
        using var settings = new KeptFile(Path.Combine(ToolSettings.AppDataFolder, "tools.json"));
        using var cache = new KeptFile(Path.Combine(ToolSettings.AppDataFolder, "sisir_cache.json"));
        Document doc = DrawingTest.DsSmall(_dir);
        try
        {
            // The whole model space, Both, then Enter for every value and path shown.
            string said = CommandRunner.Run(doc, "-KJTSISIR", ["", "Both", .. Enumerable.Repeat("", 30)]);

            string xlsx = Path.Combine(_dir, "VRZ DS - MANAGEMENT CORE.xlsx"), pptx = Path.Combine(_dir, "VRZ DS - DIAGRAM SISIR.pptx");
            Assert.Contains("MANAGEMENT CORE: 1 FDT(s)", said);
            Assert.Contains("DIAGRAM SISIR: 1 FDT(s), 2 slide(s)", said);
            using (var wb = new XLWorkbook(xlsx)) Assert.Equal(["F01-VRZ-018", "Alokasi Port VRZ-018", "MAINCORE CABLE"], wb.Worksheets.Select(w => w.Name));
            // Patch panel in ports run 1..12 on each tray: splitter 13 is the first port of the second tray.
            Assert.Equal(("PP-T02", 1), ManagementCore.PatchIn(13));
            using ZipArchive zip = ZipFile.OpenRead(pptx);
            // Only ppt/slides/slideN.xml entries are read, which leaves out layouts, masters and
            // .rels files.
            string slides = string.Concat(zip.Entries.Where(e => Regex.IsMatch(e.FullName, @"^ppt/slides/slide\d+\.xml$"))
                .Select(e => new StreamReader(e.Open()).ReadToEnd()));
            // Every text run is followed by a space. An asserted string must therefore sit inside
            // one run, or break exactly where that space falls.
            string text = string.Concat(Regex.Matches(slides, "<a:t>([^<]*)</a:t>").Select(m => m.Groups[1].Value + " "));
            Assert.Contains("VRZ-018 - Cable Line A ( FO 24C/2T )", text);
            Assert.Contains("VRZ-018.A01", text);
        }
        finally { StandInHost.Close(doc); }
    }

    [Fact]
    public void FatPoleInsertsTheFatBlockFromTheLibraryAtEachArrowPole()
    {
        Document doc = DsDrawing();
        try
        {
            // The block is absent at first, so the command has to bring it in from the library.
            Assert.False(ZalmerelBlockLibrary.Has(doc.Database, "FAT NEW"));

            string said = CommandRunner.Run(doc, "KJTFATPOLE", "");

            Assert.Contains("2 FAT NEW block(s) put on the poles the ARROW lines start from (3 homepasses)", said);
            using Transaction tr = doc.Database.TransactionManager.StartTransaction();
            var fats = DrawingTest.All<BlockReference>(doc.Database).Where(b => b.Name == "FAT NEW")
                .Select(b => (b.Position.X - Base.X, b.Layer, CadUtil.Attribute(tr, b, "HP"))).OrderBy(f => f.Item1);
            Assert.Equal([(50.0, "FAT", "2"), (100.0, "FAT", "1")], fats);
        }
        finally { StandInHost.Close(doc); }
    }
}
