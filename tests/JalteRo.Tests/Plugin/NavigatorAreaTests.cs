using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using JalteRo.Cad;
using JalteRo.Core.Export;

namespace JalteRo.Tests.Plugin;

/// <summary>KJTNAVAREA's three answers (AskArea), each stored in the drawing, and the commands that read it back.</summary>
[Collection(CommandRunner.Collection)]
public class NavigatorAreaTests
{
    // The closed square of square.dxf.
    private static readonly XY[] Square = [new(702000, 9317000), new(702200, 9317000), new(702200, 9317200), new(702000, 9317200)];

    [Theory]
    [InlineData("B", "702100,9317000")]
    [InlineData("D", "702000,9317000", "702200,9317000", "702200,9317200", "702000,9317200", "")]
    [InlineData("W")]
    public void KjtNavAreaStoresTheAnswer(params string[] input)
    {
        Document doc = DrawingTest.OpenData("square.dxf");
        try
        {
            Database db = doc.Database;

            CommandRunner.Run(doc, "KJTNAVAREA", input);
            Assert.Equal(input[0] == "W" ? [] : Square, SiteStore.ReadArea(db));

            // The stored area is used without asking for it again (the drawing's coordinate system spares its own prompt).
            string said = CommandRunner.Run(doc, "KJTSUMMARYUPDATE");
            Assert.Contains("(KJTNAVAREA changes it)", said);
            Assert.DoesNotContain("[Boundary/Draw polygon/Whole drawing]", said);
        }
        finally { StandInHost.Close(doc); }
    }
}
