using System.Windows;
using System.Windows.Controls;
using JalteRo.Core.Hpdb;
using JalteRo.Core.Summary;
using JalteRo.Core.Text;
using JalteRo.Ui;

namespace JalteRo.Tools;

/// <summary>
/// The whole DESIGN SUMMARY job in one dialog: the area, the KOP block, and the values
/// per FDT - shown the way they appear on the sheet. Nothing in the drawing is changed
/// here; the caller writes the values and makes the missing layouts when this returns OK.
/// </summary>
public partial class SummaryWindow : Window
{
    private readonly List<SummaryFdt> _fdts;
    private readonly string _drawing;
    private readonly Func<double, double, HpdbAddress?>? _lookup;
    private readonly KopContext _ctx;
    /// <summary>
    /// This is keyed by FDT number, so two FDTs with the same number would share one entry.
    /// </summary>
    private readonly Dictionary<int, SummaryEntry> _entries = [];

    /// <summary>
    /// The values to write, one per FDT chosen with OK or Write all.
    /// </summary>
    public List<SummaryWrite> Result { get; } = [];

    /// <summary>
    /// The drawing-level choices: the area, the type, the KOP block, the date and the zoom.
    /// </summary>
    public KopChoice? Kop { get; private set; }
    /// <summary>The KOP picker action that closed the dialog, and the name it was asked
    /// for (KopAction/KopActionName).</summary>
    public KopStyleAction KopAction { get; private set; }
    public string KopActionName { get; private set; } = "";

    public SummaryWindow() : this([], "", new KopContext(), null) { }

    /// <summary>The table being filled - one row per <see cref="DesignSummary.Rows"/>, shown
    /// as in the drawing: label, unit, Calculated and the typed value.</summary>
    private List<SummaryRowVm> _rows = [];

    public SummaryWindow(List<SummaryFdt> fdts, string drawing, KopContext ctx,
        Func<double, double, HpdbAddress?>? lookup)
    {
        UiTheme.Apply(this);
        InitializeComponent();
        _fdts = fdts;
        _drawing = drawing;
        _ctx = ctx;
        _lookup = lookup;

        // Cache slot 0 holds the area, written back by Finish and OnKopRequested. FDT entries use
        // their own numbers as slots, so an FDT numbered 0 would share it.
        AreaBox.Text = ctx.Area.Length > 0 ? ctx.Area : SummaryCache.Get(drawing, 0)?.Title ?? "";
        foreach (SummaryFdt f in fdts)
        {
            // A remembered entry is used as it is; otherwise the title comes from the
            // area and the address from the FDT.
            SummaryEntry e = SummaryCache.Get(drawing, f.Num)
                ?? new SummaryEntry { Title = JalteRo.Core.Summary.Kop.Title(AreaBox.Text.Trim(), f.Num, f.Mti), Address = f.Address };
            if (e.Title.Length > 0) e.Title = JalteRo.Core.Summary.Kop.Title(e.Title, f.Num, f.Mti);
            _entries[f.Num] = SummaryValues.Prepare(e, f);
        }

        DateBox.Text = ctx.Date.Length > 0 ? ctx.Date : JalteRo.Core.Summary.Kop.Date(DateTime.Today);
        // A null AsBuilt counts as As-Built. null or true gives index 1, and false gives index 0.
        TypeCombo.SelectedIndex = ctx.AsBuilt != false ? 1 : 0;
        Kops.Reload = ctx.ReloadKops;
        Kops.Rename = ctx.RenameKop;
        Kops.Delete = ctx.DeleteKop;
        Kops.SaveToMine = ctx.SaveKopToMine;
        Kops.EditorAllowed = ctx.EditorAllowed;
        Kops.Requested += OnKopRequested;
        // The KOP asked for first, then the one on the sheets (its PC copy if there
        // is one), then the default.
        string? selectKop = ctx.CurrentOnPc ?? (ctx.CurrentStyle.Length > 0 ? ctx.CurrentStyle : null);
        // SelectKop wins, then the PC copy or the style on the sheets, then DefaultStyle.
        Kops.Load(ctx.Kops, ctx.SelectKop ?? selectKop ?? ctx.DefaultStyle);
        if (ctx.CurrentNewer && ctx.CurrentOnPc != null)
            Kops.ShowNewer(L.T(
                $"The sheets in this drawing use an older \u201c{ctx.CurrentStyle}\u201d. This PC has a newer \u201c{ctx.CurrentOnPc}\u201d.",
                $"Sheet di drawing ini memakai \u201c{ctx.CurrentStyle}\u201d yang lebih lama. PC ini punya \u201c{ctx.CurrentOnPc}\u201d yang lebih baru."));
        Kops.SelectionChanged += UpdateKopHint;

        // Zooming to the ANNOTATION copy is offered, and on, only when the drawing
        // has copies.
        ZoomCopyCheck.IsEnabled = ctx.AnnotationBoxes.Count > 0;
        // Checked by default exactly when it can be used.
        ZoomCopyCheck.IsChecked = ZoomCopyCheck.IsEnabled;
        if (ctx.AnnotationBoxes.Count == 0)
            ZoomCopyCheck.Content = L.T(
                "Zoom to the ANNOTATION copy (none found - make them with KJTANNOTATE)",
                "Zoom ke salinan ANNOTATION (tidak ada - buat dengan KJTANNOTATE)");

        FdtCombo.ItemsSource = fdts;
        // With one FDT only Write all shows. It is IsDefault, so Enter writes every FDT.
        WriteButton.Visibility = fdts.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
        UpdateKopHint();
        _ready = true;
        // This runs after _ready is set, so the selection change fills the fields for the first
        // FDT. Keep returns at once because _current is still null.
        if (fdts.Count > 0) FdtCombo.SelectedIndex = 0;
    }

