using Autodesk.AutoCAD.DatabaseServices;
using JalteRo.Geo;
using JalteRo.Profiles;
using JalteRo.Tests.Plugin;

namespace JalteRo.Tests.Import;

/// <summary>
/// Tests in this collection run one at a time, because they share the command host.
/// </summary>
[Collection(CommandRunner.Collection)]
public class KmzImportTests : DrawingTest
{
    /// <summary>
    /// Each test instance gets a fresh folder, and Dispose deletes it together with the KML written
    /// into it.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("jaltero-kmz-").FullName;

    public override void Dispose()
    {
        base.Dispose();
        Directory.Delete(_dir, true);
    }

    /// <summary>The folders the plug-in's own DS export writes: FDT, CABLE, and a line with its FAT and HP COVER.</summary>
    private const string Kml = """
        <?xml version="1.0" encoding="utf-8"?>
        <kml xmlns="http://www.opengis.net/kml/2.2"><Document><name>VRZ-018</name>
          <Folder><name>FDT</name><Placemark><name>VRZ-018.1</name><Point><coordinates>113.91,-2.21,0</coordinates></Point></Placemark></Folder>
          <Folder><name>CABLE</name><Placemark><name>FO 24 CORE</name><LineString><coordinates>113.91,-2.21,0 113.911,-2.21,0</coordinates></LineString></Placemark></Folder>
          <Folder><name>LINE A</name>
            <Folder><name>FAT</name><Placemark><name>VRZ-018.A01</name><Point><coordinates>113.911,-2.21,0</coordinates></Point></Placemark></Folder>
            <Folder><name>HP COVER</name><Folder><name>A01</name>
              <Placemark><name>HP 01</name><Point><coordinates>113.9111,-2.2101,0</coordinates></Point></Placemark>
              <Placemark><name>HP 02</name><Point><coordinates>113.9112,-2.2101,0</coordinates></Point></Placemark>
            </Folder></Folder>
          </Folder>
        </Document></kml>
        """;

    [Fact]
    public void ImportKmzDrawsTheFoldersOnTheProfilesLayersSkipsWhatIsThereAndReportsAMissingFile()
    {
        // With the default profile stored in the drawing, the import uses that profile's layers
        // rather than the user's active profile.
        ProfileStore.SaveToDrawing(Doc.Database, new ToolProfile());
        // The points lie near 113.9 E, 2.2 S, which is inside UTM zone 49 south, the target the
        // report line names.
        DrawingGeo.SetCoordinateSystem(Doc.Database, "UTM84-49S", DrawingGeo.DefaultAnchor(Doc.Database, "UTM84-49S"));
        string kml = Path.Combine(_dir, "VRZ-018.kml");
        File.WriteAllText(kml, Kml);

        // Homepass as text, the cable on, FAT and FDT as blocks, NN numbering as it is.
        string said = CommandRunner.Run(Doc, "-KJTIMPORTKMZ", kml, "", "", "Block", "Block", "");
        Assert.Contains("KJTIMPORTKMZ: VRZ-018.kml (WGS84 -> UTM84-49S)", said);
        Assert.Equal(["HOMEPASS HP 01", "HOMEPASS HP 02"], All<DBText>().Select(t => t.Layer + " " + t.TextString));
        // The list is sorted because the order in which the blocks come back is not part of the
        // check.
        Assert.Equal(["FAT FAT NEW", "FDT FDT"], All<BlockReference>().Select(b => b.Layer + " " + b.Name).Order());
        Assert.Equal("FO 24 CORE", All<Polyline>().Single().Layer);

        // On the same file again, the 2 texts, 2 blocks and 1 polyline are all found, so the
        // entity count stays at 5.
        said = CommandRunner.Run(Doc, "-KJTIMPORTKMZ", kml, "", "", "Block", "Block", "");
        Assert.Contains("5 skipped: already in the drawing.", said);
        Assert.Equal(5, All<Entity>().Count);

        // Only the path is answered; the command stops at the missing file.
        Assert.Contains("File not found: " + kml + ".none", CommandRunner.Run(Doc, "-KJTIMPORTKMZ", kml + ".none"));
    }
}
