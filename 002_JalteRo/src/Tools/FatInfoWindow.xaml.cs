/*
 * A dialog that edits distance and power values on the caller's row objects, showing one FDT's
 * rows at a time. The rows are changed in place by typing in the grid, by pasting clipboard text
 * through FatInfoValues.Paste, or by reading a report file through the caller's Reader delegate
 * and then FatInfoValues.Import. Each import adds its result lines to Log and shows them in the
 * message card. The status line counts blanks across every FAT of every FDT. OK commits any open
 * cell edit before setting DialogResult.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using JalteRo.Core.Annotation;
using JalteRo.Core.Text;
using JalteRo.Ui;

namespace JalteRo.Tools;

/// <summary>
/// Distance and power for each FAT of the chosen FDT - typed, pasted from Excel, or imported
/// from an OTDR or OPM report. Blank is XX. Cancel keeps what each block already had.
/// </summary>
public partial class FatInfoWindow : Window
{
    /// <param name="path">Report file chosen.</param>
    /// <param name="otdr">True for OTDR; false for OPM.</param>
    /// <param name="fdt">The FDT on screen.</param>
    public delegate AbdMeasurements.Sheet? Reader(string path, bool otdr, int fdt,
                                                  Action<string> log);

    /// <summary>
    /// Rows for every FDT, including the FDT rows themselves (IsFdt true). They are shared with the
    /// caller and mutated in place.
    /// </summary>
    private readonly List<FatInfoRow> _rows;
    /// <summary>
    /// One entry per FDT. The combo items are added in this order, so the combo index maps directly
    /// to an index here, which Current relies on.
    /// </summary>
    private readonly List<(int Fdt, string? Sb)> _fdts;
    /// <summary>
    /// When null, Import returns at once and neither import button does anything.
    /// </summary>
    private readonly Reader? _read;
    /// <summary>
    /// Suggests a starting path for the file dialog from the OTDR flag and the FDT number. The path
    /// may be a directory or a file.
    /// </summary>
    private readonly Func<bool, int, string?>? _guess;
    /// <summary>
    /// Set only after the controls are wired. Setting IsChecked in the constructor therefore does
    /// not run OnFillChanged early, and UpdateEnabled is called explicitly instead.
    /// </summary>
    private readonly bool _ready;

    /// <summary>What the tool read, in order, for the log.</summary>
    public List<string> Log { get; } = new();

    /// <summary>True if fill was ticked.</summary>
    public bool Fill => FillCheck.IsChecked == true;

    /// <summary>
    /// Sample data: one FDT row and two FAT rows of FDT 1, with fill ticked. There is no reader or
    /// guess, so import does nothing.
    /// </summary>
    public FatInfoWindow() : this(new List<FatInfoRow>
        {
            new(true, 1, "KMIHLURT0109-1.001"),
            new(false, 1, "KMIHLURT0109-1.001.A01"),
            new(false, 1, "KMIHLURT0109-1.001.A02"),
        },
        new List<(int, string?)> { (1, "KMIHLURT0109-1.001") }, true, null, null)
    { }

    public FatInfoWindow(List<FatInfoRow> rows, List<(int Fdt, string? Sb)> fdts, bool fill,
                         Reader? read, Func<bool, int, string?>? guess)
    {
        UiTheme.Apply(this);
        InitializeComponent();
        _rows = rows;
        _fdts = fdts;
        _read = read;
        _guess = guess;
        foreach (var f in fdts)
        {
            // Counts only the FAT rows of this FDT. For the sample this gives "FDT 1 ·
            // KMIHLURT0109-1.001 · 2 FAT".
            var n = rows.Count(r => !r.IsFdt && r.Fdt == f.Fdt);
            FdtCombo.Items.Add($"FDT {f.Fdt} · {f.Sb} · {n} FAT");
        }
        // With a single FDT there is nothing to choose, so the combo is hidden.
        FdtCombo.Visibility = fdts.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
        FillCheck.IsChecked = fill;
        // Any change to any row, in any FDT, refreshes the status line. These handlers stay
        // attached to the caller's rows.
        foreach (var r in rows) r.PropertyChanged += (_, _) => UpdateStatus();
        _ready = true;
        // Selecting index 0 already raises OnFdtChanged, which runs ShowFdt. The explicit ShowFdt
        // call after it also covers an empty FDT list.
        if (fdts.Count > 0) FdtCombo.SelectedIndex = 0;
        ShowFdt();
        UpdateEnabled();
    }

    /// <summary>
    /// The FDT number of the selected combo entry. With no valid selection it falls back to the
    /// first FDT, or to 0 when the list is empty.
    /// </summary>
    private int Current => FdtCombo.SelectedIndex >= 0 && FdtCombo.SelectedIndex < _fdts.Count
                         ? _fdts[FdtCombo.SelectedIndex].Fdt
                         : _fdts.Select(f => f.Fdt).FirstOrDefault();

    /// <summary>
    /// Builds a new list on each call, in _rows order. Paste indexes into this list, so row order
    /// here decides where pasted values land.
    /// </summary>
    private List<FatInfoRow> CurrentRows => _rows.Where(r => r.Fdt == Current).ToList();

    // ---------- FDT and fill ----------

    private void OnFdtChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_ready) ShowFdt();
    }

    private void ShowFdt()
    {
        Grid.ItemsSource = CurrentRows;
        // If no FDT matches, this is the default tuple with a null Sb, which leaves the title
        // empty.
        var f = _fdts.FirstOrDefault(x => x.Fdt == Current);
        TableTitle.Text = f.Sb == null ? "" : $"FDT {f.Fdt} · {f.Sb}";
        UpdateStatus();
    }

    private void OnFillChanged(object sender, RoutedEventArgs e)
    {
        if (_ready) UpdateEnabled();
    }

    private void UpdateEnabled() => TableCard.IsEnabled = Fill;

    private void UpdateStatus()
    {
        // Counts every FAT row, not only those of the shown FDT. An empty Distance or Power string
        // counts as missing.
        var fats = _rows.Where(r => !r.IsFdt).ToList();
        var noDist = fats.Count(r => r.Distance.Length == 0);
        var noPow = fats.Count(r => r.Power.Length == 0);
        StatusText.Text = noDist == 0 && noPow == 0
            ? L.T($"{fats.Count} FAT(s): all filled.", $"{fats.Count} FAT: semua terisi.")
            : L.T($"{fats.Count} FAT(s): {noDist} without distance, {noPow} without power (left as XX).",
                  $"{fats.Count} FAT: {noDist} tanpa jarak, {noPow} tanpa daya (tetap XX).");
    }

    // ---------- import ----------

    private void OnImportOtdr(object sender, RoutedEventArgs e) => Import(otdr: true);
    private void OnImportOpm(object sender, RoutedEventArgs e) => Import(otdr: false);

    private void Import(bool otdr)
    {
        if (_read == null) return;
        // Commits any open cell edit so that Import sees values the user has just typed.
        Grid.CommitEdit(DataGridEditingUnit.Row, exitEditingMode: true);
        int fdt = Current;
        string? guess = _guess?.Invoke(otdr, fdt);

        var dlg = new OpenFileDialog
        {
            Title = otdr ? L.T($"OTDR of FDT {fdt}", $"OTDR FDT {fdt}") : L.T($"OPM of FDT {fdt}", $"OPM FDT {fdt}"),
            Filter = otdr ? L.T("OTDR .sor, report PDF or sheet", "OTDR .sor, PDF laporan atau sheet") + " (*.sor;*.pdf;*.xlsx;*.csv)|*.sor;*.pdf;*.xlsx;*.csv"
                          : L.T("OPM report PDF or sheet", "PDF laporan OPM atau sheet") + " (*.pdf;*.xlsx;*.csv)|*.pdf;*.xlsx;*.csv",
        };
        if (guess != null)
        {
            // If the guess is a directory, the dialog opens there. Otherwise it opens in the
            // guess's parent folder, and the file name is prefilled only when the file exists.
            var dir = System.IO.Directory.Exists(guess) ? guess : System.IO.Path.GetDirectoryName(guess);
            if (!string.IsNullOrEmpty(dir) && System.IO.Directory.Exists(dir)) dlg.InitialDirectory = dir;
            if (System.IO.File.Exists(guess)) dlg.FileName = System.IO.Path.GetFileName(guess);
        }
        if (dlg.ShowDialog(this) != true) return;

        var lines = new List<string>();
        AbdMeasurements.Sheet? sheet;
        // The wait cursor is cleared in finally even if the reader throws. The exception itself
        // still propagates out of Import.
        Mouse.OverrideCursor = Cursors.Wait;
        try { sheet = _read(dlg.FileName, otdr, fdt, lines.Add); }
        finally { Mouse.OverrideCursor = null; }

        var ext = System.IO.Path.GetExtension(dlg.FileName).ToLowerInvariant();
        // Tags imported values by file extension: .sor, .pdf, or anything else such as .xlsx or
        // .csv, which is treated as a sheet.
        var from = ext == ".sor" ? ValueFrom.Sor : ext == ".pdf" ? ValueFrom.Pdf : ValueFrom.Sheet;
        if (sheet != null)
        {
            // The value kind comes from the sheet that was read, not from the button pressed. A
            // file that reads as OTDR fills distances even after the OPM button.
            bool isOtdr = sheet.Kind == AbdMeasurements.Kind.Otdr;
            var result = FatInfoValues.Import(_rows, fdt, sheet.Values, isOtdr, from);
            var what = isOtdr ? L.T("distance", "jarak") : L.T("power", "daya");
            lines.Add(L.T($"FDT {fdt}: {result.Filled} FAT(s) got a {what}.", $"FDT {fdt}: {result.Filled} FAT mendapat {what}.")
                + (result.KeptTyped.Count > 0 ? L.T(" Typed values kept: " + string.Join(", ", result.KeptTyped) + ".",
                                                    " Nilai yang diketik dipertahankan: " + string.Join(", ", result.KeptTyped) + ".") : "")
                + (result.Unknown.Count > 0 ? L.T(" Not in this FDT: " + string.Join(", ", result.Unknown) + ".",
                                                  " Tidak ada di FDT ini: " + string.Join(", ", result.Unknown) + ".") : ""));
            // The rows were changed outside grid editing, so the grid must be redrawn to show the
            // new values.
            Grid.Items.Refresh();
        }
        else
        {
            lines.Add(L.T("Nothing imported - type the values in the table, or copy them from Excel and use Paste from Excel.",
                          "Tidak ada yang diimpor - ketik nilainya di tabel, atau salin dari Excel lalu pakai Tempel dari Excel."));
        }

        // The log and the message card receive the same lines, in the same order.
        Log.AddRange(lines);
        ShowMessage(lines);
    }

    private void ShowMessage(IEnumerable<string> lines)
    {
        MessageText.Text = string.Join("\n", lines);
        // The card is hidden whenever there is no text to show.
        MessageCard.Visibility = MessageText.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    // ---------- paste ----------

    private void OnPaste(object sender, RoutedEventArgs e) => Paste();

    private void OnGridKeyDown(object sender, KeyEventArgs e)
    {
        // Ctrl+V is intercepted only when focus is not in a TextBox. Inside a cell editor the
        // normal text paste applies.
        if (e.Key == Key.V && Keyboard.Modifiers == ModifierKeys.Control
            && e.OriginalSource is not TextBox) { Paste(); e.Handled = true; }
    }

    private void OnCellEditEnding(object? sender, DataGridCellEditEndingEventArgs e)
        => UpdateStatus();

    private void Paste()
    {
        var text = Clipboard.ContainsText() ? Clipboard.GetText() : "";
        if (text.Trim().Length == 0)
        {
            ShowMessage(new[] { L.T("Nothing to paste - copy the cells in Excel first.",
                                    "Tidak ada yang ditempel - salin sel di Excel dulu.") });
            return;
        }

        var cell = Grid.CurrentCell;
        // The current cell's column decides whether the pasted text fills distances or powers. Any
        // other column stops the paste with a hint.
        bool isDist = cell.Column == DistanceColumn;
        if (cell.Column != DistanceColumn && cell.Column != PowerColumn)
        {
            ShowMessage(new[] { L.T("Click the first Distance or Power cell to paste into, then paste again.",
                                    "Klik sel Jarak atau Daya pertama tempat menempel, lalu tempel lagi.") });
            return;
        }
        Grid.CommitEdit(DataGridEditingUnit.Row, exitEditingMode: true);

        var rows = CurrentRows;
        // Pasting starts at the current cell's row within this FDT's rows. If that row is not
        // found, IndexOf returns -1, which Math.Max below clamps to 0.
        int start = cell.Item is FatInfoRow r ? rows.IndexOf(r) : 0;
        var result = FatInfoValues.Paste(rows, Math.Max(0, start), isDist, text);
        Grid.Items.Refresh();
        ShowMessage(new[]
        {
            L.T($"Pasted {result.Filled} value(s).", $"{result.Filled} nilai ditempel.")
            + (result.Unknown.Count > 0 ? L.T(" Not in this FDT: " + string.Join(", ", result.Unknown) + ".",
                                              " Tidak ada di FDT ini: " + string.Join(", ", result.Unknown) + ".") : "")
        });
    }

    // ---------- clear and OK ----------

    private void OnClear(object sender, RoutedEventArgs e)
    {
        // Clears both values of the shown FDT's rows only. Rows of other FDTs keep their values.
        foreach (var row in CurrentRows)
        {
            row.Set(true, "", ValueFrom.None);
            row.Set(false, "", ValueFrom.None);
        }
        Grid.Items.Refresh();
        ShowMessage(new[] { L.T($"FDT {Current} cleared - Cancel keeps the blocks as they were.",
                                $"FDT {Current} dikosongkan - Batal membiarkan blok seperti semula.") });
    }

    private void OnOk(object sender, RoutedEventArgs e)
    {
        // Without this commit, a value still being edited in a cell could be lost when the dialog
        // closes.
        Grid.CommitEdit(DataGridEditingUnit.Row, exitEditingMode: true);
        DialogResult = true;
    }
}
