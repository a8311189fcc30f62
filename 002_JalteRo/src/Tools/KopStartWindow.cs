using System.Collections.Generic;
using System.Windows;
using JalteRo.Ui;

namespace JalteRo.Tools;

/// <summary>
/// Make a new KOP: pick a base to open in the Block Editor.
/// </summary>
public partial class KopStartWindow : Window
{
    /// <summary>The KOP to start from, null until one is opened.</summary>
    public string? StartFrom { get; private set; }

    /// <summary>
    /// The parameterless constructor opens with an empty list and nothing to open.
    /// </summary>
    public KopStartWindow() : this(new List<KopItem>(), null) { }

    public KopStartWindow(List<KopItem> items, string? select)
    {
        UiTheme.Apply(this);
        InitializeComponent();
        // Tools are hidden before loading, so the picker's Update runs already in pick-only form.
        Picker.PickOnly = true;
        Picker.Load(items, select);
    }

    private void OnOpen(object sender, RoutedEventArgs e)
    {
        var item = Picker.Selected;
        // Nothing selected means the window stays open.
        if (item == null) return;
        StartFrom = item.Name;
        DialogResult = true;
    }
}
