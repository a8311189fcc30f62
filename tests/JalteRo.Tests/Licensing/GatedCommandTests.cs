using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using JalteRo.Profiles;
using JalteRo.Tools;

namespace JalteRo.Tests.Licensing;

[Collection(CommandRunner.Collection)]
public class GatedCommandTests
{
    /// <summary>
    /// CONNECTPOINTS run from its [CommandMethod] on the active document, as AutoCAD starts it: the licence store
    /// (the user's app-data folder, as the plug-in reads it) holds no session here, so the gate refuses without the portal.
    /// </summary>
    [Fact]
    public void AGatedCommandRunFromItsStartRefusesAndDoesNothing()
    {
        Document doc = StandInHost.Open(null);
        TextWriter before = StandInHost.Output;
        var output = new StringWriter();
        try
        {
            StandInHost.Output = output;
            foreach (string line in new[] { "0,0", "10,0", "" }) StandInHost.Input.Enqueue(line);
            DraftingCommands.Connect();

            Assert.Contains("JALTERO can't be used: ", output.ToString());
            Assert.Equal(3, StandInHost.Input.Count);
            using var tr = doc.Database.TransactionManager.StartOpenCloseTransaction();
            Assert.Empty((BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(doc.Database), OpenMode.ForRead));
            Assert.Null(ProfileStore.ReadFromDrawing(doc.Database));
        }
        finally
        {
            StandInHost.Output = before;
            StandInHost.Input.Clear();
            StandInHost.Close(doc);
        }
    }
}
