/*
 * Holds the pole-numbering choices and the WPF dialog that edits one such options object in place.
 * The constructor copies every option into its control, then marks the window ready so change
 * events start refreshing a sample label for NEW and EXISTING poles through the profile's pole
 * formatter. On OK the window checks that at least one kind is numbered and each enabled format
 * holds {N}. It then writes the parsed values back and sets DialogResult to true.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using JalteRo.Core.Text;
using JalteRo.Profiles;

namespace JalteRo.Tools;

/// <summary>What the pole-numbering window decides: which block kinds are
/// numbered, and each kind's number line.</summary>
public sealed class AutoPoleOptions
{
    public bool NumberNew { get; set; } = true;
    public bool NumberExisting { get; set; } = true;
    public string NewFormat { get; set; } = "";
    public string ExistingFormat { get; set; } = "";
    public int NewStart { get; set; } = 1;
    public int ExistingStart { get; set; } = 1;
    public int Fdt { get; set; } = 1;
    public int Segment { get; set; } = 1;
    public bool Classify { get; set; } = true;
    public bool AutoSegment { get; set; } = true;
    public bool SkipLabeled { get; set; } = true;
    public bool NumberFats { get; set; } = true;
    /// <summary>Fill each FAT's HP count as the KMZ export counts it.</summary>
    public bool FatHp { get; set; } = true;

    /// <summary>The ID of the picked FDT.</summary>
    [JsonIgnore]
    public string FdtId { get; set; } = "";

    public string Profile { get; set; } = "";
}

/// <summary>The pole-numbering setup window: a tick and a number line per
/// block kind, the FDT/segment base, and the numbering option checkboxes.</summary>
public partial class AutoPoleWindow : Window
{
    readonly ToolProfile _profile;
    /// <summary>
    /// OnChanged returns early until the constructor sets this, so no preview is built while
    /// controls are still being filled from Options.
    /// </summary>
    readonly bool _ready;
    public AutoPoleOptions Options { get; }

    public AutoPoleWindow(ToolProfile profile, AutoPoleOptions options)
    {
        Ui.UiTheme.Apply(this);
        InitializeComponent();
        _profile = profile;
        Options = options;

        NewCheck.Content = L.T(
            $"Number NEW poles (block {profile.NewPoleBlock})",
            $"Nomori tiang NEW (blok {profile.NewPoleBlock})");
        ExistingCheck.Content = L.T(
            $"Number EXISTING poles (block {profile.ExistingPoleBlocks})",
            $"Nomori tiang EXISTING (blok {profile.ExistingPoleBlocks})");
        NewCheck.IsChecked = options.NumberNew;
        ExistingCheck.IsChecked = options.NumberExisting;
        NewFormat.Text = options.NewFormat;
        ExistingFormat.Text = options.ExistingFormat;
        NewStart.Text = options.NewStart.ToString();
        ExistingStart.Text = options.ExistingStart.ToString();
        FdtNo.Text = options.Fdt.ToString();
        SegNo.Text = options.Segment.ToString();
        ClassifyCheck.IsChecked = options.Classify;
        AutoSegCheck.IsChecked = options.AutoSegment;
        SkipLabeledCheck.IsChecked = options.SkipLabeled;
        NumberFatsCheck.IsChecked = options.NumberFats;
        FatHpCheck.IsChecked = options.FatHp;
        FatHpText.Text = L.T(
            $"Fill the FAT HP count (attribute {profile.FatHpTag}) as the KMZ export counts it (FAT AREA + ARROW lines)",
            $"Isi jumlah HP FAT (atribut {profile.FatHpTag}) seperti hitungan ekspor KMZ (FAT AREA + garis ARROW)");
        FdtIdText.Text = string.IsNullOrEmpty(options.FdtId)
            ? L.T("Picked FDT has no ID", "FDT yang dipilih belum punya ID")
            : L.T("Picked FDT: ", "FDT dipilih: ") + options.FdtId;
        _ready = true;
        // Builds the first preview by hand, since any change events raised while filling the
        // controls were skipped; the event args are unused.
        OnChanged(this, null!);
    }

    /// <summary>
    /// Trims and parses, falling back to def on text that is not a number or is negative: " 7 "
    /// gives 7, "-3" or "abc" gives def, and "0" is kept as 0.
    /// </summary>
    static int Int(string s, int def) => int.TryParse(s.Trim(), out var v) && v >= 0 ? v : def;

    void OnChanged(object sender, RoutedEventArgs e)
    {
        if (!_ready) return;
        var fdt = Int(FdtNo.Text, 1);
        var seg = Int(SegNo.Text, 1);
        // Uses a visible placeholder in the preview when no FDT ID was picked.
        var name = string.IsNullOrEmpty(Options.FdtId) ? "<FDT ID>" : Options.FdtId;
        NewExample.Text = L.T("e.g. ", "mis. ") + _profile.FormatPole(NewFormat.Text, Int(NewStart.Text, 1), fdt, seg, name);
        ExistingExample.Text = L.T("e.g. ", "mis. ") + _profile.FormatPole(ExistingFormat.Text, Int(ExistingStart.Text, 1), fdt, seg, name);
    }

    void OnOk(object sender, RoutedEventArgs e)
    {
        // These two flags are stored before validation, so a rejected OK still leaves them changed
        // on Options.
        Options.NumberNew = NewCheck.IsChecked == true;
        Options.NumberExisting = ExistingCheck.IsChecked == true;
        if (!Options.NumberNew && !Options.NumberExisting)
        {
            MessageBox.Show(this,
                L.T("Both NEW and EXISTING numbering are off - enable at least one.", "Penomoran NEW dan EXISTING dua-duanya mati - nyalakan minimal satu."),
                L.T("Pole numbering", "Penomoran tiang"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Only enabled kinds are checked, so a disabled kind may keep a format without {N}; the
        // match is exact and case-sensitive.
        if ((Options.NumberNew && !NewFormat.Text.Contains("{N}"))
            || (Options.NumberExisting && !ExistingFormat.Text.Contains("{N}")))
        {
            MessageBox.Show(this,
                L.T("Each format needs {N} where the pole number goes.", "Setiap format perlu {N} di tempat nomor tiang."),
                L.T("Pole numbering", "Penomoran tiang"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        Options.NewFormat = NewFormat.Text;
        Options.ExistingFormat = ExistingFormat.Text;
        // Int accepts 0, so Max lifts a start of "0" to 1; FDT and segment numbers below are not
        // lifted and may stay 0.
        Options.NewStart = Math.Max(1, Int(NewStart.Text, 1));
        Options.ExistingStart = Math.Max(1, Int(ExistingStart.Text, 1));
        Options.Fdt = Int(FdtNo.Text, 1);
        Options.Segment = Int(SegNo.Text, 1);
        Options.Classify = ClassifyCheck.IsChecked == true;
        Options.AutoSegment = AutoSegCheck.IsChecked == true;
        Options.SkipLabeled = SkipLabeledCheck.IsChecked == true;
        Options.NumberFats = NumberFatsCheck.IsChecked == true;
        Options.FatHp = FatHpCheck.IsChecked == true;
        // Setting DialogResult closes a window shown with ShowDialog and reports true to the
        // caller.
        DialogResult = true;
    }
}
