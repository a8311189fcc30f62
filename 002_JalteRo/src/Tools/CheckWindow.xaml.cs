/*
 * Shows check results in a grid sorted by severity, which chip buttons filter through the list's
 * default collection view. Load must run first: it sets the item list, the drawing name used for
 * zooming and export, and the command that Rerun sends. Rows zoom the drawing to an item's
 * location by double-click, Enter or a button. Export writes every item to CSV, whatever the
 * current filter.
 */
using Autodesk.AutoCAD.ApplicationServices.Core;
using JalteRo.Core.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using JalteRo.Ui;
using JalteRo.Cad;
using Autodesk.AutoCAD.Runtime;
using JalteRo.Profiles;
using JalteRo.Export;
using System.IO;
using System.Globalization;
using JalteRo.Core.Export;
using System.Text;
using Microsoft.Win32;

namespace JalteRo.Tools;

/// <summary>Check window: severity filter chips, click-to-zoom rows, CSV export.</summary>
public partial class CheckWindow : Window
{
    /// <summary>
    /// The default view is looked up from this same list in both Load and OnFilter, so they always
    /// act on one view.
    /// </summary>
    private List<CheckItem> _items = [];
    /// <summary>
    /// Null means no filter, which is the All chip.
    /// </summary>
    private Severity? _filter;
    /// <summary>
    /// Full document name passed to Load; ZoomTo compares it with the active document, and export
    /// takes its folder and base name from it.
    /// </summary>
    private string _drawing = "";
    /// <summary>
    /// Command sent by OnRerun; callers other than KJTCHECK can pass their own.
    /// </summary>
    private string _rerun = "KJTCHECK";

    public CheckWindow()
    {
        UiTheme.Apply(this);
        InitializeComponent();
    }

    public void Load(string drawing, List<CheckItem> items, string? title = null, string rerun = "KJTCHECK")
    {
        title ??= L.T("Check drawing", "Cek drawing");
        _drawing = drawing;
        _rerun = rerun;
        Title = $"JALTERO - {title}";
        // Sorts by the Severity enum's underlying value; the sort is stable, so items of equal
        // severity keep the engine's order.
        _items = items.OrderBy(i => i.Severity).ToList();
        var view = CollectionViewSource.GetDefaultView(_items);
        // The predicate reads _filter each time the view refreshes, so OnFilter only has to set
        // the field and call Refresh.
        view.Filter = o => _filter == null || ((CheckItem)o).Severity == _filter;
        Grid.ItemsSource = view;

        int err = items.Count(i => i.Severity == Severity.Error);
        int warn = items.Count(i => i.Severity == Severity.Warning);
        // Info is the remainder, so any severity other than Error or Warning counts here; 10 items
        // with 3 errors and 2 warnings gives Info (5).
        int info = items.Count - err - warn;
        ChipAll.Content = L.T($"All ({items.Count})", $"Semua ({items.Count})");
        ChipErrors.Content = L.T($"● Errors ({err})", $"● Error ({err})");
        ChipWarnings.Content = L.T($"▲ Warnings ({warn})", $"▲ Peringatan ({warn})");
        ChipInfo.Content = $"i Info ({info})";
        Header.Title = L.T($"{err} error(s) · {warn} warning(s)", $"{err} error · {warn} peringatan");
        Header.Subtitle = $"{title} - {Path.GetFileName(drawing)}" + (err > 0 ? L.T(" - fix errors before export", " - perbaiki error sebelum export") : "");
    }

    void OnFilter(object sender, RoutedEventArgs e)
    {
        // If Grid isn't assigned yet, a chip event leaves the filter unchanged.
        if (Grid == null) return;

        _filter = sender switch
        {
            var s when s == ChipErrors => Severity.Error,
            var s when s == ChipWarnings => Severity.Warning,
            var s when s == ChipInfo => Severity.Info,
            _ => null   // ChipAll → show everything
        };
        CollectionViewSource.GetDefaultView(_items).Refresh();
    }

    void OnRowDoubleClick(object sender, MouseButtonEventArgs e) => ZoomTo(Grid.SelectedItem as CheckItem);
    void OnZoomClick(object sender, RoutedEventArgs e) => ZoomTo((sender as FrameworkElement)?.DataContext as CheckItem);
    /// <summary>
    /// Marking Enter as handled stops the key being processed further once the zoom is sent.
    /// </summary>
    void OnGridKey(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        ZoomTo(Grid.SelectedItem as CheckItem);
        e.Handled = true;
    }

    private void ZoomTo(CheckItem? item)
    {
        // Items without a location can't be zoomed and are ignored.
        if (item?.Location is not { } p) return;
        var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        // Zooms only when the active document is the one that was checked, compared without regard
        // to case.
        if (doc is null || !string.Equals(doc.Name, _drawing, StringComparison.OrdinalIgnoreCase)) return;
        var inv = CultureInfo.InvariantCulture;
        // The two leading Ctrl+C characters cancel any running command, then ZOOM Center uses
        // height 30; invariant formatting keeps a dot decimal so the comma only separates X and Y,
        // e.g. (1234.5, 678) gives "1234.5,678 30 ".
        doc.SendStringToExecute($"\x03\x03_.ZOOM _C {p.X.ToString(inv)},{p.Y.ToString(inv)} 30 ", true, false, false);
    }

    /// Re-runs the originating command in the active drawing.
    void OnRerun(object sender, RoutedEventArgs e)
    {
        // Does nothing when there is no active document; unlike ZoomTo there is no drawing-name
        // check.
        Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument
            ?.SendStringToExecute("\x03\x03_" + _rerun + " ", true, false, false);
    }

    void OnClose(object sender, RoutedEventArgs e) => Close();

    /// Exports all rows as CSV; the BOM lets Excel open it cleanly.
    void OnExport(object sender, RoutedEventArgs e)
    {
        // For a drawing named plan.dwg the default is plan_check.csv in the drawing's folder.
        var dlg = new SaveFileDialog { Filter = "CSV|*.csv", FileName = Path.GetFileNameWithoutExtension(_drawing) + "_check.csv", InitialDirectory = Path.GetDirectoryName(_drawing) };
        if (dlg.ShowDialog(this) != true) return;
        var sb = new StringBuilder("Level,Check,Message,X,Y\n");
        // Iterates _items rather than the view, so rows hidden by a chip are still exported.
        foreach (var item in _items)
            sb.Append($"{item.Severity},{item.Category},\"{item.Message.Replace("\"", "\"\"")}\",{item.Location?.X.ToString(CultureInfo.InvariantCulture)},{item.Location?.Y.ToString(CultureInfo.InvariantCulture)}\n");
        try
        {
            File.WriteAllText(dlg.FileName, sb.ToString(), new System.Text.UTF8Encoding(true));
        }
        catch (System.Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only I/O and access errors are caught and shown; any other exception propagates.
            MessageBox.Show(this, ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
