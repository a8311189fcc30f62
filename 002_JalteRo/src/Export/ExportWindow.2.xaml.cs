using System.Windows;
using System.Windows.Controls;
using Autodesk.AutoCAD.ApplicationServices;
using JalteRo.Core.Export;
using JalteRo.Core.Text;

namespace JalteRo.Export;

/// <summary>Opens the export dialogue and hands its edits back. Keeps the last run so a settings or
/// map change can simply collect again.</summary>
public static class ExportWindowHost
{
    static ExportWindow? _window;
    static ExportRun? _last;

    public static ExportRun? Last
    {
        get => _last;
        internal set => _last = value;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static void Show(ExportRun run)
    {
        // Stored before either branch so Rescan and IsFor always see the run that was shown most
        // recently.
        _last = run;
        // Modeless, so the Editor stays free while the dialogue is open.
        if (_window == null || !_window.IsLoaded)
        {
            _window = new ExportWindow();
            // Clearing the field on close makes the next Show build a new window, because a closed
            // WPF window cannot be shown again.
            _window.Closed += (_, _) => _window = null;
            _window.Load(run);
            Autodesk.AutoCAD.ApplicationServices.Application.ShowModelessWindow(_window);
        }
        else
        {
            _window.Load(run);
            _window.Activate();
        }
    }

    /// <summary>Collects the drawing again for the last run - used after a settings or map change.</summary>
    public static void Rescan()
    {
        var doc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
        if (doc == null || _last == null) return;
        // The two Ctrl+C characters cancel any active command, and the trailing space submits the
        // rescan command. It runs from the command queue after this method returns.
        doc.SendStringToExecute("\x03\x03_KJTEXPORTRESCAN ", true, false, false);
    }

    public static bool IsFor(ExportMode mode) => _last?.Mode == mode;
}
