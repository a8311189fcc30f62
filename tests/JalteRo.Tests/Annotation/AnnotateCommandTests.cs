using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using JalteRo.Cad;
using JalteRo.Tests.Plugin;

namespace JalteRo.Tests.Annotation;

/// <summary>
/// xUnit never runs tests of one collection in parallel, so the commands of these tests do not
/// overlap.
/// </summary>
[Collection(CommandRunner.Collection)]
public class AnnotateCommandTests
{
    /// <summary>The model-space entities with their block names ("" for other entities).</summary>
    private static List<(Entity E, string Block)> Model(Database db)
    {
        using Transaction tr = db.TransactionManager.StartTransaction();
        // The transaction stays open while EffectiveName reads each reference's block. Entities
        // other than block references get "".
        return DrawingTest.All<Entity>(db).Select(e => (e, e is BlockReference br ? CadUtil.EffectiveName(tr, br) : "")).ToList();
    }

    // The MASTER's objects lie left of x 824150 (its FAT AREA ends at 824142), the copy's right of it.
    private const double CopyX = 824150;

    /// <summary>
    /// "&gt;" binds before "==", so this is (MinPoint.X &gt; CopyX) == inCopy. An entity whose left
    /// edge lies exactly on CopyX counts as the MASTER's.
    /// </summary>
    private static int Count(List<(Entity E, string Block)> model, string block, bool inCopy) =>
        model.Count(m => m.Block == block && m.E.GeometricExtents.MinPoint.X > CopyX == inCopy);

    [Fact]
    public void AnnotateMakesTheCopyToTheRightAndLeavesItAloneOnASecondRun()
    {
        Document doc = DrawingTest.OpenData("ds-small.dxf");
        try
        {
            // Each empty reply takes the prompt's default, with Enter taking the whole model
            // space.
            string said = CommandRunner.Run(doc, "KJTANNOTATE", "", "");
            var model = Model(doc.Database);

            Assert.Contains("FDT 18 (VRZ-018.1): 17 object(s) copied", said);
            // The MASTER holds no POLE blocks, so all four POLE blocks belong to the copy.
            Assert.Equal((4, 0), (Count(model, "POLE", true), Count(model, "POLE", false)));
            Assert.Equal((1, 1), (Count(model, "FAT INFO", true), Count(model, "FDT INFO", true)));
            // The labels went below their poles (y 9755400, text height 1) in the copy only: the MASTER's stay centred on them.
            Assert.Equal(4, model.Count(m => m.E is DBText { Layer: ['P', ..], Position.X: > CopyX, Position.Y: < 9755399 }));
            // This is an exact double match: the MASTER's labels keep their alignment point on the
            // pole's y.
            Assert.Equal(4, model.Count(m => m.E is DBText { Layer: ['P', ..], Position.X: < CopyX, AlignmentPoint.Y: 9755400 }));
            Assert.Contains(model, m => m.E is Dimension && m.E.GeometricExtents.MinPoint.X > CopyX);

            // The window spans both the MASTER and the copy. An equal count afterwards proves the
            // second run drew nothing.
            string again = CommandRunner.Run(doc, "KJTANNOTATE", "W 823940,9755340 824210,9755480", "", "");
            Assert.Contains("taken as MASTER + ANNOTATION copy, left alone", again);
            Assert.Equal(model.Count, Model(doc.Database).Count);
        }
        finally { StandInHost.Close(doc); }
    }

    [Fact]
    public void AbdAnnotateWithoutOtdrDataMakesTheCopyAndItsSheetsAfterTheSummary()
    {
        Document doc = DrawingTest.OpenData("ds-small.dxf");
        try
        {
            // Selection, FDT number, Yes, KOP style, Plan: all their defaults (the drawing has its coordinate system).
            Assert.Contains("Layout \"FDT 18\" made", CommandRunner.Run(doc, "-KJTSUMMARY", "", "", "", "", ""));
            // The summary runs first, and "None" answers the prompt for OTDR data.
            string said = CommandRunner.Run(doc, "KJTABDANNOTATE", "", "None", "");
            var model = Model(doc.Database);

            Assert.Contains("ABD copy: 17 object(s) copied", said);
            Assert.Contains("FDT 18: no OTDR / OPM values", said);
            Assert.Equal((4, 1, 1), (Count(model, "POLE", true), Count(model, "FAT INFO", true), Count(model, "FDT INFO", true)));
            using Transaction tr = doc.Database.TransactionManager.StartTransaction();
            var layouts = (DBDictionary)tr.GetObject(doc.Database.LayoutDictionaryId, OpenMode.ForRead);
            // The reply is passed as the failure message, so a missing layout shows what the
            // command said.
            Assert.True(layouts.Contains("ABD") && layouts.Contains("SLD"), said);
        }
        finally { StandInHost.Close(doc); }
    }

    [Fact]
    public void KeymapCopiesTheWholeMasterWithPoleAndInfoBlocksAndNoArrow()
    {
        Document doc = DrawingTest.OpenData("ds-small.dxf");
        try
        {
            string said = CommandRunner.Run(doc, "KJTKEYMAP", "");
            var model = Model(doc.Database);

            Assert.Contains("Keymap: 17 object(s) copied", said);
            Assert.Equal((4, 1, 1), (Count(model, "POLE", true), Count(model, "FAT INFO", true), Count(model, "FDT INFO", true)));
            // Only the MASTER's three.
            Assert.Equal(3, model.Count(m => m.E.Layer == "ARROW"));
        }
        finally { StandInHost.Close(doc); }
    }

    [Fact]
    public void AnnotateWithoutAnFdtSaysSoAndDrawsNothing()
    {
        Document doc = DrawingTest.OpenDs(null);
        try
        {
            int before = Model(doc.Database).Count;
            Assert.Contains("No FDT block in the selection", CommandRunner.Run(doc, "KJTANNOTATE", ""));
            // An equal count shows the failed command left the model untouched.
            Assert.Equal(before, Model(doc.Database).Count);
        }
        finally { StandInHost.Close(doc); }
    }
}
