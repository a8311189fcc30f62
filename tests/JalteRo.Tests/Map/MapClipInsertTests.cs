using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using JalteRo.Cad;
using JalteRo.Settings;
using JalteRo.Tests.Plugin;

namespace JalteRo.Tests.Map;

[Collection(CommandRunner.Collection)]
public class MapClipInsertTests
{
    [Fact]
    public void MapClipInsertClipsTheTilesToTheSquareAndMapRefreshKeepsItsDrawOrder()
    {
        // The map settings in a temp folder, so the user's own settings file and cache stay untouched.
        var temp = Directory.CreateTempSubdirectory("jaltero-map-").FullName;
        // Current is replaced through reflection and put back in finally, even when an assertion
        // fails.
        var current = typeof(MapSettings).GetProperty(nameof(MapSettings.Current))!;
        var saved = MapSettings.Current;
        current.SetValue(null, new MapSettings
        {
            CacheFolder = Path.Combine(temp, "cache"),
            Output = OutputLocation.CustomFolder,
            CustomOutputFolder = Path.Combine(temp, "maps"),
            Sources = [new TileSource { Name = "Local tiles", UrlTemplate = LocalServices.Url + "/tiles/{z}/{x}/{y}.png" }],
            SelectedSource = "Local tiles",
        });
        Document doc = DrawingTest.OpenData("square.dxf");
        try
        {
            Database db = doc.Database;
            // square.dxf: a 200 m square in UTM zone 48S (near Jakarta), drawn first, and an open polyline beside it.
            Point3d[] corners = [new(702000, 9317000, 0), new(702200, 9317000, 0), new(702200, 9317200, 0), new(702000, 9317200, 0)];
            // The square is the first entity in the list.
            ObjectId squareId = Order(db)[0];

            // The pick lies on the middle of the square's bottom edge, then zoom 17 and Enter.
            string said = CommandRunner.Run(doc, "MAPCLIPINSERT", "702100,9317000", "17", "");
            // The back-reference forces the download count to equal the tile count, because the
            // cache starts empty.
            Assert.Matches(@"Local tiles z17: (\d+) tiles \(0 cached, \1 to download\)", said);
            Assert.NotEmpty(Directory.GetFiles(Path.Combine(temp, "cache"), "*.tile", SearchOption.AllDirectories));
            var first = Assert.Single(Images(db));
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var image = (RasterImage)tr.GetObject(first, OpenMode.ForRead);
                Assert.Equal("FTTH-MAP-IMAGE", image.Layer);
                Assert.True(File.Exists(((RasterImageDef)tr.GetObject(image.ImageDefId, OpenMode.ForRead)).SourceFileName));
                var ring = RasterInserter.ClipRingInModel(image);
                // The ring has four corners with no repeated closing point, in the square's vertex
                // order, each within 1 mm.
                Assert.Equal(4, ring.Count);
                Assert.All(ring.Zip(corners), p => Assert.True(p.First.DistanceTo(p.Second) < 1e-3, $"{p.First} != {p.Second}"));
            }

            // The square drawn under the map: the refreshed map must stay above it, where the first one was.
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                ((DrawOrderTable)tr.GetObject(ms.DrawOrderTableId, OpenMode.ForWrite)).MoveToBottom(new ObjectIdCollection { squareId });
                tr.Commit();
            }
            said = CommandRunner.Run(doc, "MAPREFRESH", "", "17", "");
            Assert.Matches(@"Local tiles z17: (\d+) tiles \(\1 cached, 0 to download\)", said);   // the second run uses the cache
            var second = Assert.Single(Images(db));
            // The refresh replaces the image with a new entity rather than updating the first one.
            Assert.NotEqual(first, second);
            // The refreshed image sits directly above the square, ahead of the open polyline.
            Assert.Equal([squareId, second], Order(db).Take(2));

            // This pick hits the open polyline 50 m east of the square.
            said = CommandRunner.Run(doc, "MAPCLIPINSERT", "702250,9317100");
            Assert.Contains("Boundary must be a closed polyline", said);
            // A refused boundary adds no image.
            Assert.Single(Images(db));
        }
        finally
        {
            StandInHost.Close(doc);
            current.SetValue(null, saved);
            Directory.Delete(temp, true);
        }
    }

    /// <summary>
    /// The test reads this list as the draw order.
    /// </summary>
    private static List<ObjectId> Order(Database db) => DrawingTest.All<Entity>(db).ConvertAll(e => e.ObjectId);

    private static List<ObjectId> Images(Database db) => DrawingTest.All<RasterImage>(db).ConvertAll(i => i.ObjectId);
}
