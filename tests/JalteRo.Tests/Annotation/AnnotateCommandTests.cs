using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using JalteRo.Cad;

namespace JalteRo.Tests.Annotation;

[Collection(CommandRunner.Collection)]
public class AnnotateCommandTests
{
    /// <summary>A small DS MASTER: FDT VRZ-018.1, FAT VRZ-018.A01 on pole P002 (NP7250 pole blocks), a cable between them,
    /// a FAT area with two homepasses and an arrow into it.</summary>
    private static Document DsDrawing(bool withFdt = true)
    {
        Document doc = StandInHost.Open(null);
        Database db = doc.Database;
        ZalmerelBlockLibrary.Ensure(db, ["FDT", "FAT NEW", "NP7250"]);
        using Transaction tr = db.TransactionManager.StartTransaction();
        var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
        var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
        void Add(Entity e) { CadUtil.EnsureLayer(tr, db, e.Layer); ms.AppendEntity(e); tr.AddNewlyCreatedDBObject(e, true); }
        void Block(string name, string layer, Point3d at, string tag, string value)
        {
            var br = new BlockReference(at, bt[name]) { Layer = layer };
            Add(br);
            foreach (ObjectId id in (BlockTableRecord)tr.GetObject(bt[name], OpenMode.ForRead))
                if (tr.GetObject(id, OpenMode.ForRead) is AttributeDefinition ad)
                {
                    var ar = new AttributeReference();
                    ar.SetAttributeFromBlock(ad, br.BlockTransform);
                    if (ad.Tag == tag) ar.TextString = value;
                    br.AttributeCollection.AppendAttribute(ar);
                    tr.AddNewlyCreatedDBObject(ar, true);
                }
        }
        Polyline Pline(string layer, bool closed, params (double X, double Y)[] pts)
        {
            var pl = new Polyline { Layer = layer, Closed = closed };
            foreach (var (x, y) in pts) pl.AddVertexAt(pl.NumberOfVertices, new Point2d(x, y), 0, 0, 0);
            return pl;
        }
        if (withFdt) Block("FDT", "FDT", new Point3d(0, 0, 0), "FDT_ID", "VRZ-018.1");
        Block("FAT NEW", "FAT", new Point3d(30, 0, 0), "NAME", "VRZ-018.A01");
        foreach (var (x, n, layer) in new[] { (0, 1, "POLE 9-4"), (30, 2, "POLE 7-4") })
        {
            Block("NP7250", layer, new Point3d(x, 0, 0), "", "");
            var label = new DBText { Layer = layer, TextString = $"MR.VRZ-018.1.P00{n}", Height = 1, Justify = AttachmentPoint.MiddleCenter, AlignmentPoint = new Point3d(x, 2, 0) };
            label.AdjustAlignment(db);
            Add(label);
        }
        Add(Pline("FO 24 CORE", false, (0, 0), (30, 0)));
        Add(Pline("FAT AREA", true, (40, 10), (60, 10), (60, 30), (40, 30)));
        Add(new DBText { Layer = "HOMEPASS", TextString = "HP 1", Position = new Point3d(45, 15, 0), Height = 1 });
        Add(new DBText { Layer = "HOMEPASS", TextString = "HP 2", Position = new Point3d(55, 25, 0), Height = 1 });
        Add(new Line(new Point3d(30, 0, 0), new Point3d(45, 15, 0)) { Layer = "ARROW" });
        tr.Commit();
        return doc;
    }

    /// <summary>The model-space entities with their block names ("" for other entities).</summary>
    private static List<(Entity E, string Block)> Model(Database db)
    {
        using Transaction tr = db.TransactionManager.StartTransaction();
        var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
        return ms.Cast<ObjectId>().Select(id => (Entity)tr.GetObject(id, OpenMode.ForRead))
            .Select(e => (e, e is BlockReference br ? CadUtil.EffectiveName(tr, br) : "")).ToList();
    }

