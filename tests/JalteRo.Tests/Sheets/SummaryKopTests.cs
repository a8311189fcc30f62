using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using JalteRo.Cad;
using JalteRo.Core.Summary;
using JalteRo.Profiles;
using JalteRo.Tests.Plugin;

namespace JalteRo.Tests.Sheets;

/// <summary>
/// The FDT sheets and their KOP (the BLANK one of the shipped library): FillKop's fields, and the
/// -KJTSUMMARY, -KJTKOPINFO, -KJTPLOT and KJTSUMMARYUPDATE bodies on Data/ds-small.dxf (UTM84-49S).
/// </summary>
[Collection(CommandRunner.Collection)]
public class SummaryKopTests
{
    /// <summary>Data/ds-small.dxf (FDT VRZ-018.1, three homepass) with the "FDT 18" sheet that -KJTSUMMARY makes
    /// with every answer left at its default.</summary>
    internal static Document SmallWithSheet()
    {
        Document doc = DrawingTest.OpenData("ds-small.dxf");
        CommandRunner.Run(doc, "-KJTSUMMARY", "", "", "", "", "");
        return doc;
    }

    /// <summary>The value of a DESIGN SUMMARY row on a layout: the first text after the label on its line, colon skipped.</summary>
    private static string SummaryValue(Database db, string layout, string label)
    {
        using Transaction tr = db.TransactionManager.StartTransaction();
        var texts = ((BlockTableRecord)tr.GetObject(SummaryLayout.Space(tr, db, layout)!.Value, OpenMode.ForRead)).Cast<ObjectId>()
            .Select(id => tr.GetObject(id, OpenMode.ForRead)).OfType<DBText>().ToList();
        DBText l = texts.Single(t => t.TextString.Trim() == label);
        return texts.Where(t => Math.Abs(t.Position.Y - l.Position.Y) < l.Height && t.Position.X > l.Position.X + l.Height && t.TextString.Trim() != ":")
            .MinBy(t => t.Position.X)!.TextString;
    }

    /// <summary>The KOP's fields on a layout, by tag.</summary>
    private static Dictionary<string, string> KopFields(Database db, string layout)
    {
        using Transaction tr = db.TransactionManager.StartTransaction();
        BlockReference kop = KopLayout.FindKop(tr, SummaryLayout.Space(tr, db, layout)!.Value, new ToolProfile())!;
        return CadUtil.AttributeIds(kop).Select(id => (AttributeReference)tr.GetObject(id, OpenMode.ForRead))
            .ToDictionary(a => a.Tag, a => a.TextString);
    }

    [Fact]
    public void FillKopSetsPageDateTypeCoordinatesAndSiteAndLeavesTheRest()
    {
        Document doc = StandInHost.Open(null);
        try
        {
            Database db = doc.Database;
            var p = new ToolProfile();
            KopStyles.CreateSheet(db, "FDT 2", "BLANK", p, "AREA", "");
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                ObjectId space = SummaryLayout.Space(tr, db, "FDT 2")!.Value;
                KopLayout.FillKop(tr, db, space, KopLayout.FindKop(tr, space, p)!, "2 OF 3", "14/12/2026", true,
                    new Dictionary<int, string> { [2] = "-6.100000°,106.800000°" }, new Dictionary<string, string> { ["REGION"] = "BEKASI" });
                tr.Commit();
            }

            Dictionary<string, string> f = KopFields(db, "FDT 2");
            Assert.Equal(("2 OF 3", "14/12/2026", "AS BUILT DRAWING FTTH NETWORK"), (f["PAGE"], f["DATE"], f["DRAWING-TYPE"]));
            Assert.Equal(("-6.100000°,106.800000°", "-", "BEKASI", "-"), (f["FDT2"], f["FDT1"], f["REGION"], f["OLT-NAME"]));
        }
        finally { StandInHost.Close(doc); }
    }

    [Fact]
    public void SummaryMakesTheFdtSheetWithItsKopAndDesignSummaryThatKopInfoAndPlotUse()
    {
        // FDT 1: the BLANK KOP has the coordinate fields FDT1..FDT4.
        Document doc = DrawingTest.OpenDs("VRZ-001.1");
        string pdf = Path.Combine(Path.GetTempPath(), "kjt-" + Guid.NewGuid().ToString("N") + ".pdf");
        try
        {
            Database db = doc.Database;
            SiteStore.Write(db, new SiteInfo { Area = "VRZ", OltName = "OLT VRZ", City = "BEKASI" });

            // Everything, all FDTs, make the sheets, style BLANK, Plan (the drawing has its coordinate system).
            string said = CommandRunner.Run(doc, "-KJTSUMMARY", "", "", "", "", "");
            Assert.Contains("Layout \"FDT 1\" made from KOP style BLANK", said);
            Assert.Contains("FDT 1: KOP filled", said);
            Dictionary<string, string> f = KopFields(db, "FDT 1");
            Assert.Equal(("1 OF 1", Kop.Date(DateTime.Today), "BEKASI", "OLT VRZ"), (f["PAGE"], f["DATE"], f["REGION"], f["OLT-NAME"]));
            Assert.Matches(@"^-2\.\d{6}°,113\.\d{6}°$", f["FDT1"]);
            using (Transaction tr = db.TransactionManager.StartTransaction())
                Assert.True(SummaryLayout.HasTable(tr, SummaryLayout.Space(tr, db, "FDT 1")!.Value, new ToolProfile()));

            Assert.Contains("KOP KOP BLANK at 0,0 scale 1", CommandRunner.Run(doc, "-KJTKOPINFO", "FDT 1"));

            // The FDT sheets, the PDF, then area, date and drawing type as they are.
            string plotted = CommandRunner.Run(doc, "-KJTPLOT", "", pdf, "", "", "");
            Assert.Contains("1 sheet(s) in one PDF", plotted);
            using var read = UglyToad.PdfPig.PdfDocument.Open(pdf);
            Assert.Equal(1, read.NumberOfPages);
        }
        finally
        {
            StandInHost.Close(doc);
            File.Delete(pdf);
        }
    }

    [Fact]
    public void SummaryOfADrawingWithoutAnFdtSaysSo()
    {
        Document doc = DrawingTest.OpenDs(null);
        try
        {
            string said = CommandRunner.Run(doc, "-KJTSUMMARY", "");
            Assert.Contains("No FDT block in the drawing - the summary is per FDT.", said);
            Assert.DoesNotContain("FDT number", said);
        }
        finally { StandInHost.Close(doc); }
    }

    [Fact]
    public void SummaryUpdateRewritesTheDesignSummaryAfterAHomepassIsAdded()
    {
        Document doc = SmallWithSheet();
        try
        {
            Database db = doc.Database;
            Assert.Equal("3", SummaryValue(db, "FDT 18", "TOTAL HOMEPASS"));
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var hp = new DBText { TextString = "HP 04", Layer = "HOMEPASS", Height = 1, Position = new Point3d(824110, 9755412, 0) };
                CadUtil.ModelSpace(tr, db, OpenMode.ForWrite).AppendEntity(hp);
                tr.AddNewlyCreatedDBObject(hp, true);
                tr.Commit();
            }

            // The whole drawing as the MASTER area (asked once, then saved in the drawing).
            Assert.Contains("FDT 18: DESIGN SUMMARY on layout FDT 18 updated.", CommandRunner.Run(doc, "KJTSUMMARYUPDATE", "Whole"));
            Assert.Equal("4", SummaryValue(db, "FDT 18", "TOTAL HOMEPASS"));
        }
        finally { StandInHost.Close(doc); }
    }
}
