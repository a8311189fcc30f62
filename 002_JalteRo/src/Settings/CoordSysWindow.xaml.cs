/*
 * A WPF dialog lets the user pick a coordinate system code in one of two ways: by building a UTM
 * WGS84 code from a zone and a hemisphere, or by searching the AutoCAD GeoCoordinateSystem
 * library. UTM, tab and result-list changes all lead to UpdateSelection, which rebuilds
 * SelectedCode from the active tab and refreshes the footer and the optional lat/lon preview. The
 * library is read on the first visit to the search tab and cached in a static list that all
 * instances share. ApplyFilter narrows that list by search tokens, and OK normalizes the code
 * before it sets DialogResult.
 */
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using JalteRo.Core.Text;
using JalteRo.Geo;
using JalteRo.Ui;
using Exception = Autodesk.AutoCAD.Runtime.Exception;

namespace JalteRo.Settings;

public partial class CoordSysWindow
{
    // One library row, read via the GeoCoordinateSystem database class.
    public sealed record CsRow(string Code, string Description, string Epsg);

    /// <summary>
    /// Null while nothing valid is chosen; after OK it holds the normalized code, so callers should
    /// read it only when the dialog returned true.
    /// </summary>
    public string? SelectedCode { get; private set; }

    /// <summary>
    /// An empty list cached after a failed read also counts as loaded, so the read is not retried
    /// this session.
    /// </summary>
    private static List<CsRow>? _library;   // cached once per session - the library read is slow
    private readonly Point3d? _previewPoint;
    /// <summary>
    /// Guards UpdateSelection against change events fired while the constructor is still setting
    /// the combo and radios.
    /// </summary>
    private bool _ready;                    // becomes true once the UTM controls are populated

    public CoordSysWindow(string? currentCode, Point3d? previewPoint)
    {
        UiTheme.Apply(this);
        InitializeComponent();
        _previewPoint = previewPoint;

        // Zone numbers 1 to 60 are offered.
        ZoneCombo.ItemsSource = Enumerable.Range(1, 60).ToList();
        // Matching ignores case, so "utm84-49s" selects zone 49 and South.
        var m = Regex.Match(currentCode ?? "", @"^UTM84-(\d{1,2})([NS])$",
            RegexOptions.IgnoreCase);
        if (m.Success)
        {
            ZoneCombo.SelectedItem = int.Parse(m.Groups[1].Value);
            (m.Groups[2].Value.ToUpperInvariant() == "S" ? SouthRadio : NorthRadio).IsChecked = true;
        }
        else
        {
            // A null or empty current code also lands here and gets the zone 48 South default
            // without opening the search tab.
            ZoneCombo.SelectedItem = 48;
            SouthRadio.IsChecked = true;        // Indonesia domain default
            if (!string.IsNullOrEmpty(currentCode))
            {
                SearchBox.Text = currentCode;   // custom code: open the library search on it
                Tabs.SelectedItem = SearchTab;
            }
        }
        _ready = true;
        // One explicit refresh, since events raised before _ready was set were ignored.
        UpdateSelection();
    }

    private void OnUtmChanged(object sender, RoutedEventArgs e) => UpdateSelection();

    private void OnResultChanged(object sender, SelectionChangedEventArgs e) => UpdateSelection();

