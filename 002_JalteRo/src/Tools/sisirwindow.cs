using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls.Primitives;
using JalteRo.Core.Export;
using JalteRo.Core.Sisir;
using JalteRo.Core.Text;
using JalteRo.Ui;

namespace JalteRo.Tools;

/// <summary>
/// The system-engineer's desk: every value the export uses is on this screen
/// and can be read and changed.
/// </summary>
public partial class SisirWindow : Window
{
    private readonly List<SisirItem> _items;
    private readonly SisirRules _rules;
    private readonly bool _ready;   // set once the window is filled, so an
                                    // event that fires while it is still
                                    // building sees nothing half-made
    private SisirItem? _current;    // the FDT whose form is on screen

    public SisirChoice? Choice { get; private set; }

    public SisirWindow()
        : this(new(), [], new(), "AREA", "", "")
    {
    }

    public SisirWindow(
        List<SisirItem> items,
        List<SisirWarning> warnings,
        SisirRules rules,
        string area,
        string pptx,
        string xlsx,
        bool typical = true,
        string project = "",
        string drawingType = "")
    {
        UiTheme.Apply(this);
        InitializeComponent();

        // typical topology: one FDT's OLT, feeder and joint-box values stand
        // for every FDT
        TypicalCheck.IsChecked = typical;

        _items = items;
        _rules = rules;

        FdtList.ItemsSource = _items;
        WarnList.ItemsSource = warnings;
        WarnTitle.Text = warnings.Count == 0
            ? L.T("WARNINGS (none)", "PERINGATAN (tidak ada)")
            : L.T($"WARNINGS ({warnings.Count})", $"PERINGATAN ({warnings.Count})");

        AreaBox.Text = area;
        PptxBox.Text = pptx;
        ProjectBox.Text = project;
        DrawingTypeBox.Text = drawingType;
        XlsxBox.Text = xlsx;

        // _ready turns true only after every field is filled. Setting TypicalCheck above already
        // raised OnTypicalChanged, and that handler must do nothing while _items is still unset.
        // The SelectedIndex change below has to run after this line so that it fills the form.
        _ready = true;
        // With no FDTs nothing is selected, _current stays null, and the field handlers do
        // nothing.
        if (_items.Count > 0)
        {
            FdtList.SelectedIndex = 0;
        }
    }

