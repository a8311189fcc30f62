using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using JalteRo.Profiles;

namespace JalteRo.Tests.Plugin;

[Collection(CommandRunner.Collection)]
public class TextCommandTests : DrawingTest
{
    [Fact]
    public void RotTextTurnsTheSampleLayersTextsAlongTheNearestSegment()
    {
        // "up" is nearest the 45° segment and "down" the -45° one; "other" is on another layer and
        // keeps rotation 0.
        Add(Pline("FO 24 CORE", false, 0, 0, 10, 10, 20, 0), Text("up", "POLE 7-4", 4, 6), Text("down", "POLE 7-4", 16, 6), Text("other", "HOMEPASS", 16, 30));

        Assert.Contains("Rotated 2 text(s) on layer POLE 7-4.", CommandRunner.Run(Doc, "KJTROTTEXT", "4,6", "2,2", "H"));
        Assert.Equal([45, -45, 0], All<DBText>().Select(t => Math.Round(t.Rotation * 180 / Math.PI, 6)));
    }

    [Fact]
    public void AlignTextPutsThePoleTextBesideTheCableAndTurnsTheFatWithIt()
    {
        Add(Pline("FO 24 CORE", false, 0, 0, 10, 10), Text("MR.P001", "POLE 7-4", 2, 6), Insert("FAT NEW", "FAT", 6, 6));

        Assert.Contains("Aligned 1 pole text(s), rotated 1 FAT block(s) (BesideCable).", CommandRunner.Run(Doc, "KJTALIGNTEXT", "ALL", ""));
        DBText pole = All<DBText>().Single();
        // One BesideCableOffset (MYREP: 1) off the foot (4,4), on the text's side, along the cable.
        Assert.Equal(new Point3d(4 - Math.Sqrt(0.5), 4 + Math.Sqrt(0.5), 0), pole.Position);
        // The FAT on the cable turns to the cable's 45° as well.
        Assert.Equal([Math.PI / 4, Math.PI / 4], new[] { pole.Rotation, All<BlockReference>().Single().Rotation });
    }

    [Fact]
    public void AlignTextBelowPolePutsThePoleTextLevelUnderTheNearestPole()
    {
        ProfileStore.SaveToDrawing(Doc.Database, new ToolProfile { PoleTextPlacement = PoleTextPlacement.BelowPole });
        // Of the two poles, the text at (23,3) is nearest the one at (20,0).
        Add(Insert("NP7250", "POLE 7-4", 20, 0), Insert("NP7250", "POLE 7-4", 40, 0), Text("MR.P001", "POLE 7-4", 23, 3));

        CommandRunner.Run(Doc, "KJTALIGNTEXT", "ALL", "");
        // The text lands at the pole's X, 2.5 below its insertion point.
        Assert.Equal(new Point3d(20, -2.5, 0), All<DBText>().Single().Position);
    }
}
