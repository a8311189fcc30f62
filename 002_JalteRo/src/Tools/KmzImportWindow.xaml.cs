/*
 * Lets the user choose a KMZ or KML file, either passed in or picked with Browse, and edit its
 * import rules in a grid before the import runs. The constructor copies KmzImportOptions into the
 * controls. SetKmz loads the rules and restores the "Last used" mapping. Refresh rebuilds the rows
 * as RowVm objects, either one per kind or as the folder tree. Each RowVm writes straight into the
 * shared ImportRule objects and then calls RowChanged, so sibling rows re-read their values and
 * the summary updates. OnImport pushes any typed combo text into the rules, checks that block rows
 * have a block, writes the controls back into Options and closes with DialogResult true.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using JalteRo.Core.Drawing;
using JalteRo.Core.KmzImport;
using JalteRo.Core.Text;
using JalteRo.Ui;
using Microsoft.Win32;
using static JalteRo.Core.Text.L;

namespace JalteRo.Tools;

/// <summary>
/// Decide what each part of the KMZ becomes, in a simple view (one row per kind) or the full folder tree (advanced).
/// The dialog can also open without a file (then Browse happens inside).
/// </summary>
public partial class KmzImportWindow : Window
{
    /// <summary>
    /// These values are what Options.Area holds. AreaBox index 0, 1 and 2 map to All, Boundary and
    /// View, both in the constructor and in ReadOptions; any other stored value shows as index 0.
    /// </summary>
    public const string AreaAll = "All";
    public const string AreaBoundary = "Boundary";
    public const string AreaView = "View";

    /// <summary>
    /// This is the caller's object. LastFolder and Mappings change in it as soon as the user
    /// browses or saves or deletes a mapping, even if the dialog is cancelled; the other fields
    /// change only in ReadOptions.
    /// </summary>
    public KmzImportOptions Options { get; }

    /// <summary>
    /// Null until a file is loaded, and most handlers return early while it is null.
    /// </summary>
    public LoadedKmz? Kmz { get; private set; }

    private readonly KmzImportContext _ctx;
    /// <summary>
    /// Stays false while the constructor sets control values, so any change handler that runs
    /// during that time returns early.
    /// </summary>
    private readonly bool _ready;
    /// <summary>
    /// Set while Grid or MappingBox items are being replaced. Refresh does not re-enter while it is
    /// set, and RowChanged and OnMappingSelected ignore the events raised in that window.
    /// </summary>
    private bool _refreshing;

    public KmzImportWindow(KmzImportOptions options, KmzImportContext ctx, LoadedKmz? kmz = null, bool browseAtStart = false)
    {
        UiTheme.Apply(this);
        InitializeComponent();

        Options = options;
        _ctx = ctx;

        NnCheck.IsChecked = options.NumberNn;
        NnWordsBox.Text = options.NnWords;
        NnModeBox.ItemsSource = new[] { T("Per name, after the highest in drawing + KMZ", "Per nama, setelah nomor tertinggi di drawing + KMZ"), T("Per name, first free number", "Per nama, nomor bebas pertama") };
        // True selects index 0. ReadOptions maps back with SelectedIndex != 1, so an empty
        // selection (-1) also reads as true.
        NnModeBox.SelectedIndex = options.NnAfterHighest ? 0 : 1;
        TextHeightBox.Text = options.TextHeight.ToString(CultureInfo.InvariantCulture);
        TextStyleBox.ItemsSource = ctx.TextStyles;
        TextStyleBox.Text = options.TextStyle;
        BlockScaleBox.Text = options.BlockScale.ToString(CultureInfo.InvariantCulture);
        TextBelowBox.Text = options.TextBelowBlock.ToString(CultureInfo.InvariantCulture);
        AreaBox.ItemsSource = new[] { T("Everything in the KMZ", "Semua isi KMZ"), T("Inside a boundary (pick a polyline after Import)", "Di dalam batas (pilih polyline setelah Import)"), T("Current view", "Tampilan saat ini") };
        AreaBox.SelectedIndex = options.Area == AreaBoundary ? 1
            : options.Area == AreaView ? 2 : 0;
        SkipExistingCheck.IsChecked = options.SkipExisting;
        ZoomCheck.IsChecked = options.ZoomToResult;
        BulkDraw.ItemsSource = RowVm.PointDraws.Select(KmzImportNames.DrawTitle).ToList();
        BulkDraw.SelectedIndex = 0;
        BulkBlock.ItemsSource = ctx.Blocks;
        BulkLayer.ItemsSource = LayerChoices();
        BulkLayer.Text = "HOMEPASS";

        AdvancedChip.IsChecked = options.Advanced;
        // Selects the "(guess from names)" entry before any file is loaded, so index 0 means no
        // saved mapping is in use.
        FillMappings("");
        _ready = true;

        // Both branches end in Refresh, because SetKmz calls it too; with no file the grid is
        // empty and Import is disabled by UpdateSummary.
        if (kmz is not null)
        {
            SetKmz(kmz);
        }
        else
        {
            Refresh();
        }

        if (kmz is null && browseAtStart)
        {
            // Browse waits for Loaded and is queued on the Dispatcher, so the file dialog opens
            // only once this window is shown and can act as its owner.
            Loaded += (_, _) => Dispatcher.BeginInvoke(() => OnBrowse(this, new RoutedEventArgs()));
        }
    }

    private List<string> LayerChoices()
    {
        // The two bracketed pseudo-layers always come first. Distinct ignores case, so drawing
        // layers "homepass" and "HOMEPASS" collapse into whichever comes first.
        return new[] { "(placemark name)", "(FO n CORE from name)" }.Concat(_ctx.Layers)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    // ---- Browse --------------------------------------------------------------------

    private void OnBrowse(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Filter = T("KMZ / KML files|*.kmz;*.kml|All files|*.*", "File KMZ / KML|*.kmz;*.kml|Semua file|*.*"),
            Title = T("Select the KMZ or KML to import", "Pilih KMZ atau KML yang diimport"),
        };
        // A stored folder that no longer exists, or an empty one, is ignored and the dialog uses
        // its default folder.
        if (Directory.Exists(Options.LastFolder))
        {
            dlg.InitialDirectory = Options.LastFolder;
        }
        if (dlg.ShowDialog(this) != true)
        {
            return;
        }

        try
        {
            // LastFolder is updated only after Load succeeds. On an exception the window stays
            // open and Kmz keeps its previous value.
            SetKmz(_ctx.Load(dlg.FileName));
            Options.LastFolder = Path.GetDirectoryName(dlg.FileName) ?? "";
        }
        catch (System.Exception ex)
        {
            UiErrors.Show(this, T("Import KMZ", "Import KMZ"),
                T("The file could not be read: " + ex.Message, "File tidak bisa dibaca: " + ex.Message),
                ex,
                T("Check that it is a KMZ or KML (e.g. open it in Google Earth).", "Pastikan file itu KMZ atau KML (mis. buka di Google Earth)."));
        }
    }

    private void SetKmz(LoadedKmz kmz)
    {
        Kmz = kmz;
        FileBox.Text = kmz.Path;

        // The last import's mapping, so the same options come back.
        ImportMapping? last = Options.Mappings.FirstOrDefault(m => m.Name == "Last used");
        // The mapping is applied to the freshly loaded rules. MappingBox switches to "Last used"
        // only when that mapping exists; otherwise it keeps its current selection.
        last?.Apply(kmz.Rules);
        if (last != null)
        {
            FillMappings("Last used");
        }

        // Sums placemark counts over every rule of that geometry, ticked or not; the summary line
        // counts only ticked rules.
        int Total(PlacemarkGeometry g) => kmz.Rules.Where(r => r.Geometry == g).Sum(r => r.Count);
        // The folder count is All() minus one, taken as leaving the root itself out.
        FactsText.Text = T($"{kmz.Root.All().Count() - 1} folders · {Total(PlacemarkGeometry.Point)} points · {Total(PlacemarkGeometry.Line)} lines · {Total(PlacemarkGeometry.Polygon)} polygons · drawing coordinate system {_ctx.CoordinateSystem}", $"{kmz.Root.All().Count() - 1} folder · {Total(PlacemarkGeometry.Point)} titik · {Total(PlacemarkGeometry.Line)} garis · {Total(PlacemarkGeometry.Polygon)} poligon · sistem koordinat drawing {_ctx.CoordinateSystem}");
        Refresh();
    }

    // ---- Views ---------------------------------------------------------------------

    private bool Advanced => AdvancedChip.IsChecked == true;

    /// <summary>
    /// Only the rows are rebuilt. The rules stay as they are, so edits made in one view carry over
    /// to the other.
    /// </summary>
    private void OnViewChanged(object sender, RoutedEventArgs e)
    {
        if (!_ready)
        {
            return;
        }
        Refresh();
    }

    private void Refresh()
    {
        if (_refreshing)
        {
            return;
        }
        _refreshing = true;
        try
        {
            // The bulk bar only shows in the advanced view.
            BulkRow.Visibility = Advanced ? Visibility.Visible : Visibility.Collapsed;
            NameColumn.Header = Advanced ? T("Folder", "Folder") : T("What", "Apa");
            // ItemsSource is always a List<RowVm>, which is the type RowChanged checks for before
            // notifying rows.
            Grid.ItemsSource = Kmz == null ? new List<RowVm>() : Advanced ? AdvancedRows(Kmz) : SimpleRows(Kmz);
        }
        finally
        {
            _refreshing = false;
        }
        // Runs outside the try block, after _refreshing is cleared.
        UpdateSummary();
    }

    /// <summary>Simple view: one row per kind, so toggling it keeps the whole rule as a unit.</summary>
    private List<RowVm> SimpleRows(LoadedKmz kmz)
    {
        var rows = new List<RowVm>();
        // Rules are grouped by Kind, ordered by ImportKinds.Rank, and equal ranks are ordered by
        // ordinal key.
        foreach (IGrouping<string, ImportRule> g in kmz.Rules
                     .GroupBy(r => r.Kind)
                     .OrderBy(g => ImportKinds.Rank(g.Key)).ThenBy(g => g.Key, StringComparer.Ordinal))
        {
            List<ImportRule> all = g.ToList();
            List<string> tops = all.Select(m => m.Folder).Distinct().ToList();
            List<string> ins = all.Select(m => m.Parent).Distinct().ToList();
            // More than four folders are shortened. For example, A, B, C, D, E becomes "A, B, C …
            // E", while four or fewer are listed in full.
            string where = tops.Count > 4 ? string.Join(", ", tops.Take(3)) + " … " + tops[^1] : string.Join(", ", tops);
            // For HP only, when the folders sit under fewer parents than there are folders and at
            // most three parents, the parents are prefixed. For example, HP1 to HP6 under P and Q
            // gives "in P, Q: HP1, HP2, HP3 … HP6".
            if (g.Key == "HP" && ins.Count < tops.Count && ins.Count <= 3)
            {
                where = T("in ", "di ") + string.Join(", ", ins) + ": " + where;
            }
            // all.Count is the number of rules in this kind.
            string from = T($"{all.Count} folder(s) · {where}", $"{all.Count} folder · {where}");

            // The row holds the live rules of the whole kind, so one toggle or edit writes to all
            // of them. Only simple rows set ShowOnly.
            rows.Add(new RowVm(this, all, KmzImportNames.Kind(g.Key, all[0].Folder), from, isGroup: false, depth: 0) { ShowOnly = true });
        }
        return rows;
    }

    /// <summary>Advanced view: the folder tree, with a group row per folder that holds sub-folders or several rules.</summary>
    private List<RowVm> AdvancedRows(LoadedKmz kmz)
    {
        var rows = new List<RowVm>();
        void Walk(KmlFolder f, int depth)
        {
            // Matches rules by reference to this folder object, so two folders with the same name
            // stay apart.
            List<ImportRule> here = kmz.Rules.Where(r => ReferenceEquals(r.Source, f)).ToList();
            // A folder gets a group row when it has sub-folders or more than one rule of its own.
            if (f.Folders.Count > 0 || here.Count > 1)
            {
                // Gathers the rules of this folder and its whole subtree, so editing the group row
                // writes to every rule below it.
                List<ImportRule> all = Descendants(f).SelectMany(x => kmz.Rules.Where(r => ReferenceEquals(r.Source, x))).ToList();
                // A subtree with no rules adds no row, and its children are not walked.
                if (all.Count == 0)
                {
                    return;
                }
                rows.Add(new RowVm(this, all, f.Name, "", isGroup: true, depth: depth));
                foreach (ImportRule r in here)
                {
                    // Each of the folder's own rules becomes a child row, one level deeper, before
                    // the sub-folders are walked.
                    rows.Add(new RowVm(this, [r], T("(this folder)", "(folder ini)"), "", isGroup: false, depth: depth + 1));
                }
                foreach (KmlFolder child in f.Folders)
                {
                    Walk(child, depth + 1);
                }
                return;
            }

            // A leaf with only its own placemarks.
            if (here.Count == 1)
            {
                rows.Add(new RowVm(this, here, f.Name, "", isGroup: false, depth: depth));
            }
        }
        Walk(kmz.Root, 0);
        return rows;
    }

    private static IEnumerable<KmlFolder> Descendants(KmlFolder f) => f.All();

    /// <summary>"Only this": tick just that row's rules and untick the rest.</summary>
    private void OnOnly(object sender, RoutedEventArgs e)
    {
        if (Kmz == null || ((FrameworkElement)sender).DataContext is not RowVm row)
        {
            return;
        }
        foreach (ImportRule r in Kmz.Rules)
        {
            // Every rule in the file is set, including rules that no row shows. A rule is on
            // exactly when it belongs to the clicked row.
            r.On = row.Members.Contains(r);
        }
        // Rebuilds the rows so every checkbox shows the new state.
        Refresh();
    }

    /// <summary>
    /// A group row and its child rows can share the same ImportRule objects, so after one row
    /// writes, the others raise their change events again. The changed row has already notified
    /// itself.
    /// </summary>
    internal void RowChanged(RowVm changed)
    {
        if (_refreshing || Grid.ItemsSource is not List<RowVm> rows)
        {
            return;
        }
        foreach (RowVm row in rows)
        {
            if (!ReferenceEquals(row, changed))
            {
                row.Notify();
            }
        }
        UpdateSummary();
    }

    private void OnBulkApply(object sender, RoutedEventArgs e)
    {
        if (Kmz == null)
        {
            return;
        }
        // With nothing selected, Max(0, …) picks the first point draw, which is Text.
        DrawAs draw = RowVm.PointDraws[Math.Max(0, BulkDraw.SelectedIndex)];
        // Only ticked rules are changed.
        foreach (ImportRule r in Kmz.Rules.Where(r => r.On))
        {
            // Draw and block apply to point rules only. An empty block box leaves each rule's
            // block as it is.
            if (r.Geometry == PlacemarkGeometry.Point)
            {
                r.Draw = draw;
                if (BulkBlock.Text.Trim().Length > 0)
                {
                    r.Block = BulkBlock.Text.Trim();
                }
            }
            // A non-empty layer goes to every ticked rule of any geometry.
            if (BulkLayer.Text.Trim().Length > 0)
            {
                r.Layer = BulkLayer.Text.Trim();
            }
        }
        Refresh();
    }

    // ---- Mappings -------------------------------------------------------------------

    private void FillMappings(string select)
    {
        // Index 0 is the guess entry, and saved mapping names follow in Options.Mappings order.
        var items = new List<string> { T("(guess from names)", "(tebak dari nama)") };
        items.AddRange(Options.Mappings.Select(m => m.Name));
        // Keeps OnMappingSelected from applying the selected mapping again while the items are
        // replaced.
        _refreshing = true;
        MappingBox.ItemsSource = items;
        // If the name is not in the list, the guess entry is selected instead.
        MappingBox.SelectedItem = items.Contains(select) ? select : items[0];
        _refreshing = false;
    }

    private void OnMappingSelected(object sender, SelectionChangedEventArgs e)
    {
        if (!_ready || _refreshing || Kmz == null || MappingBox.SelectedIndex < 0)
        {
            return;
        }
        // The guess entry calls Reset on every rule.
        if (MappingBox.SelectedIndex == 0)
        {
            foreach (ImportRule r in Kmz.Rules)
            {
                r.Reset();
            }
        }
        else
        {
            // The name must match exactly, including case. If nothing matches, no rule changes,
            // but the grid still refreshes.
            Options.Mappings.FirstOrDefault(m => m.Name == (string?)MappingBox.SelectedItem)?.Apply(Kmz.Rules);
        }
        Refresh();
    }

    private void OnSaveMapping(object sender, RoutedEventArgs e)
    {
        // MappingBox is editable, so Text holds either a newly typed name or the selected one.
        string name = MappingBox.Text.Trim();
        // Saving is refused with no file, a blank name, or when the text is still the guess entry.
        if (Kmz == null || name.Length == 0 || (MappingBox.SelectedIndex == 0 && name == (string)MappingBox.Items[0]!))
        {
            MessageBox.Show(this, T("Type a name for the mapping in the box, then click Save.", "Ketik nama mapping di kotak, lalu klik Simpan."), T("Import KMZ", "Import KMZ"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // The name is compared without case, so saving "site a" replaces "Site A".
        Options.Mappings.RemoveAll(m => m.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        Options.Mappings.Add(ImportMapping.Capture(name, Kmz.Rules));
        // Selects the new name while _refreshing is set, so the rules are not reapplied.
        FillMappings(name);
    }

    private void OnDeleteMapping(object sender, RoutedEventArgs e)
    {
        // Index 0 (the guess entry) and an empty selection cannot be deleted.
        if (MappingBox.SelectedIndex <= 0)
        {
            return;
        }
        Options.Mappings.RemoveAll(m => m.Name == (string?)MappingBox.SelectedItem);
        // Returns to the guess entry without resetting the rules, because that selection change is
        // suppressed.
        FillMappings("");
    }

    // ---- Summary --------------------------------------------------------------------

    private void OnOptionChanged(object sender, RoutedEventArgs e)
    {
        if (!_ready)
        {
            return;
        }
        UpdateSummary();
    }

    private void ReadOptions()
    {
        Options.NumberNn = NnCheck.IsChecked == true;
        // Blank words become "NN".
        Options.NnWords = NnWordsBox.Text.Trim().Length > 0 ? NnWordsBox.Text.Trim() : "NN";
        Options.NnAfterHighest = NnModeBox.SelectedIndex != 1;
        // Num keeps the previous value when the text does not parse or is not positive.
        Options.TextHeight = Num(TextHeightBox.Text, Options.TextHeight);
        Options.TextStyle = TextStyleBox.Text.Trim();
        Options.BlockScale = Num(BlockScaleBox.Text, Options.BlockScale);
        // TextBelowBlock is the one number that may be zero.
        Options.TextBelowBlock = Num(TextBelowBox.Text, Options.TextBelowBlock, alsoZero: true);
        Options.Area = AreaBox.SelectedIndex == 1 ? AreaBoundary
            : AreaBox.SelectedIndex == 2 ? AreaView : AreaAll;
        Options.SkipExisting = SkipExistingCheck.IsChecked == true;
        Options.ZoomToResult = ZoomCheck.IsChecked == true;
        Options.Advanced = Advanced;
    }

    private static double Num(string s, double fallback, bool alsoZero = false)
    {
        // A comma is read as a decimal point under the invariant culture. For example, "2,5" gives
        // 2.5, while "1,000.5" becomes "1.000.5", fails to parse and returns the fallback. "-1"
        // also returns the fallback, and so does "0" unless alsoZero is set.
        return double.TryParse(s.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double v)
            && (v > 0 || (alsoZero && v == 0)) ? v : fallback;
    }

    private void UpdateSummary()
    {
        if (!_ready)
        {
            return;
        }
        // The numbering panel follows its checkbox even when no file is loaded.
        NnPanel.Visibility = NnCheck.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        if (Kmz == null)
        {
            SummaryText.Text = T("Choose a KMZ or KML file (Browse…).", "Pilih file KMZ atau KML (Cari…).");
            UpperText.Text = T("✓ Full placemark name, in UPPERCASE", "✓ Nama placemark lengkap, HURUF BESAR");
            NnPreview.Text = "";
            ImportButton.IsEnabled = false;
            return;
        }

        // Counts, layers and the Import button all use only the ticked rules.
        var live = Kmz.Rules.Where(r => r.On).ToList();
        int N(PlacemarkGeometry e) => live.Where(r => r.Geometry == e).Sum(r => r.Count);
        // Layer names that differ only in case count as one layer.
        int layers = live.Select(r => r.Layer).Distinct(StringComparer.OrdinalIgnoreCase).Count();
        SummaryText.Text = T($"{N(PlacemarkGeometry.Point)} points · {N(PlacemarkGeometry.Line)} lines · {N(PlacemarkGeometry.Polygon)} polygons on {layers} layer(s)", $"{N(PlacemarkGeometry.Point)} titik · {N(PlacemarkGeometry.Line)} garis · {N(PlacemarkGeometry.Polygon)} poligon di {layers} layer");
        // Import is enabled once at least one rule is ticked, even if its placemark count is zero.
        ImportButton.IsEnabled = live.Count > 0;

        // Prefers the first point name that changes when uppercased, then the first non-empty name
        // of any rule, then empty, which hides the example. It looks at all rules, ticked or not.
        string sample = Kmz.Rules.Where(r => r.Geometry == PlacemarkGeometry.Point).SelectMany(r => r.Items).Select(p => p.Name).FirstOrDefault(n => n != n.ToUpperInvariant())
                        ?? Kmz.Rules.SelectMany(r => r.Items).Select(p => p.Name).FirstOrDefault(n => n.Length > 0) ?? "";
        UpperText.Text = T("✓ Full placemark name, in UPPERCASE", "✓ Nama placemark lengkap, HURUF BESAR")
            + (sample.Length > 0 ? $"   {sample} → {ImportLabels.Clean(sample)}" : "");

        if (NnCheck.IsChecked == true)
        {
            // A throwaway options object built from the current control values, so the preview
            // never writes to Options. NnWordsBox text is passed as typed, without trimming.
            var opts = new KmzImportOptions { NumberNn = true, NnWords = NnWordsBox.Text, NnAfterHighest = NnModeBox.SelectedIndex != 1 };
            // At most three numbered names are shown as name → final, followed by " …" when there
            // are more.
            PreparedImport prepared = ImportPreparer.Prepare(Kmz.Rules, opts, _ctx.DrawingLabels, null);
            NnPreview.Text = prepared.Numbered.Count == 0
                ? T("This KMZ: nothing to number in the ticked rows", "KMZ ini: tidak ada yang perlu dinomori di baris yang dicentang")
                : T($"This KMZ ({prepared.Numbered.Count}): ", $"KMZ ini ({prepared.Numbered.Count}): ") + string.Join(" · ", prepared.Numbered.Take(3).Select(n => n.Name + " → " + n.Final)) + (prepared.Numbered.Count > 3 ? " …" : "");
        }
    }

    // ---- Import ---------------------------------------------------------------------

    private void OnImport(object sender, RoutedEventArgs e)
    {
        if (Kmz == null)
        {
            return;
        }
        // Pushes typed but unconfirmed combo text into the rules first, so the block check below
        // sees it.
        SaveTypedCells(Grid);

        // A point row that asks for a block must have one, or the insert has nowhere to go.
        List<string> needs = Kmz.Rules.Where(r => r.On && r.Geometry == PlacemarkGeometry.Point
                                                 && ImportPlanner.UsesBlock(r.Draw) && r.Block.Trim().Length == 0)
                                 .Select(r => r.Folder).Distinct().ToList();
        if (needs.Count > 0)
        {
            MessageBox.Show(this, T("Choose the block (Block column) for: " + string.Join(", ", needs.Take(5)) + (needs.Count > 5 ? " ..." : "") + ".\n\nThese rows are set to Block / Block + text but have no block yet.", "Pilih bloknya (kolom Blok) untuk: " + string.Join(", ", needs.Take(5)) + (needs.Count > 5 ? " ..." : "") + ".\n\nBaris ini diset Blok / Blok + teks tetapi belum ada bloknya."), T("Import KMZ", "Import KMZ"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Runs only after the check passes, so a refused import leaves Options as it was.
        ReadOptions();
        // Replaces the previous "Last used" mapping; SetKmz restores it when the next file is
        // loaded.
        Options.Mappings.RemoveAll(m => m.Name == "Last used");
        Options.Mappings.Add(ImportMapping.Capture("Last used", Kmz.Rules));
        DialogResult = true;
    }

    /// <summary>
    /// A typed-but-not-confirmed combo edit (Enter is handled, clicking Import is not) still lives
    /// in the editable text box, not in the bound item.
    /// </summary>
    private static void SaveTypedCells(DependencyObject d)
    {
        // Walks the visual tree recursively and, for each editable combo box, writes its Text
        // binding back to the source.
        if (d is ComboBox { IsEditable: true } combo)
        {
            combo.GetBindingExpression(ComboBox.TextProperty)?.UpdateSource();
        }
        for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(d); i++)
        {
            SaveTypedCells(System.Windows.Media.VisualTreeHelper.GetChild(d, i));
        }
    }

    // ---- A row of the rules table --------------------------------------------------

    /// <summary>
    /// One row of the table: either a folder (group row) or a rule of a folder. Each field
    /// writes to the row's underlying rules, and a "(per folder)" value means they disagree.
    /// </summary>
    public sealed class RowVm : INotifyPropertyChanged
    {
        /// <summary>
        /// Gives the row access to the block and layer lists, and is the target for RowChanged
        /// after edits.
        /// </summary>
        private readonly KmzImportWindow _owner;
        /// <summary>
        /// These are the same ImportRule objects as in Kmz.Rules, so every setter changes the
        /// import directly.
        /// </summary>
        public List<ImportRule> Members { get; }
        public string Name { get; }
        public string From { get; }
        public bool IsGroup { get; }
        public bool ShowOnly { get; init; }
        /// <summary>
        /// Indents 14 units per level; depth 2 gives a left margin of 28.
        /// </summary>
        public Thickness Indent { get; }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Taken from the first member. Mixed is true when the members do not all share one
        /// geometry.
        /// </summary>
        private PlacemarkGeometry Geometry => Members[0].Geometry;
        private bool Mixed => Members.Select(m => m.Geometry).Distinct().Count() > 1;

        public string GeometryText => IsGroup || Mixed ? "" : KmzImportNames.Geometry(Geometry);
        public int Count => Members.Sum(m => m.Count);

        public bool? IsOn
        {
            // Three states: true when all members are on, null when some are, false when none are.
            get => Members.All(m => m.On) ? true : Members.Any(m => m.On) ? null : false;
            set
            {
                foreach (ImportRule m in Members)
                {
                    // Any value other than false, including null from an indeterminate click,
                    // turns every member on.
                    m.On = value != false;
                }
                Changed();
            }
        }

        /// <summary>
        /// Points offer four draw modes, lines only Polyline, and every other geometry only
        /// ClosedPolyline.
        /// </summary>
        private DrawAs[] Draws => Geometry switch
        {
            PlacemarkGeometry.Point => PointDraws,
            PlacemarkGeometry.Line => [DrawAs.Polyline],
            _ => [DrawAs.ClosedPolyline],
        };

        // A new list on every notify would make the combo box lose its SelectedItem, so the old
        // list is kept as long as it holds the same items.
        private List<string>? _drawItems;

        public List<string> DrawItems
        {
            get
            {
                // Puts "(per folder)" first when the members disagree on Draw.
                var list = (Same(m => m.Draw.ToString()) == null ? [PerFolder] : Array.Empty<string>()).Concat(Draws.Select(KmzImportNames.DrawTitle)).ToList();
                if (_drawItems is null || !_drawItems.SequenceEqual(list))
                {
                    _drawItems = list;
                }
                return _drawItems;
            }
        }

        public bool DrawEnabled => Geometry == PlacemarkGeometry.Point && !Mixed;

        public string Draw
        {
            get
            {
                string? v = Same(m => m.Draw.ToString());
                // Shows "(per folder)" when the members differ, or when the common value does not
                // parse as a DrawAs.
                return v == null || !Enum.TryParse(v, out DrawAs d) ? PerFolder : KmzImportNames.DrawTitle(d);
            }
            set
            {
                // Ignoring an unchanged value stops a repeated set from notifying again.
                if (value == null || value == Draw)
                {
                    return;
                }
                DrawAs d = Draws.FirstOrDefault(x => KmzImportNames.DrawTitle(x) == value);
                foreach (ImportRule m in Members)
                {
                    // "(per folder)", or a title not among Draws, sets each member back to its own
                    // Auto.Draw. Otherwise all members get the chosen mode.
                    m.Draw = value == PerFolder || !Draws.Contains(d) ? m.Auto.Draw : d;
                }
                Changed();
            }
        }

        public List<string> BlockItems => _owner._ctx.Blocks;

        /// <summary>Only point rows that insert a block show one; the rest would confuse more than help.</summary>
        public bool BlockEnabled => Geometry == PlacemarkGeometry.Point && !Mixed
            && Members.Any(m => ImportPlanner.UsesBlock(m.Draw));

        public string Block
        {
            // Blank when blocks do not apply, and "(per folder)" when the members hold different
            // blocks.
            get => BlockEnabled ? Same(m => m.Block) ?? PerFolder : "";
            // Set passes null for "(per folder)", which puts each member back on its own Auto
            // value; Layer works the same way.
            set => Set(value, (m, v) => m.Block = v ?? m.Auto.Block);
        }

        public List<string> LayerItems => _owner.LayerChoices();

        public string Layer
        {
            get => Same(m => m.Layer) ?? PerFolder;
            set => Set(value, (m, v) => m.Layer = v ?? m.Auto.Layer);
        }

        /// <summary>When different folders disagree, their layers are still visible in the tooltip.</summary>
        public string LayerTip => Same(m => m.Layer) != null ? "" : string.Join(", ", Members.Select(m => m.Layer).Distinct());

        private static string PerFolder => T("(per folder)", "(per folder)");

        private void Set(string value, Action<ImportRule, string?> apply)
        {
            // Null or blank input is ignored, so clearing a combo box keeps the current values.
            if (value == null)
            {
                return;
            }
            string v = value.Trim();
            if (v.Length == 0)
            {
                return;
            }
            // Takes a snapshot of Block and Layer so that only an actual change notifies other
            // rows.
            var before = Members.Select(m => (m.Block, m.Layer)).ToList();
            foreach (ImportRule m in Members)
            {
                apply(m, v == PerFolder ? null : v);
            }
            if (Members.Select(m => (m.Block, m.Layer)).SequenceEqual(before))
            {
                return;
            }
            Changed();
        }

        /// <summary>
        /// Returns the value all members share, or null when they differ or when there are no
        /// members.
        /// </summary>
        private string? Same(Func<ImportRule, string> f) => Members.Select(f).Distinct().Count() == 1 ? f(Members[0]) : null;

        private void Changed()
        {
            // This row's own properties are re-raised first, then the owner re-notifies the other
            // rows and updates the summary.
            Notify();
            _owner.RowChanged(this);
        }

        internal void Notify()
        {
            // Count and GeometryText are not raised, because edits do not change them.
            foreach (string p in new[] { nameof(IsOn), nameof(DrawItems), nameof(Draw), nameof(BlockEnabled), nameof(Block), nameof(Layer), nameof(LayerTip) })
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p));
            }
        }

        public RowVm(KmzImportWindow owner, List<ImportRule> members, string name, string from, bool isGroup, int depth)
        {
            _owner = owner;
            Members = members;
            Name = name;
            From = from;
            IsGroup = isGroup;
            Indent = new Thickness(depth * 14, 0, 0, 0);
        }

        /// <summary>
        /// This order also fills BulkDraw, and OnBulkApply reads a selected index back from it.
        /// </summary>
        public static readonly DrawAs[] PointDraws = [DrawAs.Text, DrawAs.Block, DrawAs.BlockText, DrawAs.Point];
    }
}
