/*
 * A WPF dialog that gathers where and how FDT rows go into a Mancore Excel workbook. The
 * constructor binds the caller's row list to the grid, fills the path box and reads the workbook's
 * sheet names through the supplied sheetsOf function. Editing the path or browsing to a file
 * rereads the sheet names. On Write it checks the path, the sheet and each row's first core, and
 * asks for feeder cores only when the sheet is new. It then puts the result in Choice and sets
 * DialogResult to true.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using JalteRo.Ui;
using Microsoft.Win32;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;
using TextBox = System.Windows.Controls.TextBox;
using UserControl = System.Windows.Controls.UserControl;

namespace JalteRo.Tools;

/// <summary>What the Mancore form hands back.</summary>
public sealed record MancoreChoice(
    string Path, string Sheet, int? FeederCores, List<MancoreRow> Rows);

public partial class MancoreWindow : Window
{
    private readonly List<MancoreRow> _rows;
    private readonly Func<string, IReadOnlyList<string>> _sheetsOf;
    private readonly string _folder;
    /// <summary>
    /// Sheet names last read from the workbook. It is empty when the path is blank, the file is
    /// missing or the read failed, and OnWrite treats a sheet not in it as new.
    /// </summary>
    private IReadOnlyList<string> _sheets = Array.Empty<string>();
    private readonly bool _ready;

    public MancoreChoice? Choice { get; private set; }

    /// <summary>
    /// Builds an empty form whose sheet reader returns no sheets, so the hint shows the
    /// new-workbook text.
    /// </summary>
    public MancoreWindow() : this(new List<MancoreRow>(), "", "", _ => Array.Empty<string>(), "") { }

    public MancoreWindow(List<MancoreRow> rows, string path, string sheet,
                         Func<string, IReadOnlyList<string>> sheetsOf, string folder)
    {
        UiTheme.Apply(this);
        InitializeComponent();
        _rows = rows;
        _sheetsOf = sheetsOf;
        _folder = folder;
        // Grid edits go straight into the caller's list, and Choice hands back that same list.
        FdtGrid.ItemsSource = _rows;
        PathBox.Text = path;
        // Setting PathBox.Text above can raise OnPathChanged, and this flag makes that call do
        // nothing. The explicit LoadSheets below then uses the sheet passed in.
        _ready = true;
        LoadSheets(sheet);
    }

    // ------- the workbook and its sheets -------

    private void LoadSheets(string wanted)
    {
        // Surrounding quotes are removed so that a path pasted with quotes still resolves.
        var path = PathBox.Text.Trim().Trim('"');
        try
        {
            _sheets = path.Length > 0 && File.Exists(path) ? _sheetsOf(path) : Array.Empty<string>();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _sheets = Array.Empty<string>();
            StatusText.Text = JalteRo.Core.Text.L.T($"Could not read the workbook: {ex.Message} - is it open in Excel?", $"Workbook tidak bisa dibaca: {ex.Message} - sedang terbuka di Excel?");
        }

        SheetBox.ItemsSource = _sheets;
        // Example: a wanted "FEEDER - 2" is kept for a new workbook or one that has that sheet.
        // Otherwise the first sheet is chosen, or "FEEDER - 144" when there are no sheets.
        SheetBox.Text = wanted.Length > 0 && (_sheets.Count == 0 || _sheets.Contains(wanted))
            ? wanted
            : _sheets.FirstOrDefault() ?? "FEEDER - 144";
        SheetHint.Text = _sheets.Count > 0
            ? JalteRo.Core.Text.L.T($"Existing workbook, {_sheets.Count} sheet(s). A new name adds a sheet.", $"Workbook yang ada, {_sheets.Count} sheet. Nama baru menambah sheet.")
            : JalteRo.Core.Text.L.T("New workbook - it is made with this sheet.", "Workbook baru - dibuat dengan sheet ini.");
    }

    private void OnPathChanged(object sender, RoutedEventArgs e)
    {
        // Passes the typed sheet as the wanted name so it survives the reload when still valid.
        if (_ready) LoadSheets(SheetBox.Text.Trim());
    }

    private void OnBrowse(object sender, RoutedEventArgs e)
    {
        var current = PathBox.Text.Trim().Trim('"');
        var dir = current.Length > 0 ? Path.GetDirectoryName(current) : null;
        var dlg = new SaveFileDialog
        {
            Title = JalteRo.Core.Text.L.T("Mancore workbook to update (or a new one)", "Workbook Mancore yang diperbarui (atau yang baru)"),
            Filter = JalteRo.Core.Text.L.T("Excel workbook|*.xlsx", "Workbook Excel|*.xlsx"),
            OverwritePrompt = false,
            CheckFileExists = false,
            InitialDirectory = dir is { Length: > 0 } && Directory.Exists(dir) ? dir : _folder,
            FileName = current.Length > 0 ? Path.GetFileName(current) : "MANCORE.xlsx"
        };
        if (dlg.ShowDialog(this) != true) return;
        PathBox.Text = dlg.FileName;
        LoadSheets(SheetBox.Text.Trim());
    }

    // ------- write -------

    private void OnWrite(object sender, RoutedEventArgs e)
    {
        // commit the cells in edit before reading them
        FdtGrid.CommitEdit();
        // The first call commits the cell edit and the second commits the row edit, so the bound
        // MancoreRow values are current.
        FdtGrid.CommitEdit();

        var path = PathBox.Text.Trim().Trim('"');
        if (path.Length == 0)
        {
            StatusText.Text = JalteRo.Core.Text.L.T("Choose the Mancore workbook.", "Pilih workbook Mancore.");
            return;
        }
        if (!path.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase)) path += ".xlsx";

        var sheet = SheetBox.Text.Trim();
        if (sheet.Length == 0)
        {
            StatusText.Text = JalteRo.Core.Text.L.T("Type the sheet of the feeder.", "Ketik sheet feeder-nya.");
            return;
        }

        // A blank FirstCore is allowed. A non-blank one must parse as an invariant integer from 1
        // to 576, and the first bad row stops the write with its FdtId shown.
        foreach (var r in _rows)
        {
            if (r.FirstCore.Trim().Length > 0
                && (!int.TryParse(r.FirstCore.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var fc)
                    || fc < 1 || fc > 576))
            {
                StatusText.Text = JalteRo.Core.Text.L.T($"{r.FdtId}: the first core must be a number 1-576 (or blank).", $"{r.FdtId}: core pertama harus angka 1-576 (atau kosong).");
                return;
            }
        }

        int? cores = null;
        // An existing sheet passes null for cores. A new sheet needs a feeder core count from 12
        // to 576.
        if (!_sheets.Contains(sheet))
        {
            if (!int.TryParse(CoresBox.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var c)
                || c < 12 || c > 576)
            {
                StatusText.Text = JalteRo.Core.Text.L.T("Feeder cores for the new sheet: a number 12-576.", "Core feeder untuk sheet baru: angka 12-576.");
                return;
            }
            cores = c;
        }

        Choice = new MancoreChoice(path, sheet, cores, _rows);
        // Setting DialogResult closes a window that was opened with ShowDialog.
        DialogResult = true;
    }
}
