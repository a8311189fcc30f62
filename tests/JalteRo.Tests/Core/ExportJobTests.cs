using System.Xml.Linq;
using JalteRo.Core.Export;
using JalteRo.Core.Geo;
using JalteRo.Core.Ids;
using JalteRo.Core.Kml;

namespace JalteRo.Tests.Core;

public class ExportJobTests
{
    /// <summary>One FDT, one FAT on line A, a FAT area holding two homepass texts and an arrow from the FAT into it.</summary>
    private static DrawingData OneFatDrawing()
    {
        // The area is the square 10..30. HP OUT at (50,50) lies outside it, so only HP 1 and HP 2
        // belong to the FAT. The arrow runs from the FAT at (0,0) to (15,15), inside the area.
        var d = new DrawingData();
        d.Fdts.Add(new FdtBlock("VRZ-018.1", new XY(-20, 0), "OLT1", "F1"));
        d.Fats.Add(new FatBlock("VRZ-018.A01", new XY(0, 0), "A1"));
        d.FatAreas.Add(new PolylineData("FAT AREA", [new(10, 10), new(30, 10), new(30, 30), new(10, 30)]));
        d.HomepassTexts.Add(new PointText("HP 1", new XY(15, 15), "H1"));
        d.HomepassTexts.Add(new PointText("HP 2", new XY(25, 25), "H2"));
        d.HomepassTexts.Add(new PointText("HP OUT", new XY(50, 50), "H3"));
        d.Arrows.Add(new Segment(new XY(0, 0), new XY(15, 15)));
        return d;
    }

    [Fact]
    public void DsAssemblerGivesTheFatTheHomepassInsideItsArea()
    {
        // The name given here is what the IsPreAbd assertion below checks against.
        ExportModel m = DsAssembler.Assemble(OneFatDrawing(), IdScheme.Std, "PRE ABD VRZ");

        Assert.Equal(ExportMode.DS, m.Summary.Mode);
        Assert.True(m.Summary.IsPreAbd);
        Assert.Equal(1, m.Summary.Counts["FDT"]);
        Assert.Equal(1, m.Summary.Counts["FAT"]);
        Assert.Equal([new KeyValuePair<string, int>("VRZ-018.A01", 2)], m.Summary.FatHpCounts);
        Assert.Equal(["HP 1", "HP 2"], m.Entities.Where(e => e.Type == "HOMEPASS_TEXT").Select(e => e.Text));
        ExportEntity fat = Assert.Single(m.Entities, e => e.Type == "FAT");
        // 18 comes from "VRZ-018" and A from ".A01".
        Assert.Equal((18, "A"), (fat.FdtNum, fat.LineLetter));
    }

    [Fact]
    public void KmlHasTheFdtFatAndHomepassPlacemarksInTheirFolders()
    {
        ExportModel m = DsAssembler.Assemble(OneFatDrawing(), IdScheme.Std, "VRZ");
        // lon = 106 + x·1e-5 and lat = -6 + y·1e-5. The FAT at (0,0) therefore gives "106,-6,0"
        // below, as KML writes lon,lat,alt.
        KmzExporter.ConvertCoordinates(m.Entities, (x, y) => new LonLat(106 + x * 1e-5, -6 + y * 1e-5));

        var doc = XDocument.Parse(KmlWriter.ToXml(KmzExporter.Build(m.Entities, Preset.LoadBuiltIn("MYREP"), "VRZ")));

        XNamespace k = "http://www.opengis.net/kml/2.2";
        XElement Folder(XContainer parent, string name) =>
            Assert.Single(parent.Elements(k + "Folder"), f => (string?)f.Element(k + "name") == name);
        IEnumerable<string?> Names(XElement folder) => folder.Elements(k + "Placemark").Select(p => (string?)p.Element(k + "name"));
        XElement root = doc.Root!.Element(k + "Document")!;
        Assert.Equal(["VRZ-018.1"], Names(Folder(root, "FDT")));
        XElement line = Folder(root, "LINE A");
        Assert.Equal(["VRZ-018.A01"], Names(Folder(line, "FAT")));
        // HP COVER holds exactly one subfolder, and the homepasses sit in it.
        Assert.Equal(["HP 1", "HP 2"], Names(Assert.Single(Folder(line, "HP COVER").Elements(k + "Folder"))));
        // Every placemark points at a style the document declares.
        var ids = root.Elements(k + "Style").Select(s => "#" + (string?)s.Attribute("id")).ToHashSet();
        Assert.All(root.Descendants(k + "styleUrl"), u => Assert.Contains(u.Value, ids));
        Assert.Equal("106,-6,0", Folder(line, "FAT").Descendants(k + "coordinates").Single().Value);
    }

    [Fact]
    public void ExportCsvReadsBackWhatItWrote()
    {
        // The quotes and the comma in Text make the writer quote and escape the field.
        var pole = new ExportEntity { Type = "POLE", FdtNum = 2, LineLetter = "B", Classification = "EMR", Layer = "POLE 7-4",
            Text = "P \"1\", north", Point = new XY(1.25, -3) };
        var cable = new ExportEntity { Type = "CABLE", FdtNum = 2, LineLetter = "B", Layer = "CABLE", GeometryType = "LINESTRING",
            Vertices = [new(0, 0), new(10.5, 2)] };
        // GetTempFileName creates an empty file. The finally block removes it even when an
        // assertion fails.
        string path = Path.GetTempFileName();
        try
        {
            ExportCsv.Write(path, ExportMode.DS, [pole, cable]);
            List<ExportEntity> back = ExportCsv.Read(path);

            Assert.Equal(ExportCsv.DsHeader, File.ReadLines(path).First());
            Assert.Equal(2, back.Count);
            Assert.Equal(("POLE", 2, "B", "EMR", "P \"1\", north", new XY(1.25, -3)),
                (back[0].Type, back[0].FdtNum, back[0].LineLetter, back[0].Classification, back[0].Text, back[0].Point));
            // A line without a point is placed at its first vertex.
            Assert.Equal((new XY(0, 0), "LINESTRING"), (back[1].Point, back[1].GeometryType));
            Assert.Equal(cable.Vertices, back[1].Vertices);
            Assert.All(back, e => Assert.Equal(ExportMode.DS, e.Mode));
        }
        finally
        {
            File.Delete(path);
        }
    }
}
