using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using JalteRo.Core.Export;
using JalteRo.Export;
using JalteRo.Geo;

namespace JalteRo.Tests.Plugin;

[Collection(CommandRunner.Collection)]
public class ExportReadTests
{
    /// <summary>A block on its layer (the block named after it) with one attribute.</summary>
    private static void Block(Transaction tr, Database db, string layer, string tag, string value, Point3d at)
    {
        JalteRo.Cad.CadUtil.EnsureLayer(tr, db, layer);
        var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForWrite);
        // The definition is added once per name, so a later call on the same layer reuses it.
        if (!bt.Has(layer))
        {
            var def = new BlockTableRecord { Name = layer };
            bt.Add(def);
            tr.AddNewlyCreatedDBObject(def, true);
        }
        var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
        var br = new BlockReference(at, bt[layer]) { Layer = layer };
        ms.AppendEntity(br);
        tr.AddNewlyCreatedDBObject(br, true);
        // The attribute has no matching definition in the empty block and sits at the insertion
        // point.
        var attribute = new AttributeReference { Tag = tag, TextString = value, Position = at };
        br.AttributeCollection.AppendAttribute(attribute);
        tr.AddNewlyCreatedDBObject(attribute, true);
    }

    [Fact]
    public void KjtMancoresReadConvertsTheGridToLonLatByDefault()
    {
        Document doc = StandInHost.Open(null);
        try
        {
            Database db = doc.Database;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                Block(tr, db, "FDT", "FDT_ID", "VRZ-018.1", new Point3d(500000, 9900000, 0));
                Block(tr, db, "FAT", "NAME", "VRZ-018.A01", new Point3d(500100, 9900000, 0));
                tr.Commit();
            }
            // This is set after the blocks are drawn. 500000 E, 10000000 N is where zone 49S's
            // central meridian meets the equator.
            DrawingGeo.SetCoordinateSystem(db, "UTM84-49S", new Point3d(500000, 10000000, 0));

            // KJTMANCORE's call: no scheme, the selection, convert left to its default.
            ExportRun run = ExportService.Read(doc, ExportMode.DS, selection: null);

            ExportEntity fdt = Assert.Single(run.Model.Entities, e => e.Type == "FDT");
            ExportEntity fat = Assert.Single(run.Model.Entities, e => e.Type == "FAT");
            // Zone 49's central meridian is 111 E; 100 km of grid south of the equator is 0.9047 S.
            Assert.Equal(111.0, fdt.LonLat!.Value.Lon, 4);
            Assert.Equal(-0.9047, fdt.LonLat!.Value.Lat, 4);
            // The FAT is 100 m east of the meridian, so it lies east of 111 E.
            Assert.True(fat.LonLat!.Value.Lon > 111.0);
            // Converted holds each grid point's result, keyed by its XY.
            Assert.Equal(fat.LonLat, run.Converted[new XY(500100, 9900000)]);
        }
        finally { StandInHost.Close(doc); }
    }
}
