/*
 * A modal dialog that shows the given sheets in a list the user can reorder and tick, and collects
 * a PDF path and the area, date and type texts. Each Plot click rebuilds Chosen. PdfPath,
 * OpenWhenDone and Texts change only once every check in OnPlot passes, which also sets
 * DialogResult to true. Until then Texts holds the texts passed in and PdfPath stays empty, so
 * callers should read the results only after ShowDialog returns true.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using JalteRo.Core.Text;
using Microsoft.Win32;

namespace JalteRo.Tools;

/// <summary>
/// Plot dialog - ticks the sheets, lets the reviewer move a sheet to another
/// place in the book, and asks for the PDF path and the sheet texts.
/// </summary>
public partial class PlotWindow : Window
{
    /// <summary>
    /// Built from a copy of the caller's list, so moving sheets changes the order here but not in
    /// the caller's list.
    /// </summary>
    private readonly ObservableCollection<PlotSheet> _sheets;

    public List<string> Chosen { get; private set; } = [];
    public string PdfPath { get; private set; } = "";
    public bool OpenWhenDone { get; private set; }
    public SheetTexts Texts { get; private set; }

    /// <summary>
    /// Starts with no sheets, an empty path and placeholder texts.
    /// </summary>
    public PlotWindow() : this([], "", new SheetTexts("AREA", "01/01/2026", false)) { }

    public PlotWindow(List<PlotSheet> sheets, string pdf, SheetTexts texts)
    {
        Ui.UiTheme.Apply(this);
        InitializeComponent();
        _sheets = new ObservableCollection<PlotSheet>(sheets);
        SheetList.ItemsSource = _sheets;
        PathBox.Text = pdf;
        Texts = texts;
        AreaBox.Text = texts.Area;
        DateBox.Text = texts.Date;
        // Index 1 means as-built and 0 means not; OnPlot reads the combo back the same way.
        TypeCombo.SelectedIndex = texts.AsBuilt ? 1 : 0;
    }

    private void Move(int by)
    {
        var i = SheetList.SelectedIndex;
        // Moving outside the list does nothing: with 3 sheets and the last selected (i = 2), Down
        // gives 3, which is out of range; no selection (-1) also returns.
        if (i < 0 || i + by < 0 || i + by >= _sheets.Count) return;
        _sheets.Move(i, i + by);
        // Reselecting the moved sheet lets repeated clicks keep moving the same sheet.
        SheetList.SelectedIndex = i + by;
    }

    private void OnUp(object sender, RoutedEventArgs e) => Move(-1);
    private void OnDown(object sender, RoutedEventArgs e) => Move(1);

    private void OnBrowse(object sender, RoutedEventArgs e)
    {
        var dlg = new SaveFileDialog
        {
            Filter = "PDF (*.pdf)|*.pdf",
            FileName = Path.GetFileName(PathBox.Text),
            InitialDirectory = Path.GetDirectoryName(PathBox.Text) ?? ""
        };
        // ShowDialog returns a nullable bool, so only an explicit true changes the path.
        if (dlg.ShowDialog(this) == true) PathBox.Text = dlg.FileName;
    }

    private void OnPlot(object sender, RoutedEventArgs e)
    {
        // Follows the current list order, so any reordering is carried into Chosen.
        Chosen = _sheets.Where(s => s.Plot).Select(s => s.Name).ToList();
        if (Chosen.Count == 0)
        { StatusText.Text = L.T("Tick at least one sheet.", "Centang minimal satu sheet."); return; }

        // Removes spaces and wrapping quotes, so a pasted "C:\out\plan" becomes C:\out\plan, and
        // the check below makes it C:\out\plan.pdf.
        var pdf = PathBox.Text.Trim().Trim('"');
        if (pdf.Length == 0 || !Path.IsPathRooted(pdf))
        { StatusText.Text = L.T("Give the full path of the PDF.", "Isi path lengkap file PDF."); return; }
        if (!pdf.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)) pdf += ".pdf";

        if (AreaBox.Text.Trim().Length == 0 || DateBox.Text.Trim().Length == 0)
        { StatusText.Text = L.T("Fill in the area name and the date.", "Isi nama area dan tanggal."); return; }

        PdfPath = pdf;
        OpenWhenDone = OpenCheck.IsChecked == true;
        Texts = new SheetTexts(AreaBox.Text.Trim(), DateBox.Text.Trim(), TypeCombo.SelectedIndex == 1);
        DialogResult = true;
    }
}
