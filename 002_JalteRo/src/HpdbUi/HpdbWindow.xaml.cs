/*
 * Builds an HPDB Excel workbook from KML text. The KML comes either from the callback that exports
 * the open drawing or from a KML / KMZ file the user picks. On construction or browse the KML is
 * read once and cached in _kml, then passed to the generator's ReadLines. If there is at least one
 * LINE and every LINE is flagged MTI, the ordinary Region / OLT / project fields are hidden and
 * the FORMAT IT panel with its per-LINE grid is shown. Field values are kept in the settings
 * store, both as global values and as per-drawing copies keyed by the drawing's file name.
 * OnGenerate validates the input, saves settings, builds HpdbOptions and runs the generator on a
 * background task, sending log lines back to the UI thread through Log.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;
using JalteRo.Core.Hpdb;
using JalteRo.Ui;

namespace JalteRo.HpdbUi;

/// <summary>
/// HPDB generator via GUI: reads the open drawing or a KML / KMZ file, lets the user
/// set region / OLT-Feeder Line / project (or the FORMAT IT fields of an MTI drawing)
/// and writes the HPDB Excel workbook.
/// </summary>
public partial class HpdbWindow : Window
{
    /// <summary>
    /// Factory invoked on every load and every generate rather than held as one instance; when it
    /// returns null, LoadLines reads no LINEs and so never enters MTI mode.
    /// </summary>
    private readonly Func<IHpdbGenerator?> _generator;
    /// <summary>
    /// Non-null only when launched with an open drawing; together with _fromFile it decides
    /// FromDrawing.
    /// </summary>
    private readonly Func<string>? _drawingKml;
    // FDT types of the attached drawing (FDT id -> type).
    private readonly IReadOnlyDictionary<string, string>? _fdtTypes;
    private readonly IHpdbSettingsStore _settings;
    /// <summary>
    /// DrawingKey and the cluster lookups read this, so SetSource must run before LoadLines.
    /// </summary>
    private string? _sourceName;
    /// <summary>
    /// Cached KML text that OnGenerate reuses instead of exporting or reading the file again; null
    /// means OnGenerate must fetch it itself.
    /// </summary>
    private string? _kml;
    /// <summary>
    /// Set once a file is browsed and never cleared, so after browsing the drawing's export and FDT
    /// types are no longer used.
    /// </summary>
    private bool _fromFile;
    /// <summary>
    /// True only when at least one LINE was read and all of them are MTI; it switches the
    /// validation in OnGenerate and whether HpdbOptions.It is filled.
    /// </summary>
    private bool _mti;

    /// <summary>A mature-drawing LINE row for the FORMAT IT fields.</summary>
    public sealed class ItLineRow
    {
        public string FdtId { get; set; } = "";
        public string Line { get; set; } = "";
        public int Fats { get; set; }
        public string Cluster { get; set; } = "";
        public string SfCable { get; set; } = "";
        public string OltPort { get; set; } = "";
        public string OtbPort { get; set; } = "";
    }
    private readonly ObservableCollection<ItLineRow> _itLines = new();
    /// <summary>
    /// True while the source is the open drawing; false with no drawing or after a file was
    /// browsed.
    /// </summary>
    private bool FromDrawing => _drawingKml != null && !_fromFile;

    /// <param name="drawingKml">Exports the open drawing's tracks as KML; null when launched
    /// from the menu without an open drawing (then a KML / KMZ file is required).</param>
    public HpdbWindow(Func<IHpdbGenerator?> generator, IHpdbSettingsStore settings, Func<string>? drawingKml, string? sourceName, string outputFolder,
        IReadOnlyDictionary<string, string>? fdtTypes = null)
    {
        JalteRo.Ui.UiTheme.Apply(this);
        InitializeComponent();
        _generator = generator;
        _drawingKml = drawingKml;
        _fdtTypes = fdtTypes;
        _settings = settings;
        _sourceName = sourceName;
        RegionBox.Text = settings.Region;
        OltBox.Text = settings.OltFeederLine;
        // The "1-5" default matches the RtMin / RtMax fallbacks used in OnGenerate.
        RtBox.Text = string.IsNullOrWhiteSpace(settings.RtRange) ? "1-5" : settings.RtRange;
        ItLines.ItemsSource = _itLines;

        if (drawingKml != null)
        {
            FileLabel.Text = JalteRo.Core.Text.L.T("Source", "Sumber");
            FileBox.Text = JalteRo.Core.Text.L.T("Open drawing: ", "Drawing terbuka: ") + sourceName;
            BrowseButton.ToolTip = JalteRo.Core.Text.L.T("Use a KML / KMZ file instead of the open drawing (e.g. a client's KMZ)", "Pakai file KML / KMZ, bukan drawing yang terbuka (mis. KMZ dari klien)");
            Header.Subtitle = JalteRo.Core.Text.L.T("From drawing ", "Dari drawing ") + sourceName;
            // Runs before LoadLines because LoadLines needs _sourceName for the cluster name and
            // the per-drawing setting keys.
            SetSource(sourceName!, outputFolder);
            // A failing export or ReadLines is only logged, so the window still opens; _kml then
            // stays null and OnGenerate runs the export again.
            try
            {
                _kml = drawingKml();
                LoadLines(_kml, outputFolder);
            }
            catch (Exception ex)
            {
                LogBox.AppendText(JalteRo.Core.Text.L.T("Could not read the LINEs: ", "LINE tidak bisa dibaca: ") + ex.Message + Environment.NewLine);
            }
        }
        else
        {
            // With no drawing, FileBox stays empty and OnGenerate refuses to run until a file is
            // picked.
            Header.Subtitle = JalteRo.Core.Text.L.T("Pick the KMZ exported from the drawing", "Pilih KMZ hasil export dari drawing");
        }
    }

    /// <summary>Strips the drawing's filename decorations (PRE-ABD-, ABD-, APD-)
    /// from the project name - these are part of the file, not the project.</summary>
    private void SetSource(string name, string folder)
    {
        _sourceName = name;
        ProjectBox.Text = ProjectNameFromFile(name);
        // Example: name "ABD-Kota.dwg" with folder "C:\out" gives "C:\out\ABD-Kota_HPDB.xlsx";
        // only the project name drops the decoration.
        OutputBox.Text = Path.Combine(folder, Path.GetFileNameWithoutExtension(name) + "_HPDB.xlsx");
    }

    /// <summary>
    /// Tries the prefixes in order and returns the first result that differs from the name; e.g.
    /// "PRE-ABD- Kota.kmz" gives "Kota", and "ABD-Kota" gives "Kota" through the third pattern. APD
    /// and ABD need at least one separator after them.
    /// </summary>
    public static string ProjectNameFromFile(string fileName)
    {
        var name = Path.GetFileNameWithoutExtension(fileName);
        foreach (var prefix in new[] { @"^PRE[\s-]*ABD[-\s]*", @"^APD[-\s]+", @"^ABD[-\s]+" })
        {
            var stripped = Regex.Replace(name, prefix, "", RegexOptions.IgnoreCase).Trim();
            if (stripped != name) return stripped;
        }
        return name;
    }

    private void OnBrowse(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Filter = JalteRo.Core.Text.L.T("KML/KMZ files|*.kmz;*.kml|All files|*.*", "File KML/KMZ|*.kmz;*.kml|Semua file|*.*"),
            Title = JalteRo.Core.Text.L.T("Select KML or KMZ file", "Pilih file KML atau KMZ")
        };
        // Cancelling keeps the current source untouched.
        if (dlg.ShowDialog(this) != true) return;
        _fromFile = true;
        FileBox.Text = dlg.FileName;
        // Output now defaults to the picked file's own folder.
        SetSource(dlg.FileName, Path.GetDirectoryName(dlg.FileName)!);
        Header.Subtitle = dlg.FileName;
        // Read right away so the MTI panel shows up before pressing Generate (FromDrawing is now
        // false, so it no longer reads drawing layers).
        try
        {
            _kml = ReadKml(dlg.FileName);
            LoadLines(_kml, Path.GetDirectoryName(dlg.FileName)!);
        }
        catch (Exception ex)
        {
            // Cleared so OnGenerate re-reads the file through ReadKml and reports the error again
            // there.
            _kml = null;
            LogBox.AppendText(JalteRo.Core.Text.L.T("Could not read the file: ", "File tidak bisa dibaca: ") + ex.Message + Environment.NewLine);
        }
    }

    /// <summary>
    /// Example: LineKey("F1", "L2", "Cluster") gives "It.Line|F1|L2|Cluster".
    /// </summary>
    private static string LineKey(string fdt, string line, string field) => $"It.Line|{fdt}|{line}|{field}";

    /// <summary>The drawing's file name - every remembered MTI field is kept under
    /// this name as well, so it never leaks into another drawing.</summary>
    private string DrawingKey => Path.GetFileName(_sourceName!.Trim());

    /// <summary>
    /// Prefers the copy stored for this drawing and falls back to the global value, so a new
    /// drawing is prefilled with the last values used.
    /// </summary>
    private string GetIt(string key)
    {
        var v = _settings.Get(key + "|" + DrawingKey);
        return string.IsNullOrEmpty(v) ? _settings.Get(key) : v;
    }

    /// <summary>
    /// Writes the global value always and the per-drawing copy only when DrawingKey is non-empty.
    /// </summary>
    private void KeepIt(string key, string value)
    {
        _settings.Set(key, value.Trim());
        if (DrawingKey.Length > 0) _settings.Set(key + "|" + DrawingKey, value.Trim());
    }

    /// <summary>
    /// LINE values are stored per drawing only, so GetLine has no global fallback.
    /// </summary>
    private void KeepLine(string key, string value) => _settings.Set(key + "|" + DrawingKey, value.Trim());

    private string GetLine(string key) => _settings.Get(key + "|" + DrawingKey);

    private void LoadItFields()
    {
        ItArea.Text = GetIt("It.Area");
        ItMitra.Text = GetIt("It.Mitra");
        ItOltCode.Text = GetIt("It.OltCode");
        ItSite.Text = GetIt("It.Site");
        ItOltLon.Text = GetIt("It.OltLongitude");
        ItOltLat.Text = GetIt("It.OltLatitude");
        ItFeeder.Text = GetIt("It.FeederCable");
        ItOltAddress.Text = GetIt("It.OltAddress");
        // Reads the invariant "yyyy-MM-dd" text written by SaveItValues; an empty or unparsable
        // value leaves no date selected.
        ItRfsDate.SelectedDate = DateTime.TryParse(GetIt("It.RfsDate"),
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var dt) ? dt : null;
    }

    private void LoadLines(string kml, string folder)
    {
        // Cleared first so browsing another file replaces the rows instead of appending.
        _itLines.Clear();
        var generator = _generator();
        var lines = generator?.ReadLines(kml).ToList() ?? new List<HpdbLineKey>();
        // A mix of MTI and non-MTI LINEs gives false, so such a source uses the normal layout.
        _mti = lines.Count > 0 && lines.All(l => l.Mti);
        // The Where filter adds no rows at all unless the source is MTI.
        foreach (var l in lines.Where(_ => _mti))
        {
            // A new drawing gets its cluster from its own name, not any past drawing.
            var cluster = GetLine(LineKey(l.FdtId, l.Line, "Cluster"));
            // Only the first row without a stored cluster gets the name-derived cluster; later
            // rows stay empty.
            if (cluster.Length == 0 && _itLines.Count == 0)
                cluster = JalteRo.Core.Summary.Kop.ClusterName(_sourceName);
            _itLines.Add(new ItLineRow
            {
                FdtId = l.FdtId, Line = l.Line, Fats = l.Fats,
                Cluster = cluster,
                SfCable = GetLine(LineKey(l.FdtId, l.Line, "SfCable")),
                OltPort = GetLine(LineKey(l.FdtId, l.Line, "OltPort")),
                OtbPort = GetLine(LineKey(l.FdtId, l.Line, "OtbPort"))
            });
        }
        // The MTI layout hides the normal fields, which is also why OnGenerate skips their checks
        // in that mode.
        var vis = _mti ? Visibility.Collapsed : Visibility.Visible;
        foreach (FrameworkElement fe in new FrameworkElement[] { RegionLabel, RegionBox, OltLabel, OltBox,
            ProjectLabel, ProjectBox, RwLabel, RwBox, RtLabel, RtBox })
            fe.Visibility = vis;
        ItPanel.Visibility = _mti ? Visibility.Visible : Visibility.Collapsed;
        if (_mti)
        {
            LoadItFields();
            var folderPart = JalteRo.Core.Summary.Kop.ClusterName(_sourceName);
            // Replaces the name SetSource chose; e.g. with cluster "X" the file is "HOMEPASS
            // DATABASE_X - FORMAT IT.xlsx", and with an empty cluster "MTI" is used.
            OutputBox.Text = Path.Combine(folder, "HOMEPASS DATABASE_" + (folderPart.Length > 0 ? folderPart : "MTI") + " - FORMAT IT.xlsx");
            LogBox.AppendText(JalteRo.Core.Text.L.T($"MTI drawing: {lines.Count} LINE(s) - the HPDB is written in the FORMAT IT layout." + Environment.NewLine,
                $"Drawing MTI: {lines.Count} LINE - HPDB ditulis dengan layout FORMAT IT." + Environment.NewLine));
        }
    }

    private HpdbItValues SaveItValues()
    {
        // Called twice so a pending cell edit and then its row edit are both committed before the
        // rows are read.
        ItLines.CommitEdit(); ItLines.CommitEdit();
        KeepIt("It.Area", ItArea.Text);
        KeepIt("It.Mitra", ItMitra.Text);
        KeepIt("It.OltCode", ItOltCode.Text);
        KeepIt("It.Site", ItSite.Text);
        KeepIt("It.OltLongitude", ItOltLon.Text);
        KeepIt("It.OltLatitude", ItOltLat.Text);
        KeepIt("It.FeederCable", ItFeeder.Text);
        KeepIt("It.OltAddress", ItOltAddress.Text);
        // Stored as invariant "yyyy-MM-dd" so LoadItFields can parse it back whatever the culture;
        // no date stores an empty string.
        KeepIt("It.RfsDate", ItRfsDate.SelectedDate?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) ?? "");
        // Values are trimmed the same way KeepIt trims what it stores.
        var it = new HpdbItValues
        {
            Area = ItArea.Text.Trim(), Mitra = ItMitra.Text.Trim(), OltCode = ItOltCode.Text.Trim(),
            Site = ItSite.Text.Trim(), OltLongitude = ItOltLon.Text.Trim(), OltLatitude = ItOltLat.Text.Trim(),
            FeederCable = ItFeeder.Text.Trim(), OltAddress = ItOltAddress.Text.Trim(),
            RfsDate = ItRfsDate.SelectedDate
        };
        // Each row is stored per drawing and copied into the options; null cells become empty
        // strings.
        foreach (var ln in _itLines)
        {
            KeepLine(LineKey(ln.FdtId, ln.Line, "Cluster"), ln.Cluster ?? "");
            KeepLine(LineKey(ln.FdtId, ln.Line, "SfCable"), ln.SfCable ?? "");
            KeepLine(LineKey(ln.FdtId, ln.Line, "OltPort"), ln.OltPort ?? "");
            KeepLine(LineKey(ln.FdtId, ln.Line, "OtbPort"), ln.OtbPort ?? "");
            it.Lines.Add(new HpdbItLine
            {
                FdtId = ln.FdtId, Line = ln.Line, Cluster = ln.Cluster ?? "",
                SfCable = ln.SfCable ?? "", OltPort = ln.OltPort ?? "", OtbPort = ln.OtbPort ?? ""
            });
        }
        return it;
    }

    private void OnPickOutput(object sender, RoutedEventArgs e)
    {
        var dlg = new SaveFileDialog
        {
            Filter = JalteRo.Core.Text.L.T("Excel workbook|*.xlsx", "Workbook Excel|*.xlsx"),
            FileName = Path.GetFileName(OutputBox.Text),
            InitialDirectory = Path.GetDirectoryName(OutputBox.Text)
        };
        // OutputBox changes only when the dialog is confirmed.
        if (dlg.ShowDialog(this) == true) OutputBox.Text = dlg.FileName;
    }

    /// <summary>Opens the generated HPDB workbook to check the result.</summary>
    private void OnOpenExcel(object sender, RoutedEventArgs e)
    {
        // Shell execute opens the workbook with the program registered for .xlsx; nothing happens
        // if the file is absent.
        if (File.Exists(OutputBox.Text))
            Process.Start(new ProcessStartInfo(OutputBox.Text) { UseShellExecute = true });
    }

    /// <summary>
    /// Generate calls this from the worker thread; Invoke runs the append synchronously on the UI
    /// thread.
    /// </summary>
    private void Log(string line) => Dispatcher.Invoke(() =>
    {
        LogBox.AppendText(line + Environment.NewLine);
        LogBox.ScrollToEnd();
    });

    private async void OnGenerate(object sender, RoutedEventArgs e)
    {
        // The file check applies only when the source is not the open drawing.
        if (!FromDrawing && !File.Exists(FileBox.Text))
        {
            MessageBox.Show(this, JalteRo.Core.Text.L.T("Select a KML or KMZ file first.", "Pilih file KML atau KMZ dulu."), "HPDB", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        if (!_mti && (RegionBox.Text.Trim().Length == 0 || OltBox.Text.Trim().Length == 0))
        {
            MessageBox.Show(this, JalteRo.Core.Text.L.T("Enter the Region and the OLT / Feeder line.", "Isi Region dan OLT / Feeder line."), "HPDB", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        var rtMatch = Regex.Match(RtBox.Text, @"^\s*(\d+)\s*-\s*(\d+)\s*$");
        // Example: "3-1" is rejected because min > max, while " 2 - 7 " is accepted; in MTI mode
        // the range is not checked.
        if (!_mti && (!rtMatch.Success || int.Parse(rtMatch.Groups[1].Value) > int.Parse(rtMatch.Groups[2].Value)))
        {
            MessageBox.Show(this, JalteRo.Core.Text.L.T("Rt range must be 'min-max' with min <= max, e.g. 1-5.", "Rentang Rt harus 'min-max' dengan min <= max, mis. 1-5."), "HPDB", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        var output = OutputBox.Text.Trim();
        if (output.Length == 0 || !Directory.Exists(Path.GetDirectoryName(output)))
        {
            MessageBox.Show(this, JalteRo.Core.Text.L.T("Choose an output file in an existing folder.", "Pilih file output di folder yang ada."), "HPDB", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Saved before generating, so these values are kept even if generation fails.
        _settings.Region = RegionBox.Text.Trim();
        _settings.OltFeederLine = OltBox.Text.Trim();
        _settings.RtRange = RtBox.Text.Trim();
        _settings.Save();

        var options = new HpdbOptions
        {
            Region = RegionBox.Text.Trim(),
            OltFeederLine = OltBox.Text.Trim(),
            ProjectName = ProjectBox.Text.Trim().Length > 0 ? ProjectBox.Text.Trim() : null,
            Rw = RwBox.Text.Trim().Length > 0 ? RwBox.Text.Trim() : null,
            RtMin = rtMatch.Success ? int.Parse(rtMatch.Groups[1].Value) : 1,
            RtMax = rtMatch.Success ? int.Parse(rtMatch.Groups[2].Value) : 5,
            SourceFileName = FromDrawing ? _sourceName! : FileBox.Text,
            It = _mti ? SaveItValues() : null,
            FdtTypes = FromDrawing && _fdtTypes != null ? _fdtTypes.ToDictionary(kv => kv.Key, kv => kv.Value) : new Dictionary<string, string>()
        };
        // A second save persists the values SaveItValues wrote after the first save.
        _settings.Save();

        // Disabled during the run to stop a second generation; OpenButton stays disabled unless
        // this run succeeds.
        GenerateButton.IsEnabled = false;
        OpenButton.IsEnabled = false;
        Progress.IsIndeterminate = true;
        LogBox.Clear();
        Log(JalteRo.Core.Text.L.T($"Starting HPDB generation - {DateTime.Now:HH:mm:ss}", $"Mulai membuat HPDB - {DateTime.Now:HH:mm:ss}"));
        try
        {
            // Uses the cached KML, otherwise exports the drawing or reads the file now.
            var kml = _kml ?? (FromDrawing ? _drawingKml!() : ReadKml(FileBox.Text));
            var gen = _generator();
            // Generation runs off the UI thread; Log is handed over so progress lines reach
            // LogBox.
            var result = await Task.Run(() => gen!.Generate(kml, output, options, Log));
            Log(JalteRo.Core.Text.L.T($"SUCCESS - {result.Fdts} FDT, {result.Fats} FAT, {result.Homepasses} homepass -> {result.OutputPath}", $"BERHASIL - {result.Fdts} FDT, {result.Fats} FAT, {result.Homepasses} homepass -> {result.OutputPath}"));
            OpenButton.IsEnabled = true;
        }
        catch (IOException ex)
        {
            Log(JalteRo.Core.Text.L.T("FAILED: ", "GAGAL: ") + ex.Message);
            JalteRo.Ui.UiErrors.Show(this, JalteRo.Core.Text.L.T("HPDB failed", "HPDB gagal"),
                JalteRo.Core.Text.L.T("The Excel file could not be written: ", "File Excel tidak bisa ditulis: ") + ex.Message, ex,
                JalteRo.Core.Text.L.T("Close the workbook in Excel and click Generate HPDB Excel again.", "Tutup workbook di Excel lalu klik Buat Excel HPDB lagi."));
        }
        catch (Exception ex)
        {
            Log(JalteRo.Core.Text.L.T("FAILED: ", "GAGAL: ") + ex.Message);
            JalteRo.Ui.UiErrors.Show(this, JalteRo.Core.Text.L.T("HPDB failed", "HPDB gagal"), ex.Message, ex,
                JalteRo.Core.Text.L.T("Check the file and the fields above, then try again. If it keeps failing, click Copy details and send them to support.", "Periksa file dan isian di atas, lalu coba lagi. Kalau tetap gagal, klik Salin detail dan kirim ke support."));
        }
        finally
        {
            // Only the Generate button is re-enabled here; OpenButton reflects whether this run
            // succeeded.
            Progress.IsIndeterminate = false;
            GenerateButton.IsEnabled = true;
        }
    }

    /// <param name="path">Path to a .kml or .kmz file.</param>
    /// <returns>The KML content of the file.</returns>
    public static string ReadKml(string path)
    {
        // Any path not ending in ".kmz", in any letter case, is read as plain KML text.
        if (!path.EndsWith(".kmz", StringComparison.OrdinalIgnoreCase))
            return System.IO.File.ReadAllText(path);

        using var zip = System.IO.Compression.ZipFile.OpenRead(path);
        // Prefers an entry named exactly "doc.kml", otherwise the first entry ending in ".kml" in
        // archive order.
        var entry = zip.GetEntry("doc.kml") ?? zip.Entries.FirstOrDefault(e => e.FullName.EndsWith(".kml", StringComparison.OrdinalIgnoreCase));
        if (entry is null) throw new InvalidDataException("No KML file found in the KMZ.");
        // StreamReader reads the entry as UTF-8 unless a byte order mark says otherwise.
        using var reader = new System.IO.StreamReader(entry.Open());
        return reader.ReadToEnd();
    }
}
