using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using JalteRo.Cad;
using JalteRo.Commands;
using JalteRo.Geo;
using JalteRo.Settings;
using JalteRo.Tests.Plugin;

namespace JalteRo.Tests.Map;

/// <summary>
/// MAPADJUST and MAPCOORDSYS check the licence themselves, before their prompts: what follows the gate is run
/// here, through the methods their command-line paths call.
/// </summary>
[Collection(CommandRunner.Collection)]
public class MapCommandTests
{
    [Fact]
    public void MapAdjustSetsFadeBrightnessAndContrastOfTheLastMapImageOnEnter()
    {
        // Opens a new, empty drawing.
        Document doc = StandInHost.Open(null);
        try
        {
            Database db = doc.Database;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // A 200 by 200 image on the map layer, tagged with a source and zoom like an
                // inserted map.
                var image = new RasterImage { Layer = "FTTH-MAP-IMAGE", Orientation = new CoordinateSystem3d(Point3d.Origin, Vector3d.XAxis * 200, Vector3d.YAxis * 200) };
                CadUtil.ModelSpace(tr, db, OpenMode.ForWrite).AppendEntity(image);
                tr.AddNewlyCreatedDBObject(image, true);
                RasterInserter.WriteTag(tr, db, image, "Local tiles", 17);
                tr.Commit();
            }

            // Enter at the selection takes the last inserted map; then fade, brightness, contrast.
            string said = CommandRunner.Capture(() => Call<object>(nameof(MapAdjustCommand), "AdjustOnCommandLine", doc.Editor, db,
                Call<List<ObjectId>>(nameof(MapAdjustCommand), "SelectImages", doc.Editor, db, "adjust")), "", "30", "60", "");
            // SelectImages runs first inside Capture and takes the first Enter; the final Enter
            // leaves contrast at 50.
            Assert.Contains("1 map image(s): fade 30, brightness 60, contrast 50.", said);
            var adjusted = (RasterImage)DrawingTest.All<Entity>(db).Single();
            Assert.Equal((30, 60, 50), (adjusted.Fade, adjusted.Brightness, adjusted.Contrast));
        }
        finally { StandInHost.Close(doc); }
    }

    [Fact]
    public void MapCoordSysRefusesAnUnknownCodeAsksAgainAndSetsUtm48S()
    {
        Document doc = DrawingTest.OpenData("lines.dxf");
        // Apply remembers the code in the user's map settings: they are put back as they were.
        using var kept = new KeptFile(Path.Combine(MapSettings.AppDataFolder, "settings.json"));
        string last = MapSettings.Current.LastCoordinateSystem;
        try
        {
            Database db = doc.Database;
            string? code = null;
            string said = CommandRunner.Capture(() =>
            {
                // The first answer is refused and the prompt repeats; the bare zone "48S" is taken
                // as UTM84-48S.
                code = MapSettingsCommands.Ask(doc.Editor, last, null, false);
                MapSettingsCommands.Apply(doc.Editor, db, code!, DrawingGeo.DefaultAnchor(db, code!), false);
            }, "UTM84-99X", "48S");
            Assert.Contains("\"UTM84-99X\" is not in AutoCAD's coordinate system library.", said);
            Assert.Contains("Drawing coordinate system set to UTM84-48S", said);
            using Transaction tr = db.TransactionManager.StartOpenCloseTransaction();
            Assert.Equal("UTM84-48S", ((GeoLocationData)tr.GetObject(DrawingGeo.GetGeoId(db), OpenMode.ForRead)).CoordinateSystem);
        }
        finally
        {
            StandInHost.Close(doc);
            // Apply also changes the setting in memory, so it is restored here as well as in the
            // file.
            MapSettings.Current.LastCoordinateSystem = last;
        }
    }

    /// <summary>
    /// Calls non-public static methods of JalteRo.Commands types. A renamed type or method fails
    /// here with a null reference, and errors thrown inside arrive wrapped in
    /// TargetInvocationException.
    /// </summary>
    private static T Call<T>(string type, string method, params object[] args) =>
        (T)typeof(MapAdjustCommand).Assembly.GetType("JalteRo.Commands." + type)!
            .GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, args)!;
}