    // SelectionChanged bubbles up from the inner ListView/ComboBox - react only to
    // the TabControl's own changes
    private void OnTabChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!ReferenceEquals(e.OriginalSource, Tabs)) return;
        // Loads only on the first switch; later visits reuse the cached list.
        if (Tabs.SelectedItem == SearchTab && _library == null)
            LoadLibraryDeferred();
        UpdateSelection();
    }

    // Defer to an idle dispatcher tick so the dialog paints first instead of
    // freezing while the (large) GeoCoordinateSystem library is read
    private void LoadLibraryDeferred()
    {
        SearchStatus.Text = L.T("Loading AutoCAD coordinate system library...",
            "Memuat library sistem koordinat AutoCAD...");
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
        {
            try
            {
                var all = new List<CsRow>();
                foreach (GeoCoordinateSystem cs in GeoCoordinateSystem.CreateAll())
                {
                    // Each library entry is disposed right after its three fields are copied.
                    using (cs)
                    {
                        // A non-positive EPSG number becomes an empty string, so no search token
                        // can match on it.
                        all.Add(new CsRow(cs.ID, cs.Description, cs.EPSGcode > 0 ? cs.EPSGcode.ToString() : ""));
                    }
                }
                _library = all.OrderBy(r => r.Code).ToList();
            }
            catch (Exception ex)
            {
                // Only Autodesk runtime exceptions are caught, through the alias at the top.
                // Returning here skips ApplyFilter, so the error message stays in the status line.
                _library = new List<CsRow>();
                SearchStatus.Text = L.T("Could not read the coordinate system library: ",
                    "Library sistem koordinat tidak bisa dibaca: ") + ex.Message;
                return;
            }
            ApplyFilter();
        }));
    }

    private void OnSearchChanged(object sender, TextChangedEventArgs e)
    {
        // Typing before the load finishes is ignored; the deferred load filters with whatever text
        // is in the box by then.
        if (_library != null) ApplyFilter();
    }

    // Tokens search any of code/description/EPSG code, so "indo tm3" or "23833"
    // both work; capped at 500 rows to keep the list responsive
    private void ApplyFilter()
    {
        if (_library == null) return;
        // An empty box gives no terms, so All is true and every row matches.
        var terms = SearchBox.Text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Every token must match, and an EPSG match must be exact: "238" does not find 23833
        // through the EPSG field.
        var match = _library.Where(r => terms.All(t =>
            r.Code.Contains(t, StringComparison.OrdinalIgnoreCase)
            || r.Description.Contains(t, StringComparison.OrdinalIgnoreCase)
            || r.Epsg == t)).ToList();
        // The status line below reports the full match count, not the 500 shown.
        ResultList.ItemsSource = match.Take(500).ToList();
        SearchStatus.Text = match.Count > 500
            ? L.T($"{match.Count} matches (showing 500). Type more to narrow down, e.g. \"Indonesia TM3\" or an EPSG code.",
                $"{match.Count} cocok (500 ditampilkan). Ketik lebih banyak untuk mempersempit, mis. \"Indonesia TM3\" atau kode EPSG.")
            : L.T($"{match.Count} matches of {_library.Count} coordinate systems.",
                $"{match.Count} cocok dari {_library.Count} sistem koordinat.");
        // A single hit is selected automatically, so OK works without an extra click.
        if (match.Count == 1) ResultList.SelectedIndex = 0;
    }

    // Recompute SelectedCode from whichever tab is active and refresh the
    // footer's selected-code and lat/lon preview lines
    private void UpdateSelection()
    {
        if (!_ready) return;
        // Any tab other than the UTM tab takes its code from the search result list.
        if (Tabs.SelectedItem == UtmTab)
        {
            var zone = ZoneCombo.SelectedItem is int z ? z : (int?)null;
            // For example, zone 48 with South checked gives "UTM84-48S".
            SelectedCode = zone.HasValue
                ? $"UTM84-{zone}{(SouthRadio.IsChecked == true ? "S" : "N")}"
                : null;
        }
        else
            SelectedCode = ResultList.SelectedItem is CsRow r ? r.Code : null;

        SelectedText.Text = SelectedCode == null
            ? L.T("No coordinate system selected", "Belum ada sistem koordinat dipilih")
            : L.T("Selected: ", "Dipilih: ") + SelectedCode;
        PreviewText.Text = BuildPreview();
    }

    // "Drawing point E..., N... -> lat/lon" for the given preview point
    private string BuildPreview()
    {
        if (SelectedCode == null) return "";
        if (_previewPoint is not { } p)
            return L.T("Tip: with something drawn, this shows where the drawing lands on Earth.",
                "Tips: kalau sudah ada gambar, di sini terlihat letak drawing di Bumi.");
        // A failed conversion is treated as the point being outside the system's valid area.
        if (!DrawingGeo.TryToLonLat(SelectedCode, p, out var ll))
            return L.T($"Drawing point E {p.X:F0}, N {p.Y:F0} is outside the valid area of this coordinate system.",
                $"Titik drawing E {p.X:F0}, N {p.Y:F0} di luar area berlaku sistem koordinat ini.");
        // A latitude beyond 85 degrees usually means the wrong zone or hemisphere was chosen.
        var warn = System.Math.Abs(ll.Y) > 85 ? L.T("  (check zone / hemisphere)", "  (cek zona / belahan)") : "";
        return L.T($"Drawing point E {p.X:F0}, N {p.Y:F0} -> lat {ll.Y:F5}, lon {ll.X:F5}{warn}",
            $"Titik drawing E {p.X:F0}, N {p.Y:F0} -> lat {ll.Y:F5}, lon {ll.X:F5}{warn}");
    }

    private void OnOk(object sender, RoutedEventArgs e)
    {
        if (SelectedCode == null)
        {
            MessageBox.Show(this, L.T("Select a coordinate system first.", "Pilih sistem koordinat dulu."),
                Title, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // A null result means the code is unknown, so the dialog stays open.
        var canon = DrawingGeo.NormalizeCode(SelectedCode);
        if (canon == null)
        {
            MessageBox.Show(this, L.T($"{SelectedCode} is not in AutoCAD's coordinate system library.", $"{SelectedCode} tidak ada di library sistem koordinat AutoCAD."),
                Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        SelectedCode = canon;
        // The canonical code is stored first, so the caller reads that form once the dialog
        // closes.
        DialogResult = true;
    }
}
