/*
 * Holds display rows for export warnings: single warnings with severity, text, an optional
 * location and object handles, and titled groups of them. Groups merge their rows' handles and
 * notify bindings when expanded.
 */
using JalteRo.Core.Export;
using JalteRo.Core.Text;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace JalteRo.Export;

public sealed class WarningRow
{
    public bool Severe { get; init; }
    public string Text { get; init; } = "";
    public XY? Location { get; init; }
    public List<string> Handles { get; init; } = new();
    /// <summary>
    /// Shows "zoom" only when the row has a location or at least one handle.
    /// </summary>
    public string ZoomText => Location is not null || Handles.Count > 0 ? "zoom" : "";
}

public sealed class WarningGroupRow : System.ComponentModel.INotifyPropertyChanged
{
    private bool _expanded;
    public bool Severe { get; init; }
    public string Title { get; init; } = "";
    public string CountText { get; init; } = "";
    public string Fix { get; init; } = "";
    public List<WarningRow> Rows { get; init; } = new();
    /// <summary>
    /// Recomputed on each access, so handles shared between rows count once.
    /// </summary>
    public List<string> AllHandles => Rows.SelectMany(r => r.Handles).Distinct().ToList();
    public string SelectAllText => L.T($"Zoom + select all {AllHandles.Count} object(s) of this group", $"Zoom + pilih semua {AllHandles.Count} objek kelompok ini");
    /// <summary>
    /// For example, two rows sharing one handle give a count of 1, so the button shows.
    /// </summary>
    public Visibility SelectAllVisibility => Rows.Count > 1 && AllHandles.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    public bool IsExpanded
    {
        get => _expanded;
        // Raises the change notification even when the value is unchanged.
        set { _expanded = value; PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IsExpanded))); }
    }
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
}