    private static int Count(List<(Entity E, string Block)> model, string block, bool inCopy) =>
        model.Count(m => m.Block == block && m.E.GeometricExtents.MinPoint.X > 100 == inCopy);

    [Fact]
    public void AnnotateMakesTheCopyToTheRightAndLeavesItAloneOnASecondRun()
    {
        Document doc = DsDrawing();
        try
        {
            string said = CommandRunner.Run(doc, "KJTANNOTATE", "", "");
            var model = Model(doc.Database);

            Assert.Contains("FDT 18 (VRZ-018.1): 10 object(s) copied", said);
            Assert.Equal((2, 0), (Count(model, "POLE", true), Count(model, "POLE", false)));
            Assert.Equal((1, 1), (Count(model, "FAT INFO", true), Count(model, "FDT INFO", true)));
            // The labels went below their poles in the copy only.
            Assert.Equal(2, model.Count(m => m.E is DBText { Layer: ['P', ..], Position.X: > 100, Position.Y: < 0 }));
            Assert.Equal(2, model.Count(m => m.E is DBText { Layer: ['P', ..], Position.X: < 100, Position.Y: > 0 }));
            Assert.Contains(model, m => m.E is Dimension && m.E.GeometricExtents.MinPoint.X > 100);

            string again = CommandRunner.Run(doc, "KJTANNOTATE", "W -30,-30 90,50", "", "");
            Assert.Contains("taken as MASTER + ANNOTATION copy, left alone", again);
            Assert.Equal(model.Count, Model(doc.Database).Count);
        }
        finally { StandInHost.Close(doc); }
    }

    [Fact]
    public void AbdAnnotateWithoutOtdrDataMakesTheCopyAndItsSheetsAfterTheSummary()
    {
        Document doc = DsDrawing();
        try
        {
            // Selection, coordinate system, FDT number, Yes, KOP style, Plan: all their defaults.
            Assert.Contains("Layout \"FDT 18\" made", CommandRunner.Run(doc, "-KJTSUMMARY", "", "", "", "", "", ""));
            string said = CommandRunner.Run(doc, "KJTABDANNOTATE", "", "None", "");
            var model = Model(doc.Database);

            Assert.Contains("ABD copy: 10 object(s) copied", said);
            Assert.Contains("FDT 18: no OTDR / OPM values", said);
            Assert.Equal((2, 1, 1), (Count(model, "POLE", true), Count(model, "FAT INFO", true), Count(model, "FDT INFO", true)));
            using Transaction tr = doc.Database.TransactionManager.StartTransaction();
            var layouts = (DBDictionary)tr.GetObject(doc.Database.LayoutDictionaryId, OpenMode.ForRead);
            Assert.True(layouts.Contains("ABD") && layouts.Contains("SLD"), said);
        }
        finally { StandInHost.Close(doc); }
    }

    [Fact]
    public void KeymapCopiesTheWholeMasterWithPoleAndInfoBlocksAndNoArrow()
    {
        Document doc = DsDrawing();
        try
        {
            string said = CommandRunner.Run(doc, "KJTKEYMAP", "");
            var model = Model(doc.Database);

            Assert.Contains("Keymap: 10 object(s) copied", said);
            Assert.Equal((2, 1, 1), (Count(model, "POLE", true), Count(model, "FAT INFO", true), Count(model, "FDT INFO", true)));
            Assert.Single(model, m => m.E.Layer == "ARROW");
        }
        finally { StandInHost.Close(doc); }
    }

    [Fact]
    public void AnnotateWithoutAnFdtSaysSoAndDrawsNothing()
    {
        Document doc = DsDrawing(withFdt: false);
        try
        {
            int before = Model(doc.Database).Count;
            Assert.Contains("No FDT block in the selection", CommandRunner.Run(doc, "KJTANNOTATE", ""));
            Assert.Equal(before, Model(doc.Database).Count);
        }
        finally { StandInHost.Close(doc); }
    }
}
