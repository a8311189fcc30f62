// Stand-in for AutoCAD's API (Autodesk.AutoCAD.ApplicationServices): an open drawing, its lock and command events.
using System.IO;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

namespace Autodesk.AutoCAD.ApplicationServices;

/// <summary>An open drawing: its database, its command line (editor) and its command events.</summary>
public class Document
{
    internal Document(Database database, string? path)
    {
        Database = database;
        Name = path is null ? "Drawing1.dwg" : Path.GetFullPath(path);
        IsNamedDrawing = path is not null;
        Editor = new Editor(this);
        TransactionManager = new TransactionManager(database);
    }

    public Database Database { get; }
    public Editor Editor { get; }
    /// <summary>The drawing's full file name, or "Drawing1.dwg" for a new drawing.</summary>
    public string Name { get; }
    public bool IsNamedDrawing { get; }
    public bool IsDisposed { get; internal set; }
    public TransactionManager TransactionManager { get; }

    public event CommandEventHandler? CommandEnded;
    public event CommandEventHandler? CommandCancelled;
    public event CommandEventHandler? CommandFailed;
    /// <summary>Raised when a LISP expression ends; there is no LISP here.</summary>
    public event EventHandler? LispEnded { add { } remove { } }

    public DocumentLock LockDocument() => new();

    /// <summary>Queues the text as input that runs when the current command is done (see <see cref="StandInHost.Sent"/>).</summary>
    public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand)
    {
        var text = command.Replace("\u0003", "").Replace('\n', ' ').Replace('\r', ' ').Trim();
        if (text.Length > 0) StandInHost.Sent.Enqueue(text);
    }

    internal void RaiseEnded(string name) => CommandEnded?.Invoke(this, new CommandEventArgs(name));
    internal void RaiseCancelled(string name) => CommandCancelled?.Invoke(this, new CommandEventArgs(name));
    internal void RaiseFailed(string name) => CommandFailed?.Invoke(this, new CommandEventArgs(name));
}

public delegate void CommandEventHandler(object sender, CommandEventArgs e);

public class CommandEventArgs : EventArgs
{
    public CommandEventArgs(string globalCommandName) => GlobalCommandName = globalCommandName;

    public string GlobalCommandName { get; }
}

/// <summary>A document lock: nothing to lock here, one command runs at a time.</summary>
public sealed class DocumentLock : IDisposable
{
    public void Dispose() { }
}
