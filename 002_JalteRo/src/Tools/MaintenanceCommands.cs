/*
 * Dash-prefixed AutoCAD commands for maintenance work: building or extending a block library
 * drawing, writing a blank KOP into a library, and reporting the KOP block on a layout. Each
 * command runs inside CommandScope.Run, prompts at the command line, and passes every prompt's
 * status to CommandScope.Check before using the reply.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using JalteRo.Cad;
using JalteRo.Core.Text;
using JalteRo.Profiles;

namespace JalteRo.Tools;

public class MaintenanceCommands
{
    [CommandMethod("-KJTMAKEBLOCKLIB", CommandFlags.Modal)]
    public static void MakeBlockLibrary()
    {
        CommandScope.Run("-KJTMAKEBLOCKLIB", scope =>
        {
            var outputReply = scope.Editor.GetString(new PromptStringOptions("\nOutput DWG") { AllowSpaces = true });
            CommandScope.Check(outputReply.Status);
            var p = ToolProfile.Obritec();
            // The Obritec profile's named blocks, the fixed "NP9 NEW" and the existing pole
            // blocks, with exact duplicate names removed.
            var blocks = new[] { p.NewPoleBlock, p.PoleBlock, p.FatBlock, p.FdtBlock, p.FatInfoBlock, p.FdtInfoBlock, "NP9 NEW" }
                .Concat(p.ExistingPoleBlockList).Distinct().ToList();
            var count = ZalmerelBlockLibrary.Build(scope.Document.Database, blocks, outputReply.StringResult);
            scope.Write($"-KJTMAKEBLOCKLIB: {count} block definition(s) -> {outputReply.StringResult}");
        });
    }

    [CommandMethod("-KJTADDBLOCKLIB", CommandFlags.Modal)]
    public static void AddToBlockLibrary()
    {
        CommandScope.Run("-KJTADDBLOCKLIB", scope =>
        {
            var namesReply = scope.Editor.GetString(new PromptStringOptions("\nBlock names (comma separated)") { AllowSpaces = true });
            CommandScope.Check(namesReply.Status);
            var libraryReply = scope.Editor.GetString(new PromptStringOptions("\nLibrary DWG") { AllowSpaces = true });
            CommandScope.Check(libraryReply.Status);
            // Splits on commas, trims each part and drops empty ones; for example, "A, ,B" gives A
            // and B.
            var names = namesReply.StringResult.Split(',').Select(n => n.Trim()).Where(n => n.Length > 0).ToList();
            // Quotes around the library path are stripped after trimming.
            var count = ZalmerelBlockLibrary.Add(scope.Document.Database, names, libraryReply.StringResult.Trim().Trim('"'));
            // Reports how many of the requested names Add counted.
            scope.Write($"-KJTADDBLOCKLIB: {count} of {names.Count} block definition(s) -> {libraryReply.StringResult.Trim()}");
        });
    }

    [CommandMethod("-KJTMAKEKOPBLANK", CommandFlags.Modal)]
    public static void MakeKopBlank()
    {
        CommandScope.Run("-KJTMAKEKOPBLANK", scope =>
        {
            var layoutReply = scope.Editor.GetString(new PromptStringOptions("\nLayout <FDT 1>") { AllowSpaces = true });
            CommandScope.Check(layoutReply.Status);
            var libraryReply = scope.Editor.GetString(new PromptStringOptions("\nLibrary DWG") { AllowSpaces = true });
            CommandScope.Check(libraryReply.Status);
            // An empty or blank reply falls back to "FDT 1", the default shown in the prompt.
            var layout = layoutReply.StringResult.Trim().Length > 0 ? layoutReply.StringResult.Trim() : "FDT 1";
            var db = scope.Document.Database;
            scope.Write("-KJTMAKEKOPBLANK " + KopStyles.BuildBlank(db, layout, ProfileStore.ForCommand(db), libraryReply.StringResult.Trim().Trim('"')));
        });
    }

    [CommandMethod("-KJTKOPINFO", CommandFlags.Modal)]
    public static void KopInfo()
    {
        CommandScope.Run("-KJTKOPINFO", scope =>
        {
            var layoutReply = scope.Editor.GetString(new PromptStringOptions("\nLayout <FDT 1>") { AllowSpaces = true });
            CommandScope.Check(layoutReply.Status);
            var layout = layoutReply.StringResult.Trim().Length > 0 ? layoutReply.StringResult.Trim() : "FDT 1";
            var db = scope.Document.Database;
            var p = ProfileStore.ForCommand(db);
            // An open-close transaction used for reads only; it is not committed and is disposed
            // when the lambda ends.
            using var tr = db.TransactionManager.StartOpenCloseTransaction();
            // Stops with a message when Space finds no layout by that name.
            if (SummaryLayout.Space(tr, db, layout) is not { } space) { scope.Write($"No layout \"{layout}\"."); return; }
            var br = KopLayout.FindKop(tr, space, p, OpenMode.ForRead);
            if (br is null) { scope.Write($"No KOP block ({p.KopBlock}) on layout \"{layout}\"."); return; }
            // Position is written with up to two decimals, and the X scale with up to three.
            scope.Write($"KOP {KopLayout.BlockName(tr, br)} at {br.Position.X:0.##},{br.Position.Y:0.##} scale {br.ScaleFactors.X:0.###}");
            // Lists each paper-space item that VendorPaperItems returns for this KOP, with its
            // extents to one decimal.
            foreach (var (_, name, e) in KopLayout.VendorPaperItems(tr, space, br, p))
                scope.Write($"  paper: {name}  {e.MinPoint.X:0.#},{e.MinPoint.Y:0.#} - {e.MaxPoint.X:0.#},{e.MaxPoint.Y:0.#}");
            // Lists the items inside the KOP's block definition in the same form.
            foreach (var (_, name, e) in KopLayout.VendorBlockItems(tr, br.BlockTableRecord))
                scope.Write($"  block: {name}  {e.MinPoint.X:0.#},{e.MinPoint.Y:0.#} - {e.MaxPoint.X:0.#},{e.MaxPoint.Y:0.#}");
        });
    }
}
