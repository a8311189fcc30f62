using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace JalteRo.Tests.Plugin;

[Collection(CommandRunner.Collection)]
public class DraftingCommandTests : DrawingTest
{
    [Fact]
    public void TlenTotalsTheCurvesPerLayerAndSkipsTexts()
    {
        // Layer A totals 10 + 2 = 12 and layer B is the 3-4-5 diagonal, 5, giving 17 over three
        // curves; the text is left out.
        Add(new Line(new Point3d(0, 0, 0), new Point3d(10, 0, 0)) { Layer = "A" },
            new Line(new Point3d(0, 5, 0), new Point3d(0, 7, 0)) { Layer = "A" },
            new Line(new Point3d(0, 0, 0), new Point3d(3, 4, 0)) { Layer = "B" },
            new DBText { TextString = "not a curve", Layer = "B" });

        string said = CommandRunner.Run(Doc, "TLEN", "ALL", "");
        Assert.Contains("Total length of 3 object(s): 17", said);
        Assert.Contains("  A: 12 (2 object(s))", said);
        Assert.Contains("  B: 5 (1 object(s))", said);
    }

    [Fact]
    public void ConnectPointsDrawsArrowLinesFromTheFatBlockToPickedTextsAndPoints()
    {
        Add(Insert("FAT NEW", "FAT", 0, 0), Text("HP 1", "HOMEPASS", 30, 10), Text("HP 2", "HOMEPASS", 40, 10));

        // The answers give the FAT at 0,0, a window around both homepass texts, Enter, one picked
        // point, then Enter. That makes three lines from the FAT insertion point.
        string said = CommandRunner.Run(Doc, "CONNECTPOINTS", "F", "0,0", "T", "W 25,5 60,20", "", "0,-20", "");
        Assert.Contains("3 line(s) drawn on layer ARROW.", said);
        Assert.Equal([(0, 0, 30, 10), (0, 0, 40, 10), (0, 0, 0, -20)],
            All<Line>().Where(l => l.Layer == "ARROW").Select(l => (l.StartPoint.X, l.StartPoint.Y, l.EndPoint.X, l.EndPoint.Y)));
    }

    [Fact]
    public void PdimAddsAnAlignedDimensionPerStraightSegmentAndAnArcDimensionPerArc()
    {
        Polyline route = Pline("FO 24 CORE", false, 0, 0, 10, 10);
        route.AddVertexAt(1, new Point2d(10, 0), 1, 0, 0);   // then a half circle round (10,5), through (15,5)
        Add(route);

        // One pick on the straight segment dimensions the whole polyline.
        Assert.Contains("2 dimension(s) added.", CommandRunner.Run(Doc, "PDIM", "5,0", ""));
        // One text height (DIMTXT 2.5 at DIMSCALE 1) off the segment, outside the arc.
        Assert.Equal((new Point3d(0, 0, 0), new Point3d(10, 2.5, 0)), Box(All<AlignedDimension>().Single()));
        // The arc reaches x = 15, and one text height of 2.5 outside gives 17.5.
        Assert.Equal((new Point3d(10, 0, 0), new Point3d(17.5, 10, 0)), Box(All<ArcDimension>().Single()));
    }

    [Fact]
    public void SibSelectsTheTextsInsideClosedBoundariesOnTheBoundaryLayer()
    {
        // "in" lies inside the square and "in circle" lies 1.4 from the circle's centre. "other
        // layer" is inside the square but on HOMEPASS, and "out" is beyond both boundaries.
        Add(Pline("FAT AREA", true, 0, 0, 10, 0, 10, 10, 0, 10), new Circle(new Point3d(30, 5, 0), Vector3d.ZAxis, 5) { Layer = "FAT AREA" },
            Text("in", "FAT AREA", 5, 5), Text("in circle", "FAT AREA", 29, 4), Text("other layer", "HOMEPASS", 6, 6), Text("out", "FAT AREA", 50, 5));

        string said = CommandRunner.Run(Doc, "SIB", "ALL", "", "B");
        Assert.Contains("Selected 2 TEXT/MTEXT object(s) inside 2 boundaries", said);
        // The result is left as the implied selection.
        Assert.Equal(All<DBText>().Where(t => t.TextString.StartsWith("in")).Select(t => t.ObjectId), Doc.Editor.SelectImplied().Value.GetObjectIds());
    }

    private static (Point3d, Point3d) Box(Entity e) => (e.GeometricExtents.MinPoint, e.GeometricExtents.MaxPoint);
}
