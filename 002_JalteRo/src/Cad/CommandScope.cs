/*
 * Runs a command body against the active document after a license check, and reports cancellation
 * and failures on the editor instead of letting them escape. System variables changed through
 * SetVar are recorded on their first change and restored when the scope is disposed, after the
 * body has finished or thrown. Check lets prompt code turn a cancelled prompt into the
 * OperationCanceledException that Run reports as a cancellation.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using JalteRo.Core.Text;
using JalteRo.Licensing;

namespace JalteRo.Cad;

/// <summary>
/// Guard for a command: restores the AutoCAD system variables the command
/// changed when disposed, and aborts cleanly on cancellation.
/// </summary>
public sealed class CommandScope : IDisposable
{
    public Document Document { get; }
    public Editor Editor => Document.Editor;

    /// <summary>
    /// Holds the original value of each system variable changed through SetVar. Keys ignore case,
    /// so differently cased names share one entry.
    /// </summary>
    private readonly Dictionary<string, object> _saved = new(StringComparer.OrdinalIgnoreCase);

    private CommandScope(Document doc) => Document = doc;

    public static void Run(string name, Action<CommandScope> body)
    {
        Document? doc = Application.DocumentManager.MdiActiveDocument;
        // With no active document the command silently does nothing.
        if (doc is null) return;

        // Check the license before running the command.
        if (!LicenseHost.Allow(doc.Editor)) return;

        using CommandScope scope = new(doc);
        // The scope is disposed at the end of Run, so the message from a catch block is written
        // before the system variables are restored.
        try
        {
            body(scope);
        }
        catch (OperationCanceledException)
        {
            doc.Editor.WriteMessage(L.T($"\n{name} cancelled.", $"\n{name} dibatalkan."));
        }
        catch (Autodesk.AutoCAD.Runtime.Exception ex) when (ex.ErrorStatus == ErrorStatus.UserBreak)
        {
            doc.Editor.WriteMessage(L.T($"\n{name} cancelled.", $"\n{name} dibatalkan."));
        }
        catch (System.Exception ex)
        {
            // When a UI is present, only the message is shown. Otherwise the full exception text,
            // including the stack trace, is written.
            doc.Editor.WriteMessage(
                L.T($"\n{name} failed: {(PluginEntry.HasUi ? ex.Message : ex.ToString())}",
                   $"\n{name} gagal: {(PluginEntry.HasUi ? ex.Message : ex.ToString())}"));
        }
    }

    public void SetVar(string name, object value)
    {
        // Only the first value is saved. Calling SetVar repeatedly on the same name therefore
        // still restores the value from before the command.
        if (!_saved.ContainsKey(name)) _saved[name] = Application.GetSystemVariable(name);
        Application.SetSystemVariable(name, value);
    }

    public static void Check(PromptStatus status)
    {
        // Only Cancel throws. Other statuses such as Error or None are left for the caller to
        // handle.
        if (status == PromptStatus.Cancel) throw new OperationCanceledException();
    }

    public void Write(string message) => Editor.WriteMessage("\n" + message);

    public void Dispose()
    {
        foreach ((string name, object value) in _saved)
        {
            // Each variable is restored independently, so one failure does not stop the remaining
            // restores.
            try { Application.SetSystemVariable(name, value); }
            catch (System.Exception) { /* best effort */ }
        }
    }
}
