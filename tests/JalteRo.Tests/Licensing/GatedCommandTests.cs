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
        try
        {
            string said = CommandRunner.Capture(() =>
            {
                DraftingCommands.Connect();
                // No prompt took an answer (checked before Capture drops what is left).
                Assert.Equal(3, StandInHost.Input.Count);
            }, "0,0", "10,0", "");

            Assert.Contains("JALTERO can't be used: ", said);
            using var tr = doc.Database.TransactionManager.StartOpenCloseTransaction();
            Assert.Empty((BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(doc.Database), OpenMode.ForRead));
            Assert.Null(ProfileStore.ReadFromDrawing(doc.Database));
        }
        finally { StandInHost.Close(doc); }
    }
}
