using Autodesk.AutoCAD.ApplicationServices;
using ClosedXML.Excel;
using JalteRo.Settings;
using JalteRo.Tests.Plugin;

namespace JalteRo.Tests.Hpdb;

[Collection(CommandRunner.Collection)]
public sealed class MancoreCommandTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("mancore").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void MancoreWritesTheWorkbookAndASecondRunLeavesItsCellsAsTheyAre()
    {
        Document doc = DrawingTest.DsSmall(_dir);
        string book = Path.Combine(_dir, "MANCORE.xlsx");
        // The command remembers the workbook in the user's settings: they are put back as they were.
        using var kept = new KeptFile(Path.Combine(ToolSettings.AppDataFolder, "tools.json"));
        var values = new Dictionary<string, string>(ToolSettings.Current.HpdbValues);
        try
        {
            // The whole model space, the workbook, its new sheet (144 cores), Enter for the SF cable name and first core.
            string first = CommandRunner.Run(doc, "KJTMANCORE", "", book, "FEEDER - 144", "", "", "");
            var cells = Cells(book);
            Assert.Contains("Mancore: 13 cell(s) written", first);
            Assert.Contains(cells.Values, v => v.Contains("VRZ-018"));

            // The same answers on the sheet that now exists.
            Assert.Contains("[existing: FEEDER - 144]", CommandRunner.Run(doc, "KJTMANCORE", "", book, "FEEDER - 144", "", ""));
            Assert.Equal(cells, Cells(book));
        }
        finally
        {
            StandInHost.Close(doc);
            ToolSettings.Current.HpdbValues = values;
        }
    }

    private static Dictionary<string, string> Cells(string book)
    {
        using var wb = new XLWorkbook(book);
        return wb.Worksheets.SelectMany(w => w.CellsUsed().Select(c => (w.Name + "!" + c.Address, c.GetFormattedString())))
            .ToDictionary(c => c.Item1, c => c.Item2);
    }
}
