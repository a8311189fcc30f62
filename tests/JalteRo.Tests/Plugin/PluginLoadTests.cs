using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using JalteRo.Cad;
using JalteRo.Settings;

namespace JalteRo.Tests.Plugin;

[Collection(CommandRunner.Collection)]
public class PluginLoadTests : DrawingTest
{
    [Fact]
    public void LoadPrintsItsMessageAndAMapImageErasedByACommandLosesItsDefinition()
    {
        Database db = Doc.Database;
        ObjectId imageId, defId;
        using (Transaction tr = db.TransactionManager.StartTransaction())
        {
            // The image gets a definition in the image dictionary, so its detachment can be
            // checked afterwards.
            var def = new RasterImageDef { SourceFileName = "map.png" };
            defId = ((DBDictionary)tr.GetObject(RasterImageDef.CreateImageDictionary(db), OpenMode.ForWrite)).SetAt("map", def);
            tr.AddNewlyCreatedDBObject(def, true);
            var image = new RasterImage { ImageDefId = defId, Layer = "FTTH-MAP-IMAGE" };
            imageId = CadUtil.ModelSpace(tr, db, OpenMode.ForWrite).AppendEntity(image);
            tr.AddNewlyCreatedDBObject(image, true);
            RasterInserter.WriteTag(tr, db, image, "Local tiles", 17);
            tr.Commit();
        }
        // The load may migrate an old FtthMapTools settings file into the user's folder: it is taken away again.
        using var kept = new KeptFile(Path.Combine(MapSettings.AppDataFolder, "settings.json"));
        // ERASE only erases the image and is removed in finally. Initialize runs before it, so
        // MapCleanup sees the command end.
        StandInHost.Commands["ERASE"] = () =>
        {
            using Transaction tr = db.TransactionManager.StartTransaction();
            tr.GetObject(imageId, OpenMode.ForWrite).Erase();
            tr.Commit();
        };
        string said;
        // What the host runs at load; MapCleanup then acts when a command that erased a map image ends.
        try { said = CommandRunner.Capture(() => { new PluginEntry().Initialize(); StandInHost.Execute("ERASE"); }); }
        finally { StandInHost.Commands.Remove("ERASE"); }
        Assert.Matches(@"ZALMEREL TOOL \d+\.\d+\.\d+ \(built [^)]+\) loaded - ribbon tab JALTERO", said);
        Assert.Contains("1 deleted map image(s) detached automatically.", said);
        using Transaction check = db.TransactionManager.StartOpenCloseTransaction();
        // The erased definition opens only when openErased is true.
        Assert.True(check.GetObject(defId, OpenMode.ForRead, true).IsErased);
    }
}