    private bool _ready;

    /// <summary>
    /// Shows the highlighted FDT: its sheet, title, address and table.
    /// </summary>
    private void OnFdtChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Setting AreaBox.Text and ItemsSource in the constructor can raise the change events
        // before _entries is filled. Without this guard the lookups in _entries would throw
        // KeyNotFoundException.
        if (!_ready) return;
        // This must run before _current is reassigned. Otherwise the typed title, address and
        // values of the FDT being left are lost, or stored under the new one.
        Keep();
        _current = FdtCombo.SelectedItem as SummaryFdt;
        if (_current == null) return;
        SummaryEntry e0 = _entries[_current.Num];

        Header.Subtitle = !_current.LayoutExists
            ? _ctx.Template != null
                ? L.T($"Sheet \"{_current.Layout}\" will be made (copy of \"{_ctx.Template}\")",
                    $"Sheet \"{_current.Layout}\" akan dibuat (salinan \"{_ctx.Template}\")")
                : L.T("Sheet \"" + _current.Layout + "\" will be made with the KOP below",
                    "Sheet \"" + _current.Layout + "\" akan dibuat dengan KOP di bawah")
            : _current.HasTable
                ? L.T("Sheet \"" + _current.Layout + "\" - values replace the ones in its DESIGN SUMMARY",
                    "Sheet \"" + _current.Layout + "\" - nilai menggantikan yang ada di DESIGN SUMMARY-nya")
                : L.T("Sheet \"" + _current.Layout + "\" has no DESIGN SUMMARY yet - it is drawn in the bottom-left corner",
                    "Sheet \"" + _current.Layout + "\" belum punya DESIGN SUMMARY - digambar di sudut kiri bawah");
        // An empty remembered title or address falls back to the FDT's own.
        TitleBox.Text = e0.Title.Length > 0 ? e0.Title : _current.Title;
        AddressBox.Text = e0.Address.Length > 0 ? e0.Address : _current.Address;
        PreAbdCheck.IsChecked = e0.PreAbd;
        // One row per point of the table: label, unit, what the FDT calculated and
        // what was typed for it.
        _rows = DesignSummary.Rows.Select(r => new SummaryRowVm
        {
            Key = r.Key,
            Label = r.Label.Trim(),
            Unit = r.Unit,
            Calculated = DesignSummary.Format(_current.Calculated.GetValueOrDefault(r.Key)),
            Derived = DesignSummary.Derived.Contains(r.Key),
            PreAbd = e0.Values.GetValueOrDefault(r.Key, "")
        }).ToList();
        Grid.ItemsSource = _rows;
        // Only typed rows get a handler. FillTotals writes the derived rows, so a handler on them
        // would call FillTotals again. The handlers sit on the new row objects, so rows from an
        // earlier FDT no longer trigger anything.
        foreach (SummaryRowVm r in _rows.Where(r => !r.Derived))
            r.PropertyChanged += (_, _) => FillTotals();