    private void OnFdtChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (!_ready)
        {
            return;
        }
        if (_current is not null)
        {
            // Read has to run before _current moves on, because the boxes still hold the previous
            // FDT's values. Done the other way round, those values would be written into the newly
            // selected FDT.
            Read(_current);          // keep what the engineer typed
        }
        _current = FdtList.SelectedItem as SisirItem;
        if (_current is not null)
        {
            Show(_current);
        }
    }

    /// <summary>
    /// An indeterminate check state counts as not typical.
    /// </summary>
    private bool Typical => TypicalCheck.IsChecked == true;

    /// <summary>The first FDT, whose OTB / PON start the rest continue from.</summary>
    private bool IsFirst(SisirItem item) => _items.Count > 0 && ReferenceEquals(_items[0], item);

    // -------------------------------------------------------------- screen

    private void Show(SisirItem item)
    {
        var f = item.Feeder;
        bool editable = !Typical || IsFirst(item);

        FeederTitle.Text = Typical
            ? L.T("FEEDER / OLT - ALL FDTs (typical)  |  ports: " + item.Fdt.Id,
                  "FEEDER / OLT - SEMUA FDT (tipikal)  |  port: " + item.Fdt.Id)
            : "FEEDER / OLT - " + item.Fdt.Id;
        TypicalHint.Text = !Typical
            ? L.T("Not ticked: each FDT is filled in on its own (pick the FDT on the left).",
                  "Tidak dicentang: tiap FDT diisi sendiri (pilih FDT di kiri).")
            : editable
                ? L.T($"Applies to {_items.Count} FDTs. First OTB / PON port = the first FDT; the next FDTs continue automatically.",
                      $"Berlaku untuk {_items.Count} FDT. First OTB / PON port = FDT pertama; FDT berikutnya lanjut otomatis.")
                : L.T("Applies to every FDT. This FDT's OTB / PON ports continue automatically from the previous FDT (change them on the first FDT).",
                      "Berlaku untuk semua FDT. OTB / PON port FDT ini lanjut otomatis dari FDT sebelumnya (ubah di FDT pertama).");
        // in typical mode only the first FDT's OTB / PON ports can be changed;
        // the others continue from the FDT before them
        OtbBox.IsEnabled = editable;
        PonBox.IsEnabled = editable;
        // In typical mode Chain already spreads the values, so the copy button is hidden.
        CopyRow.Visibility = Typical ? Visibility.Collapsed : Visibility.Visible;

        OltNameBox.Text = f.OltName;
        OltCodeBox.Text = f.OltCode;
        PopBox.Text = f.PopCode;
        FeederBox.Text = f.Feeder;
        FeederCoresBox.Text = f.FeederCores.ToString(CultureInfo.InvariantCulture);
        JbBox.Text = f.JointBox;
        BranchBox.Text = f.BranchCores.ToString(CultureInfo.InvariantCulture);
        OltToBox.Text = Num(f.OltToJb);
        JbToBox.Text = Num(f.JbToFdt);
        OtbBox.Text = f.OtbStart.ToString(CultureInfo.InvariantCulture);
        PonBox.Text = f.PonStart;
        CityBox.Text = f.City;
        ClusterBox.Text = f.Cluster;
        NumberBox.Text = item.Number.ToString(CultureInfo.InvariantCulture);
        SfCableBox.Text = f.SfCable;

        ShowPreview(item);
    }

    /// <summary>A number as it is typed back in - never with a comma for a dot's locale.</summary>
    private static string Num(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>
    /// A comma is read as a decimal point, so "12,5" gives 12.5. Negative or unreadable text keeps
    /// the previous value.
    /// </summary>
    private static double ParseNum(string s, double def) =>
        double.TryParse(s.Trim().Replace(',', '.'), System.Globalization.NumberStyles.Float,
            CultureInfo.InvariantCulture, out double v) && v >= 0 ? v : def;

    /// <summary>Take what the engineer typed back into the object.</summary>
    private void Read(SisirItem item)
    {
        var f = item.Feeder;
        f.OltName = OltNameBox.Text.Trim();
        f.OltCode = OltCodeBox.Text.Trim();
        f.PopCode = PopBox.Text.Trim();
        f.Feeder = FeederBox.Text.Trim();
        // The cast drops any fraction, so "24.9" becomes 24 cores.
        f.FeederCores = (int)ParseNum(FeederCoresBox.Text, f.FeederCores);
        f.JointBox = JbBox.Text.Trim();
        f.BranchCores = (int)ParseNum(BranchBox.Text, f.BranchCores);
        f.OltToJb = ParseNum(OltToBox.Text, f.OltToJb);
        f.JbToFdt = ParseNum(JbToBox.Text, f.JbToFdt);
        // In typical mode the other FDTs' OTB / PON boxes are disabled and only show chained
        // values, so they are not read back.
        if (!Typical || IsFirst(item))
        {
            // The OTB start is never below 1, so "0" becomes 1.
            f.OtbStart = Math.Max(1, (int)ParseNum(OtbBox.Text, f.OtbStart));
            // A blank PON box keeps the previous start.
            f.PonStart = PonBox.Text.Trim().Length > 0 ? PonBox.Text.Trim() : f.PonStart;
        }
        f.City = CityBox.Text.Trim();
        f.Cluster = ClusterBox.Text.Trim();
        f.SfCable = SfCableBox.Text.Trim();
        // The list items show the item itself, which has no change notice, so a new number needs
        // Refresh to show its new name.
        if (int.TryParse(NumberBox.Text.Trim(), out int n) && n > 0 && n != item.Number)
        {
            item.Number = n;                // the name derives from the number
            FdtList.Items.Refresh();
        }

        // Every edit in typical mode spreads at once to all FDTs, whichever FDT is on screen.
        if (Typical)
        {
            Chain(item);
        }
    }

    /// <summary>
    /// Carry the shared feeder block on to every FDT, each continuing its OTB
    /// and PON ports from the one before, starting from the first FDT's.
    /// </summary>
    private void Chain(SisirItem source)
    {
        if (_items.Count == 0)
        {
            return;
        }
        var shared = source.Feeder.Clone();
        // In typical mode the source may be a later FDT whose OTB / PON were themselves chained,
        // so the chain always restarts from the first FDT's values.
        shared.OtbStart = _items[0].Feeder.OtbStart;   // the engineer's start is the floor
        shared.PonStart = _items[0].Feeder.PonStart;
        FeederChain.Apply(_items.Select(i => (i.Fdt, i.Feeder)).ToList(), shared, _rules);
    }

    private void OnTypicalChanged(object sender, System.Windows.RoutedEventArgs e)
    {
        if (!_ready || _current is null)
        {
            return;
        }
        if (Typical)
        {
            // a fresh ticking aligns every FDT with the one on screen
            Chain(_current);
            StatusText.Text = L.T($"OLT / feeder data of {_current.Fdt.Id} used for all {_items.Count} FDTs.",
                                  $"Data OLT / feeder {_current.Fdt.Id} dipakai untuk semua {_items.Count} FDT.");
        }
        // Unticking only redraws the form. The chained values stay until they are edited.
        Show(_current);
    }

    /// <summary>What the export will write, for this FDT, where it cannot be a guess.</summary>
    private void ShowPreview(SisirItem item)
    {
        // read into the FDT first, or the preview shows last FDT's numbers
        SisirBuilder.ApplyFeeder(item.Fdt, item.Feeder.FeederLength, _rules);

        var rows = item.Fdt.Cables.SelectMany(c => c.Fats.Select(f =>
        {
            string cable = c.Name + " " + c.Type;
            string fat = f.Id;
            string dist = Math.Round(f.Chainage).ToString(CultureInfo.InvariantCulture);
            // Only the text before the first '<' is kept. A label with no '<' is shown whole.
            string core = f.CoreLabel.Split('<')[0];
            int port = f.Port;
            string spl = $"L{f.Splitter} out {f.Outputs}";
            string otb = ManagementCore.OtbPort(item.Feeder,
                               ManagementCore.FeederCore(item.Feeder, f.Splitter)).Split('-').Last();
            // A FAT without a dBm value shows an empty cell.
            string dbm = f.Dbm is { } d ? PowerBudget.Format(d) : "";
            return new PreviewRow(cable, fat, dist, core, port, spl, otb, dbm);
        })).ToList();
        Preview.ItemsSource = rows;

        // DefaultIfEmpty stops Min from throwing when no FAT has a dBm value. In that case the
        // title shows the lowest level as 0.
        double lowest = item.Fdt.Fats.Where(f => f.Dbm.HasValue).Select(f => f.Dbm!.Value).DefaultIfEmpty().Min();
        ShowResult(item);
        // Same guard, so an FDT with no FATs shows 0 splitters.
        PreviewTitle.Text = $"PREVIEW - {rows.Count} FAT, {item.Fdt.Fats.Select(f => f.Splitter).DefaultIfEmpty(0).Max()} splitter, " +
                            L.T($"feeder {Num(item.Feeder.FeederLength)} m, lowest dBm {PowerBudget.Format(lowest)}",
                                $"feeder {Num(item.Feeder.FeederLength)} m, dBm terendah {PowerBudget.Format(lowest)}");
    }

    /// <summary>
    /// What this FDT makes of what has been typed in - in words, not as a
    /// formula to be decoded.
    /// </summary>
    private void ShowResult(SisirItem item)
    {
        var f = item.Feeder;
        int fats = item.Fdt.Fats.Count();
        int ports = FeederChain.Splitters(item.Fdt);
        int fatsPerPort = _rules.FatsPerSplitter;
        var spare = _rules.SpareFeederCores;
        // This is the last feeder core this FDT takes: its splitter ports first, then the spare
        // cores after them.
        int usedThrough = ManagementCore.FeederCore(f, ports + spare.Count);

        var rows = new List<(string, string)>
        {
            ("FAT", L.T($"{fats} FAT  ->  {ports} OLT port(s)   ({fatsPerPort} FAT per port, FDT splitter 1:{_rules.SplitterOutputs})",
                        $"{fats} FAT  ->  {ports} port OLT   ({fatsPerPort} FAT per port, splitter FDT 1:{_rules.SplitterOutputs})")),
            (L.T("OLT ports", "Port OLT"),
             ports > 0 ? $"{ManagementCore.PonPort(f, 1)}  ...  {ManagementCore.PonPort(f, ports)}" : "-"),
            (L.T("Feeder cores / OTB ports", "Core feeder / port OTB"),
             $"{f.OtbStart:000}  ...  {usedThrough:000}" +
             (spare.Count > 0
                 ? "   (" + string.Join(", ", spare.Select((n, j) =>
                        $"{ManagementCore.FeederCore(f, ports + j + 1):000} = {n}")) + ")"
                 : "")),
            (L.T("Core Feeder text", "Teks Core Feeder"), ManagementCore.CoreText(f, k: 1).Replace("\n<>\n", "  <>  ")),
            (L.T("Next FDT starts at", "FDT berikutnya mulai di"),
             L.T($"core {usedThrough + 1:000}, OLT port {ManagementCore.PonPort(f, ports + 1)}",
                 $"core {usedThrough + 1:000}, port OLT {ManagementCore.PonPort(f, ports + 1)}"))
        };

        // the range all FDTs together take up
        int lastCore = usedThrough;
        // Outside typical mode, or with a single FDT, the overflow check below only looks at this
        // FDT's own cores.
        if (Typical && _items.Count > 1)
        {
            var last = _items[^1];
            int lastPorts = FeederChain.Splitters(last.Fdt);
            lastCore = ManagementCore.FeederCore(last.Feeder, lastPorts + spare.Count);
            var first = _items[0].Feeder;
            rows.Add((L.T($"All {_items.Count} FDTs", $"Semua {_items.Count} FDT"),
                      L.T($"cores {first.OtbStart:000} ... {lastCore:000}, OLT ports {first.PonStart} ... {ManagementCore.PonPort(last.Feeder, lastPorts)}",
                          $"core {first.OtbStart:000} ... {lastCore:000}, port OLT {first.PonStart} ... {ManagementCore.PonPort(last.Feeder, lastPorts)}")));
        }

        ResultTitle.Text = L.T("WHAT THIS MAKES - " + item.Fdt.Id, "HASILNYA - " + item.Fdt.Id);
        ResultGrid.Children.Clear();
        // Both the children and the row definitions are cleared, or rows would pile up on every
        // refresh.
        ResultGrid.RowDefinitions.Clear();
        for (int i = 0; i < rows.Count; i++)
        {
            ResultGrid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = System.Windows.GridLength.Auto });
            var key = new System.Windows.Controls.TextBlock
            {
                Text = rows[i].Item1,
                Margin = new Thickness(0, 1, 14, 1)
            };
            // A resource reference lets the brush follow a change of theme.
            key.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "Muted");
            var val = new System.Windows.Controls.TextBlock
            {
                Text = rows[i].Item2,
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 1, 0, 1)
            };
            System.Windows.Controls.Grid.SetRow(key, i);
            System.Windows.Controls.Grid.SetRow(val, i);
            System.Windows.Controls.Grid.SetColumn(val, 1);
            ResultGrid.Children.Add(key);
            ResultGrid.Children.Add(val);
        }

        var notes = new List<string>();
        if (f.OltCode.Length == 0)
        {
            notes.Add(L.T("OLT code is empty.", "Kode OLT masih kosong."));
        }
        if (SfCableIds.IsPending(f.SubFeederName))
        {
            notes.Add(L.T($"No sub feeder cable name for {item.Fdt.Id} yet - the Excel will say {f.SubFeederName}.",
                          $"Nama kabel sub feeder {item.Fdt.Id} belum ada - di Excel tertulis {f.SubFeederName}."));
        }
        if (lastCore > f.FeederCores)
        {
            notes.Add(L.T($"Too many cores: the FDTs end at core {lastCore}, but feeder {f.Feeder} has only {f.FeederCores}.",
                          $"Core tidak cukup: FDT berakhir di core {lastCore}, padahal feeder {f.Feeder} hanya {f.FeederCores} core."));
        }
        ResultWarn.Text = string.Join("\n", notes.Select(w => "! " + w));
        ResultWarn.Visibility = notes.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnFieldChanged(object sender, System.Windows.RoutedEventArgs e)
    {
        if (!_ready || _current is null)
        {
            return;
        }
        Read(_current);
        ShowPreview(_current);
    }

    /// <summary>
    /// Lay what was typed for the FDT on screen over every other FDT.
    ///
    /// The engineer works out the OLT, feeder and joint box once, then
    /// confirms those values for every FDT.  Needed where typical mode is off.
    /// </summary>
    private void OnCopyAll(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_current is null)
        {
            return;
        }
        Read(_current);
        var src = _current;
        // the FDTs after the one on screen first, then those before it
        foreach (var item in _items.SkipWhile(i => !ReferenceEquals(i, _current)).Skip(1)
                                    .Concat(_items.TakeWhile(i => !ReferenceEquals(i, _current))))
        {
            FeederChain.CopyShared(_current.Feeder, item.Feeder);
            // the FDTs after it continue the OTB / PON ports of the one before
            if (_items.IndexOf(item) > _items.IndexOf(_current))
            {
                int ports = FeederChain.Splitters(src.Fdt);
                // The next FDT starts where the previous one's cores end. A start of 1 with 10
                // cores gives 11.
                item.Feeder.OtbStart = src.Feeder.OtbStart + FeederChain.FeederCores(src.Fdt, _rules);
                item.Feeder.PonStart = ManagementCore.PonPort(src.Feeder, ports + 1);
                // The following FDT continues from this one, not from the FDT on screen.
                src = item;
            }
        }
        StatusText.Text = L.T($"Copied to {_items.Count - 1} other FDT(s).", $"Disalin ke {_items.Count - 1} FDT lain.");
    }

    private void OnCreate(object sender, System.Windows.RoutedEventArgs e)
    {
        // The Create button is IsDefault, so pressing Enter can raise OnCreate without the focused
        // box losing focus. Reading here keeps that last typed value.
        if (_current is not null)
        {
            Read(_current);
        }
        if (!_items.Any(i => i.Make))
        {
            StatusText.Text = L.T("Tick at least one FDT.", "Centang minimal satu FDT.");
            return;
        }

        // a number used twice would export two files with one name and one of
        // them writing over the other
        var dup = _items.Where(i => i.Make).GroupBy(i => i.Number).FirstOrDefault(g => g.Count() > 1);
        if (dup is not null)
        {
            StatusText.Text = L.T($"FDT no. {dup.Key} is used twice - each FDT needs its own number.",
                                  $"FDT no. {dup.Key} dipakai dua kali - setiap FDT perlu nomor sendiri.");
            return;
        }

        if (AreaBox.Text.Trim().Length == 0)
        {
            StatusText.Text = L.T("Fill in the area / cluster (slide title).", "Isi area / cluster (judul slide).");
            return;
        }
        string? pptx = PathOf(PptxCheck, PptxBox, ".pptx");
        string? xlsx = PathOf(XlsxCheck, XlsxBox, ".xlsx");
        // A ticked box with no usable path is reported first, even when the other output is
        // unticked.
        if (pptx == "" || xlsx == "")
        {
            StatusText.Text = L.T("Give the full path of the output files.", "Isi path lengkap file output.");
            return;
        }
        if (pptx is null && xlsx is null)
        {
            StatusText.Text = L.T("Tick the diagram and/or the Excel.", "Centang diagram dan/atau Excel.");
            return;
        }

        // A null path means that output is not wanted.
        Choice = new SisirChoice(_items, AreaBox.Text.Trim(), pptx, xlsx, Typical,
                                 ProjectBox.Text.Trim(), DrawingTypeBox.Text.Trim());
        // Setting DialogResult closes the dialog; Choice is set before it.
        DialogResult = true;
    }

    /// <summary>null = unticked, "" = ticked without a path, else the path.</summary>
    private static string? PathOf(System.Windows.Controls.CheckBox c, System.Windows.Controls.TextBox t, string ext)
    {
        if (c.IsChecked != true)
        {
            return null;
        }
        // Surrounding quotes are stripped so a path pasted with quotes still reads.
        string p = t.Text.Trim().Trim('"');
        // A relative path is treated as no path.
        if (p.Length == 0 || !Path.IsPathRooted(p))
        {
            return "";     // ticked, nowhere to write it - stop and say so
        }
        // The extension is added when missing: "D:\out\plan" becomes "D:\out\plan.pptx". ".PPTX"
        // in any case is kept.
        return p.EndsWith(ext, StringComparison.OrdinalIgnoreCase) ? p : p + ext;
    }

    /// <summary>One FAT as the export will number it.</summary>
    public sealed record PreviewRow(string Cable, string Fat, string Distance, string Core,
                                    int Port, string Splitter, string Otb, string Dbm);
}
