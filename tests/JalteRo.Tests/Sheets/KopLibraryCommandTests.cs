using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using JalteRo.Cad;
using JalteRo.Tests.Plugin;

namespace JalteRo.Tests.Sheets;

/// <summary>
/// The library commands: -KJTKOPSTYLE (the user's KOP library), -KJTMAKEBLOCKLIB / -KJTADDBLOCKLIB (a block
/// library drawing from the drawing's blocks) and -KJTMAKEKOPBLANK (a KOP BLANK library from a sheet).
/// </summary>
[Collection(CommandRunner.Collection)]
public class KopLibraryCommandTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("kjt-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>The block definitions (layouts left out) of a library drawing, with their entity counts.</summary>
    private static Dictionary<string, int> Blocks(string dwg)
    {
        using Database lib = new(false, true);
        lib.ReadDwgFile(dwg, FileOpenMode.OpenForReadAndAllShare, true, "");
        using Transaction tr = lib.TransactionManager.StartOpenCloseTransaction();
        return ((BlockTable)tr.GetObject(lib.BlockTableId, OpenMode.ForRead)).Cast<ObjectId>()
            .Select(id => (BlockTableRecord)tr.GetObject(id, OpenMode.ForRead)).Where(b => !b.IsLayout)
            .ToDictionary(b => b.Name, b => b.Cast<ObjectId>().Count());
    }

    [Fact]
    public void KopStyleNewRenameDeleteLeaveTheUserLibraryAsItWas()
    {
        // The user's library (KopStyles.dwg under the app-data folder, which the code fixes): put back after.
        string lib = KopStyles.UserLibrary;
        byte[]? kept = File.Exists(lib) ? File.ReadAllBytes(lib) : null;
        bool folder = Directory.Exists(KopStyles.Folder);
        List<string> before = KopStyles.All().Select(s => s.Name).ToList();
        Document doc = StandInHost.Open(null);
        try
        {
            // New from BLANK (Enter): no Block Editor here, so it is saved straight to the library.
            Assert.Contains("KOP MINE saved", CommandRunner.Run(doc, "-KJTKOPSTYLE", "New", "MINE", ""));
            Assert.Equal([.. before, "MINE"], KopStyles.All().Select(s => s.Name));

            Assert.Contains("KOP MINE renamed to OURS.", CommandRunner.Run(doc, "-KJTKOPSTYLE", "Rename", "MINE", "OURS"));
            Assert.Equal([.. before, "OURS"], KopStyles.All().Select(s => s.Name));
            Assert.True(KopStyles.HasBlock(doc.Database, "OURS"));

            Assert.Contains("KOP OURS deleted.", CommandRunner.Run(doc, "-KJTKOPSTYLE", "Delete", "OURS"));
            Assert.Equal(before, KopStyles.All().Select(s => s.Name));
            Assert.Contains("A built-in KOP can't be deleted.", CommandRunner.Run(doc, "-KJTKOPSTYLE", "Delete", "BLANK"));
        }
        finally
        {
            StandInHost.Close(doc);
            if (kept is not null) File.WriteAllBytes(lib, kept);
            else if (folder) File.Delete(lib);
            else Directory.Delete(KopStyles.Folder, true);
        }
    }

    [Fact]
    public void MakeBlockLibWritesTheProfilesBlocksAndAddBlockLibAddsOne()
    {
        Document doc = DrawingTest.OpenData("ds-small.dxf");
        string lib = Path.Combine(_dir, "blocks.dwg");
        try
        {
            Assert.Contains("3 block definition(s)", CommandRunner.Run(doc, "-KJTMAKEBLOCKLIB", lib));
            Assert.Equal(["FAT NEW", "FDT", "NP7250"], Blocks(lib).Keys.Order());

            // SLACK is not one of the profile's blocks; NOPE is in no drawing.
            ZalmerelBlockLibrary.Ensure(doc.Database, ["SLACK"]);
            Assert.Contains("1 of 2 block definition(s)", CommandRunner.Run(doc, "-KJTADDBLOCKLIB", "SLACK, NOPE", $"\"{lib}\""));
            Assert.Equal(["FAT NEW", "FDT", "NP7250", "SLACK"], Blocks(lib).Keys.Order());
        }
        finally { StandInHost.Close(doc); }
    }

    [Fact]
    public void MakeKopBlankWritesTheSheetsKopAsKopBlank()
    {
        Document doc = SummaryKopTests.SmallWithSheet();
        string lib = Path.Combine(_dir, "blank.dwg");
        try
        {
            Assert.Contains("0 logo / company item(s)", CommandRunner.Run(doc, "-KJTMAKEKOPBLANK", "FDT 18", lib));
            int kop;
            using (Transaction tr = doc.Database.TransactionManager.StartOpenCloseTransaction())
                kop = ((BlockTableRecord)tr.GetObject(((BlockTable)tr.GetObject(doc.Database.BlockTableId, OpenMode.ForRead))["KOP BLANK"], OpenMode.ForRead)).Cast<ObjectId>().Count();
            Assert.Equal(kop, Blocks(lib)["KOP BLANK"]);
        }
        finally { StandInHost.Close(doc); }
    }
}
