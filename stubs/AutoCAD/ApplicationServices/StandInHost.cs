// Stand-in for AutoCAD's API: not an AutoCAD class - the hooks through which a host program (stubs/AcadConsole) drives the stand-in.
using System.IO;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using CoreApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Autodesk.AutoCAD.ApplicationServices;

/// <summary>
/// How a host drives the stand-in, as AutoCAD's command line would:
/// <list type="bullet">
/// <item><see cref="Input"/>: the lines that prompts take, one input a line, in order. A blank line is Enter;
/// when no line is left a prompt returns Cancel.</item>
/// <item><see cref="Output"/>: the command line - prompts, the answers taken, and <c>Editor.WriteMessage</c>.</item>
/// <item><see cref="Sent"/>: text given to <c>Document.SendStringToExecute</c>; the host runs it (with
/// <see cref="Execute"/>) before its next line at command level.</item>
/// <item><see cref="Commands"/>: the plug-in's commands by name, filled by the host; <see cref="Execute"/> and
/// <c>Editor.Command</c> run them, and the host's own commands (AUDIT, PLINE, RECTANG, ZOOM) that the editor knows.</item>
/// </list>
/// </summary>
public static class StandInHost
{
    // Inputs given with the command being run (Editor.Command's arguments, a command line's words): taken first.
    private static readonly Queue<string> Front = new();

    public static Queue<string> Input { get; } = new();

    public static TextWriter Output { get; set; } = Console.Out;

    public static Queue<string> Sent { get; } = new();

    public static Dictionary<string, Action> Commands { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Opens a drawing (DXF), or a new one when <paramref name="path"/> is null, as the active document.</summary>
    public static Document Open(string? path)
    {
        var db = new Database(path is null, true);
        if (path is not null) db.ReadDwgFile(path, FileOpenMode.OpenForReadAndAllShare, true, "");
        var doc = new Document(db, path);
        CoreApp.DocumentManager.Add(doc);
        return doc;
    }

    /// <summary>Closes a document (raises DocumentToBeDestroyed).</summary>
    public static void Close(Document doc) => CoreApp.DocumentManager.Close(doc);

    /// <summary>
    /// Runs a command line at command level on the active document: its first word names the command (a leading
    /// '_' or '.' dropped), the other words are its first inputs. Prints "Unknown command" for an unknown name.
    /// Returns false when nothing ran.
    /// </summary>
    public static bool Execute(string line)
    {
        var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        Output.Write("\nCommand: " + line);
        return words.Length > 0 && Run(words[0], words.Skip(1), true);
    }

    /// <summary>The next input: the current command's own inputs first, then <see cref="Input"/>; null at the end.</summary>
    internal static string? Next()
    {
        if (Front.Count > 0)
        {
            var word = Front.Dequeue();
            if (word != "\\") return word; // else a pause: the input comes from the script
        }
        return Input.Count > 0 ? Input.Dequeue() : null;
    }

    /// <summary>Runs a command by name with its first inputs; CMDNAMES names it meanwhile. False when unknown.</summary>
    internal static bool Run(string name, IEnumerable<string> inputs, bool topLevel)
    {
        name = name.TrimStart('_', '.').ToUpperInvariant();
        var doc = CoreApp.DocumentManager.MdiActiveDocument;
        Action? body = Commands.TryGetValue(name, out var command) ? command
            : doc is not null && Editor.BuiltIn(name) is { } builtIn ? () => builtIn(doc.Editor) : null;
        if (body is null || doc is null)
        {
            Output.Write($"\nUnknown command \"{name}\".  Press F1 for help.");
            return false;
        }

        var outer = (string)CoreApp.GetSystemVariable("CMDNAMES");
        var saved = Front.ToArray();
        Front.Clear();
        foreach (var input in inputs) Front.Enqueue(input);
        CoreApp.SetSystemVariable("CMDNAMES", outer.Length == 0 ? name : outer + "'" + name);
        try
        {
            body();
            if (topLevel) doc.RaiseEnded(name);
        }
        catch (System.Exception ex) when (topLevel)
        {
            var cancel = ex is OperationCanceledException || ex is Runtime.Exception { ErrorStatus: ErrorStatus.UserBreak };
            Output.Write(cancel ? "\n*Cancel*" : $"\n; error: {ex.GetBaseException().Message}");
            if (cancel) doc.RaiseCancelled(name); else doc.RaiseFailed(name);
        }
        finally
        {
            CoreApp.SetSystemVariable("CMDNAMES", outer);
            Front.Clear();
            foreach (var input in saved) Front.Enqueue(input);
            if (topLevel) CoreApp.RaiseIdle();
        }
        return true;
    }
}