        LookupButton.IsEnabled = _lookup != null && _current.Location != null;
        NoteText.Text = _current.Note;
        UpdatePreAbd();
        StatusText.Text = "";
    }

    /// <summary>
    /// The area name goes in every FDT's title.
    /// </summary>
    private void OnAreaChanged(object? sender, TextChangedEventArgs e)
    {
        if (!_ready) return;
        // The highlighted FDT is kept first. Every FDT's title is then rebuilt from the area,
        // which also replaces titles the user typed.
        Keep();
        string area = AreaBox.Text.Trim();
        foreach (SummaryFdt f in _fdts)
            _entries[f.Num].Title = JalteRo.Core.Summary.Kop.Title(area, f.Num, f.Mti);
        if (_current != null)
            TitleBox.Text = _entries[_current.Num].Title;
    }

    /// <summary>
    /// What will happen to the sheets.
    /// </summary>
    private void UpdateKopHint()
    {
        int missing = _fdts.Count(f => !f.LayoutExists);
        string chosen = Kops.Selected?.Name ?? _ctx.DefaultStyle;
        // This is case-insensitive, and the PC copy's name is compared in place of the sheet style
        // when there is one.
        bool same = chosen.Equals(_ctx.CurrentOnPc ?? _ctx.CurrentStyle, StringComparison.OrdinalIgnoreCase);
        string s;
        if (_ctx.Template == null)
            s = L.T($"No FDT sheet in the drawing yet: {missing} sheet(s) will be made with \u201c{chosen}\u201d (A3, map zoomed to the FDT, DESIGN SUMMARY table).",
                $"Belum ada sheet FDT di drawing: {missing} sheet akan dibuat dengan \u201c{chosen}\u201d (A3, peta di-zoom ke FDT, tabel DESIGN SUMMARY).");
        else
        {
            s = same ? L.T("The sheets keep \u201c" + chosen + "\u201d.", "Sheet tetap memakai \u201c" + chosen + "\u201d.")
                     : L.T("The sheets get \u201c" + chosen + "\u201d. Page, date, drawing name and FDT coordinates are kept.",
                         "Sheet mendapat \u201c" + chosen + "\u201d. Halaman, tanggal, nama gambar dan koordinat FDT tetap.");
            if (missing > 0) s += " " + L.T($"{missing} missing FDT sheet(s) will be made as copies of \u201c{_ctx.Template}\u201d.",
                $"{missing} sheet FDT yang belum ada akan dibuat sebagai salinan \u201c{_ctx.Template}\u201d.");
            if (!_ctx.HasKop) s += " " + L.T("No KOP block found on \u201c" + _ctx.Template + "\u201d (KJTSETTINGS > KOP block).",
                "Tidak ada blok KOP di \u201c" + _ctx.Template + "\u201d (KJTSETTINGS > KOP block).");
        }
        KopHint.Text = s;
    }

    private void OnKopRequested(KopStyleAction action, string name)
    {
        Keep();
        foreach (SummaryFdt f in _fdts)
            SummaryCache.Save(_drawing, f.Num, _entries[f.Num]);
        // The typed values and the area are cached before closing. Result stays empty and Kop
        // stays null on this path, so the caller reads KopAction and KopActionName instead.
        SummaryCache.Save(_drawing, 0, new SummaryEntry { Title = AreaBox.Text.Trim() });
        KopAction = action;
        KopActionName = name;
        DialogResult = true;
    }

    /// <summary>
    /// The highlighted FDT - the one whose numbers are shown.
    /// </summary>
    private SummaryFdt? _current;

    /// <summary>
    /// The typed column can be edited only while Pre-Abd is checked.
    /// </summary>
    private void OnPreAbdChanged(object sender, RoutedEventArgs e) => UpdatePreAbd();

    private void UpdatePreAbd()
    {
        // While the column is read-only, FillTotals clears the derived cells. Typed cells keep
        // their text.
        PreAbdColumn.IsReadOnly = PreAbdCheck.IsChecked != true;
        FillTotals();
    }

    /// <summary>
    /// Fills the derived cells from the typed cells, through SummaryValues.Final.
    /// </summary>
    private void FillTotals()
    {
        if (_current == null) return;
        bool preAbd = PreAbdCheck.IsChecked == true;
        Dictionary<string, string> typed = _rows.Where(r => !r.Derived && r.PreAbd.Trim().Length > 0)
            .ToDictionary(r => r.Key, r => r.PreAbd.Trim());
        Dictionary<string, string> final = SummaryValues.Final(_current.Calculated, preAbd, typed);
        // The derived cells stay empty while Pre-Abd is not checked.
        foreach (SummaryRowVm r in _rows.Where(r => r.Derived))
        {
            // When Pre-Abd is on, Final must return every derived key. Otherwise this indexer
            // throws KeyNotFoundException.
            string want = preAbd ? final[r.Key] : "";
            // Assigning only on a change avoids needless PropertyChanged events.
            if (r.PreAbd != want) r.PreAbd = want;
        }
    }

    private void OnBeginningEdit(object? sender, DataGridBeginningEditEventArgs e)
    {
        // Derived rows are computed, not typed.
        if (e.Row.Item is SummaryRowVm { Derived: true }) e.Cancel = true;
    }

    /// <summary>
    /// Keeps what the highlighted FDT shows before switching away from it.
    /// </summary>
    private void Keep()
    {
        if (_current == null) return;
        // The cell and then the row are committed so text still in the editor reaches
        // SummaryRowVm.PreAbd before _rows is read.
        Grid.CommitEdit(DataGridEditingUnit.Cell, true);
        Grid.CommitEdit(DataGridEditingUnit.Row, true);
        // The whole entry is replaced. Derived rows and blank cells are not stored, so blanking a
        // cell removes its value.
        _entries[_current.Num] = new SummaryEntry
        {
            PreAbd = PreAbdCheck.IsChecked == true,
            Title = TitleBox.Text.Trim(),
            Address = AddressBox.Text.Trim(),
            Values = _rows.Where(r => !r.Derived && r.PreAbd.Trim().Length > 0)
                .ToDictionary(r => r.Key, r => r.PreAbd.Trim())
        };
    }

    /// <summary>
    /// Looks up the address of the highlighted FDT from its location.
    /// </summary>
    private async void OnLookup(object sender, RoutedEventArgs e)
    {
        // This returns when there is no FDT, no location or no lookup. Otherwise the location
        // tuple is deconstructed into lat and lon.
        if (_current?.Location is not (double lat, double lon) || _lookup == null) return;
        LookupButton.IsEnabled = false;
        StatusText.Text = L.T("Looking up the address...", "Mencari alamat...");
        try
        {
            // The lookup runs off the UI thread. The await resumes on the UI thread, so the text
            // boxes can be set below.
            HpdbAddress? found = await Task.Run(() => _lookup(lat, lon));
            if (found == null)
            {
                StatusText.Text = L.T("No address found (no internet, or the lookup failed).", "Alamat tidak ditemukan (tidak ada internet, atau pencarian gagal).");
                return;
            }
            AddressBox.Text = FormatAddress(found);

            // The city already in the title is not added twice; a title the user
            // has typed is never replaced, only completed.
            string city = CityName(found.City);
            // Both sides are upper case. "FDT 3 TASIK" with city "Kota Tasikmalaya" does not
            // contain TASIKMALAYA, so it becomes "FDT 3 TASIK TASIKMALAYA".
            if (city.Length > 0 && !TitleBox.Text.ToUpperInvariant().Contains(city))
                TitleBox.Text = (TitleBox.Text.Trim() + " " + city).Trim();
            StatusText.Text = $"Kecamatan {found.District}, {found.City} {found.PostalCode}";
        }
        finally
        {
            // The button comes back also after "not found" and after an exception.
            LookupButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Road, subdistrict, "Kec." district and city, then province and postal code;
    /// empty parts are left out.
    /// </summary>
    public static string FormatAddress(HpdbAddress a)
    {
        // Road "Jl. A", no subdistrict, district "Cibeureum", city "Kota Tasikmalaya", province
        // "Jawa Barat" and postal code "46196" give "Jl. A, Kec. Cibeureum, Kota Tasikmalaya, Jawa
        // Barat 46196".
        List<string?> parts = [a.Road, a.Subdistrict, a.District is { Length: > 0 } d ? "Kec. " + d : null, a.City];
        string zip = string.Join(" ", new[] { a.Province, a.PostalCode }.Where(s => !string.IsNullOrWhiteSpace(s)));
        // An empty province-and-postal-code part is dropped here like any other.
        return string.Join(", ", parts.Append(zip).Where(s => !string.IsNullOrWhiteSpace(s)));
    }

    /// <summary>
    /// "Kota Tasikmalaya" / "Kabupaten Majalengka" -> TASIKMALAYA / MAJALENGKA.
    /// </summary>
    private static string CityName(string? city)
    {
        string c = (city ?? "").Trim();
        // Each prefix is tried in turn and cut at most once. "Kabupaten Majalengka" loses
        // "Kabupaten " and then no longer starts with "Kab. ".
        foreach (string p in new[] { "Kota ", "Kabupaten ", "Kab. " })
            if (c.StartsWith(p, StringComparison.OrdinalIgnoreCase)) c = c[p.Length..];
        return c.ToUpperInvariant();
    }

    /// <summary>
    /// Writes the highlighted FDT only (OK).
    /// </summary>
    private void OnWrite(object sender, RoutedEventArgs e) =>
        Finish(_current == null ? [] : [_current]);

    /// <summary>
    /// Writes every FDT.
    /// </summary>
    private void OnWriteAll(object sender, RoutedEventArgs e) => Finish(_fdts);

    private void Finish(List<SummaryFdt> which)
    {
        Keep();
        // A value that is not a number stops the write.
        foreach (SummaryFdt f in which)
        {
            // Only the FDTs being written are checked, and only their typed values. A failure
            // returns before anything is cached or Result is filled.
            List<string> bad = _entries[f.Num].Values
                .Where(kv => !DesignSummary.TryParse(kv.Value, out _)).Select(kv => kv.Key).ToList();
            if (bad.Count > 0)
            {
                StatusText.Text = L.T(
                    $"FDT {f.Num}: not a number in {string.Join(", ", bad.Select(k => DesignSummary.Rows.First(r => r.Key == k).Label.Trim()))}.",
                    $"FDT {f.Num}: bukan angka di {string.Join(", ", bad.Select(k => DesignSummary.Rows.First(r => r.Key == k).Label.Trim()))}.");
                return;
            }
        }
        // Every FDT's entry is cached, not only the ones written.
        foreach (SummaryFdt f in _fdts)
            SummaryCache.Save(_drawing, f.Num, _entries[f.Num]);
        SummaryCache.Save(_drawing, 0, new SummaryEntry { Title = AreaBox.Text.Trim() });

        // No block when the sheets keep their own KOP (unless the newer PC copy is
        // wanted) or when the chosen one lives only in the drawing.
        string chosen = Kops.Selected?.Name ?? _ctx.DefaultStyle;
        // && binds tighter than ||, and ?: binds loosest. The test is ((template && same KOP &&
        // !UseNewer) || drawing-only) ? "" : chosen. An empty block means the sheets keep what
        // they have.
        string block = _ctx.Template != null && chosen.Equals(_ctx.CurrentOnPc ?? _ctx.CurrentStyle, StringComparison.OrdinalIgnoreCase)
                       && !Kops.UseNewer || Kops.Selected?.Kind == KopKind.DrawingOnly ? "" : chosen;
        Kop = new KopChoice(AreaBox.Text.Trim(), TypeCombo.SelectedIndex == 1, block, DateBox.Text.Trim(), true,
            ZoomCopyCheck.IsChecked == true);
        foreach (SummaryFdt f in which)
        {
            SummaryEntry e0 = _entries[f.Num];
            Result.Add(new SummaryWrite(f,
                SummaryValues.Final(f.Calculated, e0.PreAbd, e0.Values),
                e0.Title, e0.Address));
        }
        DialogResult = true;
    }
}

/// <summary>
/// One line of the summary table: the point's label and unit the way the sheet prints
/// them, Calculated as the FDT computed it, and the cell being filled.
/// </summary>
public sealed class SummaryRowVm : System.ComponentModel.INotifyPropertyChanged
{
    private string _preAbd = "";
    public string Key { get; set; } = "";
    public string Label { get; set; } = "";
    public string Unit { get; set; } = "";
    public string Calculated { get; set; } = "";
    public bool Derived { get; set; }
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// What was typed, or the computed value of a derived row.
    /// </summary>
    public string PreAbd
    {
        get => _preAbd;
        set
        {
            // This also stops FillTotals from re-raising events when it assigns an unchanged
            // value.
            if (_preAbd == value) return;
            _preAbd = value;
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(PreAbd)));
        }
    }
}
