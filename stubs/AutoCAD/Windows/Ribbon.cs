// Stand-in for AutoCAD's API (AdWindows, Autodesk.Windows): plain ribbon holders; the ribbon exists only inside acad.exe.
using System.Collections.ObjectModel;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace Autodesk.Windows;

public enum RibbonItemSize { Standard, Large }

public enum RibbonImageSize { Standard, Large }

public enum RibbonSplitButtonListStyle { List, Icon, Descriptive, Dropdown }

/// <summary>The application's ribbon and its events. There is no ribbon here: <see cref="Ribbon"/> stays null.</summary>
public static class ComponentManager
{
    public static RibbonControl? Ribbon => null;

    public static event EventHandler<RibbonItemEventArgs>? ItemInitialized { add { } remove { } }
}

public class RibbonItemEventArgs : EventArgs
{
    public RibbonItemEventArgs(RibbonItem? item) => Item = item;

    public RibbonItem? Item { get; }
}

public class RibbonPropertyChangedEventArgs : EventArgs
{
    public object? OldValue { get; init; }
    public object? NewValue { get; init; }
}

/// <summary>The ribbon: its tabs.</summary>
public class RibbonControl
{
    public ObservableCollection<RibbonTab> Tabs { get; } = new();

    public Dispatcher Dispatcher { get; } = Dispatcher.CurrentDispatcher;

    public RibbonTab? FindTab(string id) => Tabs.FirstOrDefault(t => t.Id == id);
}

public class RibbonTab
{
    public string? Title { get; set; }
    public string? Id { get; set; }
    public ObservableCollection<RibbonPanel> Panels { get; } = new();
}

public class RibbonPanel
{
    public RibbonPanelSource? Source { get; set; }
}

public class RibbonPanelSource
{
    public string? Title { get; set; }
    public ObservableCollection<RibbonItem> Items { get; } = new();
}

/// <summary>A ribbon item: text, images, tool tip.</summary>
public class RibbonItem
{
    public string? Id { get; set; }
    public string? Text { get; set; }
    public bool ShowText { get; set; }
    public bool ShowImage { get; set; }
    public ImageSource? Image { get; set; }
    public ImageSource? LargeImage { get; set; }
    public RibbonItemSize Size { get; set; }
    public double Width { get; set; }
    /// <summary>A text or a <see cref="RibbonToolTip"/>.</summary>
    public object? ToolTip { get; set; }
}

public class RibbonRowBreak : RibbonItem { }

public class RibbonPanelBreak : RibbonItem { }

/// <summary>A row panel: its items stacked in rows split by <see cref="RibbonRowBreak"/>.</summary>
public class RibbonRowPanel : RibbonItem
{
    public ObservableCollection<RibbonItem> Items { get; } = new();
}

public class RibbonCommandItem : RibbonItem
{
    public object? CommandParameter { get; set; }
    public ICommand? CommandHandler { get; set; }
}

public class RibbonButton : RibbonCommandItem
{
    public Orientation Orientation { get; set; }
}

/// <summary>A button with a list of buttons.</summary>
public class RibbonListButton : RibbonButton
{
    public ObservableCollection<RibbonItem> Items { get; } = new();

    private RibbonItem? _current;
    public RibbonItem? Current
    {
        get => _current;
        set
        {
            var old = _current;
            _current = value;
            CurrentChanged?.Invoke(this, new RibbonPropertyChangedEventArgs { OldValue = old, NewValue = value });
        }
    }

    public event EventHandler<RibbonPropertyChangedEventArgs>? CurrentChanged;
}

public class RibbonSplitButton : RibbonListButton
{
    public bool IsSplit { get; set; }
    public bool IsSynchronizedWithCurrentItem { get; set; }
    public RibbonImageSize ListImageSize { get; set; }
    public RibbonSplitButtonListStyle ListStyle { get; set; }
}

public class RibbonCombo : RibbonListButton { }

public class RibbonToolTip
{
    public string? Title { get; set; }
    public string? Command { get; set; }
    public object? Content { get; set; }
    /// <summary>What F1 opens while the tooltip shows.</summary>
    public Uri? HelpSource { get; set; }
}
