// Stand-in for AutoCAD's API (Autodesk.AutoCAD.ApplicationServices[.Core].Application): documents, system variables, windows.
using System.Windows;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    /// <summary>The running host: its documents, system variables, events and windows.</summary>
    public static class Application
    {
        // The system variables the plug-in reads and writes, with the values a fresh session has.
        private static readonly Dictionary<string, object> Variables = new(StringComparer.OrdinalIgnoreCase)
        {
            ["RTDISPLAY"] = (short)1,
            ["CMDNAMES"] = "",
            ["TILEMODE"] = (short)1,
            ["CMDECHO"] = (short)1,
            ["NOMUTT"] = (short)0,
            ["BACKGROUNDPLOT"] = (short)2,
            ["COLORTHEME"] = (short)0,
            ["CLAYER"] = "0",
            ["BLOCKEDITLOCK"] = (short)0,
            ["PRODUCT"] = "AutoCAD",
            ["ACADVER"] = "25.0s",
            ["WSCURRENT"] = "Drafting & Annotation",
            ["IMAGEFRAME"] = (short)1,
        };

        public static DocumentCollection DocumentManager { get; } = new();

        public static Version Version { get; } = new(25, 0);

        // Made on each call: its WPF types load only where a window is asked for.
        public static HostWindow MainWindow => new();

        /// <summary>Raised when the host has nothing to do: here after each command.</summary>
        public static event EventHandler? Idle;

        public static event EventHandler<SystemVariableChangedEventArgs>? SystemVariableChanged;

        /// <summary>The value of a system variable; an unknown name throws as in the host.</summary>
        public static object GetSystemVariable(string name) =>
            Variables.TryGetValue(name, out var value) ? value : throw new Runtime.Exception(ErrorStatus.InvalidInput, name);

        public static void SetSystemVariable(string name, object value)
        {
            if (!Variables.TryGetValue(name, out var old)) throw new Runtime.Exception(ErrorStatus.InvalidInput, name);
            Variables[name] = value;
            if (!Equals(old, value)) SystemVariableChanged?.Invoke(null, new SystemVariableChangedEventArgs(name, true));
        }

        public static bool? ShowModalWindow(Window window) => window.ShowDialog();

        public static void ShowModelessWindow(Window window) => window.Show();

        public static void ShowAlertDialog(string message) => StandInHost.Output.Write("\n" + message);

        internal static void RaiseIdle() => Idle?.Invoke(null, EventArgs.Empty);
    }
}

namespace Autodesk.AutoCAD.ApplicationServices
{
    /// <summary>The host application, as AcMgd names it: the same members as <see cref="Core.Application"/>.</summary>
    public static class Application
    {
        public static DocumentCollection DocumentManager => Core.Application.DocumentManager;
        public static Version Version => Core.Application.Version;
        public static HostWindow MainWindow => Core.Application.MainWindow;

        public static event EventHandler? Idle
        {
            add => Core.Application.Idle += value;
            remove => Core.Application.Idle -= value;
        }

        public static event EventHandler<SystemVariableChangedEventArgs>? SystemVariableChanged
        {
            add => Core.Application.SystemVariableChanged += value;
            remove => Core.Application.SystemVariableChanged -= value;
        }

        public static object GetSystemVariable(string name) => Core.Application.GetSystemVariable(name);
        public static void SetSystemVariable(string name, object value) => Core.Application.SetSystemVariable(name, value);
        public static bool? ShowModalWindow(Window window) => Core.Application.ShowModalWindow(window);
        public static void ShowModelessWindow(Window window) => Core.Application.ShowModelessWindow(window);
        public static void ShowAlertDialog(string message) => Core.Application.ShowAlertDialog(message);
    }

    public class SystemVariableChangedEventArgs : EventArgs
    {
        public SystemVariableChangedEventArgs(string name, bool changed) => (Name, Changed) = (name, changed);

        public string Name { get; }
        public bool Changed { get; }
    }

    /// <summary>The host's main window, in device-independent units. There is none here: it reads as empty.</summary>
    public sealed class HostWindow
    {
        public Point DeviceIndependentLocation { get; set; }
        public Size DeviceIndependentSize { get; set; }
    }
}
