using Autodesk.AutoCAD.ApplicationServices;
using ClosedXML.Excel;
using JalteRo.Settings;
using JalteRo.Tests.Resources;

namespace JalteRo.Tests.Hpdb;

[Collection(CommandRunner.Collection)]
public class MancoreCommandTests
{
    [Fact]
    public void MancoreWritesTheWorkbookAndASecondRunLeavesItsCellsAsTheyAre()
    {
        using var drawings = new ResourceCommandTests();
        Document doc = drawings.DsSmall();
        string book = Path.Combine(Path.GetDirectoryName(doc.Name)!, "MANCORE.xlsx");
        string settings = Path.Combine(ToolSettings.AppDataFolder, "tools.json");
        string? saved = File.Exists(settings) ? File.ReadAllText(settings) : null;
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
            // The command remembers the workbook in the user's settings: they are put back as they were.
            ToolSettings.Current.HpdbValues = values;
            if (saved is null) File.Delete(settings); else File.WriteAllText(settings, saved);
        }
    }

    private static Dictionary<string, string> Cells(string book)
    {
        using var wb = new XLWorkbook(book);
        return wb.Worksheets.SelectMany(w => w.CellsUsed().Select(c => (w.Name + "!" + c.Address, c.GetFormattedString())))
            .ToDictionary(c => c.Item1, c => c.Item2);
    }
}
