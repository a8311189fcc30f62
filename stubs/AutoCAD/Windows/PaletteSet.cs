// Stand-in for AutoCAD's API (AcMgd, Autodesk.AutoCAD.Windows): a plain holder; palettes show only inside acad.exe.
namespace Autodesk.AutoCAD.Windows;

/// <summary>Which parts of its frame a palette set shows.</summary>
[Flags]
public enum PaletteSetStyles
{
    ShowPropertiesMenu = 2,
    ShowAutoHideButton = 4,
    ShowCloseButton = 8,
}

/// <summary>Edges a palette set may dock to.</summary>
[Flags]
public enum DockSides
{
    None = 0,
    Top = 0x1000,
    Left = 0x1001,
    Right = 0x1002,
    Bottom = 0x1003,
}

/// <summary>What happened to a palette set.</summary>
public enum StateEventIndex { Show = 0, Hide = 1 }

/// <summary>Arguments of <see cref="PaletteSet.StateChanged"/>.</summary>
public class PaletteSetStateEventArgs : EventArgs
{
    public PaletteSetStateEventArgs(StateEventIndex newState) => NewState = newState;

    public StateEventIndex NewState { get; }
}

/// <summary>A dockable window of palettes. Holds its settings only.</summary>
public class PaletteSet
{
    private readonly List<(string Name, System.Windows.Media.Visual Control)> _visuals = new();

    public PaletteSet(string name, string command, Guid id) => (Name, Command, Id) = (name, command, id);

    public string Name { get; set; }
    public string Command { get; }
    public Guid Id { get; }
    public PaletteSetStyles Style { get; set; }
    public System.Drawing.Size MinimumSize { get; set; }
    public DockSides DockEnabled { get; set; }
    public DockSides Dock { get; set; }

    private bool _visible;
    public bool Visible
    {
        get => _visible;
        set
        {
            if (_visible == value) return;
            _visible = value;
            StateChanged?.Invoke(this, new PaletteSetStateEventArgs(value ? StateEventIndex.Show : StateEventIndex.Hide));
        }
    }

    public event EventHandler<PaletteSetStateEventArgs>? StateChanged;

    public void AddVisual(string name, System.Windows.Media.Visual control) => _visuals.Add((name, control));
}
