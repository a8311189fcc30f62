using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using JalteRo.Core.Boq;
using JalteRo.Core.Text;
using JalteRo.Ui;

namespace JalteRo.Tools;

/// <summary>
/// BOQ-for-one-feeder-type, one column of the BoM sheet's AE block.
///
/// SF has one column per FDT and column M for the totals. Parsing and the
/// per-type calculation are BoqAccessories'; what lives here is only the
/// part that is not an argument about the sheet.
/// </summary>
public sealed class BoqColumn
{
    public string Key { get; init; } = "";
    /// <summary>"FDT 24 Core", or "TOTAL".</summary>
    public string Title { get; init; } = "";
    /// <summary>The cell to write.</summary>
    public string Column { get; init; } = "";
    /// <summary>What this prefills from, and where it could not — one sentence.</summary>
    public string Info { get; init; } = "";

    /// <summary>Values already in the column.</summary>
    public Func<int, double> Cells { get; init; } = _ => 0;
    /// <summary>What the designer has typed here, by key. Kept across FDT switches.</summary>
    public Dictionary<string, string> Typed { get; set; } = new();

    /// <summary>This column's calculated number per accessory.</summary>
    public Dictionary<string, double> Calculate(IReadOnlyDictionary<string, double> actual) =>
        Sf ? BoqAccessories.Sf(Cells, actual) : BoqAccessories.Ds(Cells, actual);
    public bool Sf { get; init; }
}

public partial class BoqWindow : Window
{
    private readonly List<BoqColumn> _columns;
    private BoqColumn? _current;
    private bool _ready;

    public BoqWindow() : this([], false, []) { }

    private List<BoqAccessoryRowVm> _rows = [];

    public BoqWindow(List<BoqColumn> columns, bool sf, List<string> notes)
    {
        UiTheme.Apply(this);
        InitializeComponent();
        _columns = columns;

        Header.Title = sf ? "BOQ SF" : "BOQ DS";
        Header.Subtitle = sf && columns.Count <= 1
            ? L.T("Sub feeder: column M of sheet BoM AE", "Sub feeder: kolom M sheet BoM AE")
            : sf
              ? L.T($"Sub feeder, {columns.Count} FDT: one column each in sheet BoM AE, column M = the total",
                    $"Sub feeder, {columns.Count} FDT: satu kolom per FDT di sheet BoM AE, kolom M = totalnya")
              : L.T($"{columns.Count} FDT, one column each in sheet BoM AE",
                    $"{columns.Count} FDT, satu kolom per FDT di sheet BoM AE");

        // For SF the picker is shown only with more than one column; DS shows it whenever there is
        // at least one.
        FdtPanel.Visibility = columns.Count > (sf ? 1 : 0) ? Visibility.Visible : Visibility.Collapsed;
        NoteText.Text = string.Join("\n", notes.Select(n => L.T("NOTE: ", "CATATAN: ") + n));
        FdtCombo.ItemsSource = columns;
        // Set only after ItemsSource is assigned, so the SelectionChanged fired while the combo
        // fills does nothing; the explicit SelectedIndex below then loads the first column once.
        _ready = true;
        if (columns.Count > 0) FdtCombo.SelectedIndex = 0;
    }

    private void OnFdtChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_ready) return;
        // Runs before _current is replaced, so the grid rows still belong to the column being
        // left. After the swap the rows would be saved into the wrong column.
        Keep();                                  // the FDT being left, not the new one
        _current = FdtCombo.SelectedItem as BoqColumn;
        if (_current == null) return;

        InfoText.Text = _current.Info;
        InfoCard.Visibility = _current.Info.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

        _rows = BoqAccessories.All.Select(a => new BoqAccessoryRowVm
        {
            Key = a.Key, Label = a.Label, Unit = a.Unit,
            Actual = _current.Typed.GetValueOrDefault(a.Key, ""),
        }).ToList();
        Grid.ItemsSource = _rows;
        // Each FDT switch builds new rows, so handlers from the previous rows are left on objects
        // the grid no longer shows.
        foreach (var r in _rows) r.PropertyChanged += OnRowChanged;
        Recalculate();
        StatusText.Text = "";
    }

    private void OnRowChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(BoqAccessoryRowVm.Actual)) Recalculate();
    }

    private void Recalculate()
    {
        if (_current == null) return;
        var actual = BoqAccessories.Parse(_rows.ToDictionary(r => r.Key, r => r.Actual));
        var calc = _current.Calculate(actual);
        // The indexer assumes Calculate returns an entry for every key in BoqAccessories.All.
        foreach (var r in _rows) r.Calculated = BoqAccessories.Format(calc[r.Key]);
    }

    private void OnClear(object sender, RoutedEventArgs e)
    {
        // Each assignment raises PropertyChanged, so the calculated column is refreshed once per
        // row.
        foreach (var r in _rows) r.Actual = "";
    }

    private void Keep()
    {
        if (_current == null) return;
        // Commits a cell still in edit mode before its text is read. Without this, a value typed
        // just before switching FDT or pressing OK would not reach Actual and would be dropped.
        Grid.CommitEdit(DataGridEditingUnit.Cell, true);
        Grid.CommitEdit(DataGridEditingUnit.Row, true);
        // Only non-blank entries are kept, trimmed; a blank cell reloads as "" and so is never
        // checked as a number in OnMake.
        _current.Typed = _rows.Where(r => r.Actual.Trim().Length > 0)
                              .ToDictionary(r => r.Key, r => r.Actual.Trim());
    }

    private void OnMake(object sender, RoutedEventArgs e)
    {
        Keep();

        // Every column that will be written. Each typed number has to parse,
        // in every column, before anything is taken.
        foreach (var c in _columns)
        {
            var bad = c.Typed.Where(kv => !BoqAccessories.TryParse(kv.Value, out _))
                             .Select(kv => BoqAccessories.All.First(a => a.Key == kv.Key).Label)
                             .ToList();
            if (bad.Count == 0) continue;
            // Moving the combo fires OnFdtChanged, which calls Keep on the column shown and loads
            // this one, so the flagged entries are on screen beside the message. Typed values are
            // already saved, so none are lost.
            if (!ReferenceEquals(c, _current)) FdtCombo.SelectedItem = c;
            StatusText.Text = L.T($"{c.Title}: not a number in {string.Join(", ", bad)}.",
                                   $"{c.Title}: bukan angka di {string.Join(", ", bad)}.");
            return;
        }
        // Closes the dialog only when every typed value in every column parses.
        DialogResult = true;
    }
}

public sealed class BoqAccessoryRowVm : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;
    public string Key { get; init; } = "";
    public string Label { get; init; } = "";
    public string Unit { get; init; } = "";

    private string _actual = "";
    public string Actual
    {
        get => _actual;
        set { if (_actual != value) { _actual = value; Notify(nameof(Actual)); } }
    }

    private string _calculated = "";
    public string Calculated
    {
        get => _calculated;
        set { if (_calculated != value) { _calculated = value; Notify(nameof(Calculated)); } }
    }

    private void Notify(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
