using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using JalteRo.Cad;
using JalteRo.Core.Geo;
using JalteRo.Tests.Plugin;

namespace JalteRo.Tests.Drafting;

/// <summary>
/// KJTDENAHLOT, KJTFATAREA, KJTFATARROW and KJTAUTOARROW on ds-small.dxf: two DENAH road edges (y 399 and 393), poles
/// on the road, FAT VRZ-018.A01 on the last pole at (824120, 9755400), HP 01..03 at y 412 in a FAT AREA, ARROW lines.
/// What a command makes is erased first, then made again.
/// </summary>
[Collection(CommandRunner.Collection)]
public sealed class FatAreaDenahCommandTests : IDisposable
{
    private static readonly Point3d Fat = new(824120, 9755400, 0);
    private readonly Document _doc = DrawingTest.OpenData("ds-small.dxf");

    public void Dispose() => StandInHost.Close(_doc);

    /// <summary>The model-space entities of type T on the layer; those matching <paramref name="erase"/> are erased.</summary>
    private List<T> On<T>(string layer, Func<T, bool>? erase = null) where T : Entity
    {
        var all = DrawingTest.All<T>(_doc.Database).Where(e => e.Layer == layer).ToList();
        using Transaction tr = _doc.Database.TransactionManager.StartTransaction();
        foreach (T e in all.Where(erase ?? (_ => false))) tr.GetObject(e.ObjectId, OpenMode.ForWrite).Erase();
        tr.Commit();
        return all;
    }

    private static List<(double, double)> Ends(IEnumerable<Line> lines) => lines.Select(l => (l.EndPoint.X, l.EndPoint.Y)).OrderBy(e => e).ToList();

    [Fact]
    public void DenahLotDrawsALotPerHomepassAndARerunReplacesThemThenMovesThemToDenah()
    {
        Assert.Contains("9 lot line(s) on layer DENAH LOT (0 of an earlier run replaced): 3 homepass in rows along the roads", CommandRunner.Run(_doc, "KJTDENAHLOT", "", ""));
        // Three lots from the road edge at y 399 to 25 m deep, one around each homepass (x 105, 120, 135).
        Assert.Equal([100, 111, 114, 126, 129, 140], On<Line>("DENAH LOT").Where(l => l.StartPoint.X == l.EndPoint.X).Select(l => l.StartPoint.X - 824000).Order());
        Assert.All(On<Line>("DENAH LOT"), l => Assert.Subset(new HashSet<double> { 399, 424 }, new HashSet<double> { l.StartPoint.Y - 9755000, l.EndPoint.Y - 9755000 }));

        string said = CommandRunner.Run(_doc, "KJTDENAHLOT", "", "Yes");
        Assert.Contains("9 lot line(s) on layer DENAH LOT (9 of an earlier run replaced)", said);
        Assert.Contains("9 lot line(s) put on layer DENAH.", said);
        Assert.Empty(On<Line>("DENAH LOT"));
        Assert.Equal(9, On<Line>("DENAH").Count);   // not 18: the first run's lines were replaced
    }

    [Fact]
    public void DenahLotWithoutHomepassSaysNothingToDo()
    {
        On<DBText>("HOMEPASS", _ => true);
        Assert.Contains("Nothing to do: 2 DENAH polyline(s) (road edges on layer DENAH) and 0 HOMEPASS text(s) in the area.", CommandRunner.Run(_doc, "KJTDENAHLOT", ""));
        Assert.Empty(On<Line>("DENAH LOT"));
    }

    [Fact]
    public void FatAreaMakesAClosedAreaRoundTheFatsHomepasses()
    {
        On<Polyline>("FAT AREA", _ => true);
        Assert.Contains("1 FAT AREA(s) made for 1 FAT block(s), 0 old FAT AREA(s) replaced, 3 homepasses", CommandRunner.Run(_doc, "KJTFATAREA", ""));
        Polyline area = Assert.Single(On<Polyline>("FAT AREA"));
        Assert.True(area.Closed);
        var ring = Enumerable.Range(0, area.NumberOfVertices).Select(i => CadUtil.XY(area.GetPoint3dAt(i))).ToList();
        Assert.All(On<DBText>("HOMEPASS"), t => Assert.True(Planar.PointInPolygon(CadUtil.XY(CadUtil.TextPoint(t)), ring), t.TextString));
    }

    [Fact]
    public void FatArrowDrawsTheMissingArrowsFromTheFatOfTheAreasOneArrow()
    {
        // The FAT of an area is found from an ARROW already drawn: HP 02's stays.
        On<Line>("ARROW", l => l.EndPoint.X != Fat.X);
        Assert.Contains("2 ARROW line(s) drawn for 1 of 1 FAT AREA(s).", CommandRunner.Run(_doc, "KJTFATARROW", ""));
        Assert.All(On<Line>("ARROW"), l => Assert.Equal(Fat, l.StartPoint));
        Assert.Equal([(824105, 9755412), (824120, 9755412), (824135, 9755412)], Ends(On<Line>("ARROW")));
    }

    [Fact]
    public void AutoArrowDrawsStampedArrowsFromTheFatAndARedCircleWhereNoPoleReaches()
    {
        On<Line>("ARROW", _ => true);
        var far = new DBText { TextString = "HP 04", Layer = "HOMEPASS", Position = new Point3d(824400, 9755700, 0) };
        using (Transaction tr = _doc.Database.TransactionManager.StartTransaction())
        {
            CadUtil.ModelSpace(tr, _doc.Database, OpenMode.ForWrite).AppendEntity(far);
            tr.AddNewlyCreatedDBObject(far, true);
            tr.Commit();
        }

        string said = CommandRunner.Run(_doc, "KJTAUTOARROW", "", "", "");
        Assert.Contains("3 ARROW lines from 0 new FAT poles and 1 existing FATs (0 homepass skipped, 1 without an arrow", said);
        Assert.All(On<Line>("ARROW"), l => Assert.Equal(Fat, l.StartPoint));
        Assert.All(On<Line>("ARROW"), l => Assert.NotNull(l.GetXDataForApplication("ZALMEREL_AUTOARROW")));
        Assert.Equal([(824105, 9755412), (824120, 9755412), (824135, 9755412)], Ends(On<Line>("ARROW")));
        Circle red = Assert.Single(On<Circle>("ARROW"));
        Assert.Equal((far.Position, 1), (red.Center, (int)red.Color.ColorIndex));
    }
}
