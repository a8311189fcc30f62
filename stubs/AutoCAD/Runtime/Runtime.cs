// Stand-in for AutoCAD's API (Autodesk.AutoCAD.Runtime): commands, the extension entry point, errors, progress.
namespace Autodesk.AutoCAD.Runtime;

/// <summary>How a command may be run.</summary>
[Flags]
public enum CommandFlags
{
    Modal = 0,
    UsePickSet = 2,
    Redraw = 4,
    NoHistory = 8,
}

/// <summary>Marks a method as a command of the host.</summary>
[AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
public sealed class CommandMethodAttribute : Attribute
{
    public CommandMethodAttribute(string globalName) : this(globalName, CommandFlags.Modal) { }
    public CommandMethodAttribute(string globalName, CommandFlags flags) { GlobalName = globalName; Flags = flags; }
    public string GlobalName { get; }
    public CommandFlags Flags { get; }
}

/// <summary>The plug-in's entry point: created and initialized when the host loads the assembly.</summary>
public interface IExtensionApplication
{
    void Initialize();
    void Terminate();
}

/// <summary>Error codes carried by <see cref="Exception"/>.</summary>
public enum ErrorStatus
{
    OK = 0,
    InvalidInput,
    NullObjectId,
    UnknownHandle,
    WasErased,
    KeyNotFound,
    DuplicateRecordName,
    NotApplicable,
    InvalidExtents,
    FilerError,
    UserBreak,
}

/// <summary>An error of the host.</summary>
public class Exception : System.Exception
{
    public Exception() : this(ErrorStatus.OK) { }
    public Exception(ErrorStatus status) : this(status, status.ToString()) { }
    public Exception(ErrorStatus status, string message) : base(message) => ErrorStatus = status;
    public ErrorStatus ErrorStatus { get; }
}

/// <summary>A progress bar on the status line: nothing is shown here.</summary>
public sealed class ProgressMeter : IDisposable
{
    public void Start(string displayString) { }
    public void SetLimit(int max) { }
    public void MeterProgress() { }
    public void Stop() { }
    public void Dispose() { }
}
