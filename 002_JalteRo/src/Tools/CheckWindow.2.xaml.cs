/*
 * Runs the KJTCHECK drawing check: it takes the active drawing's database, a profile and a user
 * selection (a pre-picked set is accepted), runs the check engine and writes error and warning
 * totals to the command line. When a UI is available the results go to one shared modeless window
 * that is reused across runs; otherwise each item is printed as a line.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using JalteRo.Cad;
using JalteRo.Core.Text;
using JalteRo.Export;
using JalteRo.Profiles;

namespace JalteRo.Tools;

public class CheckCommands
{
    /// <summary>
    /// Shared between runs so repeated checks refresh one window; the Closed handler resets it to
    /// null, so the next run builds a new window.
    /// </summary>
    private static CheckWindow? _window;

    [CommandMethod("KJTCHECK", CommandFlags.UsePickSet)]
    public static void Check() => CommandScope.Run("Check drawing", scope =>
    {
        var db = scope.Document.Database;
        var profile = ProfileStore.ForCommand(db);
        var selection = ExportService.PromptSelection(scope.Editor, L.T("the drawing check", "cek drawing"));
        var items = CheckEngine.Run(db, profile, selection);
        scope.Write(L.T($"Check: {items.Count(i => i.Severity == Severity.Error)} error(s), {items.Count(i => i.Severity == Severity.Warning)} warning(s).", $"Cek: {items.Count(i => i.Severity == Severity.Error)} error, {items.Count(i => i.Severity == Severity.Warning)} peringatan."));
        if (PluginEntry.HasUi) Show(scope.Document.Name, items);
        else foreach (var item in items) scope.Write($"[{item.Severity}] {item.Category}: {item.Message}");
    });

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void Show(string drawing, List<CheckItem> items)
    {
        // A window that was closed or never loaded is replaced; a live one only gets new data and
        // is brought to the front.
        if (_window is null || !_window.IsLoaded)
        {
            _window = new CheckWindow();
            _window.Closed += (_, _) => _window = null;
            // Data is loaded before the window is shown, so it first appears already filled.
            _window.Load(drawing, items);
            Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModelessWindow(_window);
        }
        else { _window.Load(drawing, items); _window.Activate(); }
    }
}
