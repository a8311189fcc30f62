/*
 * Edits a drawing's site info in a dialog and lets the user choose whether the OLT ID should also
 * be written to the drawing's FDT blocks. The constructor fills the boxes from a starting SiteInfo
 * and keeps the caller's list of block handles with their current OLT IDs. Each edit of the OLT ID
 * box compares it with that list, then updates the hint and presets the write checkbox. On save,
 * trimmed values go into Result, and WriteOltIdToBlocks tells the caller whether to write the ID
 * to the blocks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JalteRo.Core.Summary;
using JalteRo.Core.Text;
using JalteRo.Ui;

namespace JalteRo.Tools;

public partial class SiteInfoWindow : System.Windows.Window
{
    /// <summary>
    /// Stays false while the constructor fills the boxes, so OnOltIdChanged does nothing until
    /// then; the constructor then calls UpdateOltHint once itself.
    /// </summary>
    private readonly bool _ready;
    private readonly List<(string Handle, string OltId)> _blocks = new();

    public SiteInfo Result { get; private set; } = new SiteInfo();
    public bool WriteOltIdToBlocks { get; private set; }

    /// <summary>
    /// With no blocks, the hint says no FDT block was found and the write checkbox is disabled.
    /// </summary>
    public SiteInfoWindow() : this(new SiteInfo(), new List<(string, string)>(), false, false) { }

    public SiteInfoWindow(SiteInfo start, List<(string Handle, string OltId)> blocks,
        bool firstTime, bool saved)
    {
        UiTheme.Apply(this);
        InitializeComponent();
        _blocks = blocks;
        AreaBox.Text = start.Area;
        OltNameBox.Text = start.OltName;
        OltIdBox.Text = start.OltId;
        PopBox.Text = start.PopCode;
        CityBox.Text = start.City;
        ClusterBox.Text = start.Cluster;
        PreAbdCheck.IsChecked = start.PreAbd;
        AreaHint.Text = saved
            ? L.T("Saved in this drawing.", "Tersimpan di drawing ini.")
            : L.T("Suggested from the file name / the last DIAGRAM SISIR run - check it.",
                  "Saran dari nama file / DIAGRAM SISIR terakhir - periksa.");
        MoreExpander.IsExpanded = start.PopCode.Length > 0 || start.City.Length > 0
                                  || start.Cluster.Length > 0;
        if (firstTime)
        {
            Header.Title = L.T("This drawing has no site info yet",
                               "Drawing ini belum punya info site");
            Header.Subtitle = L.T("Type it once: it is saved in the drawing and every JalteRo "
                                  + "uses it (KOP, DIAGRAM SISIR, MANCORE, ZALMEREL NAVIGATOR). "
                                  + "Change it later with KJTSITEINFO or the navigator.",
                                  "Ketik sekali: disimpan di drawing dan dipakai semua tool ZALMEREL "
                                  + "(KOP, DIAGRAM SISIR, MANCORE, ZALMEREL NAVIGATOR). Ubah nanti "
                                  + "dengan KJTSITEINFO atau navigator.");
            CancelButton.Content = L.T("Skip", "Lewati");
        }
        _ready = true;
        UpdateOltHint();
    }

    private void OnOltIdChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        if (_ready) UpdateOltHint();
    }

    private void UpdateOltHint()
    {
        string id = OltIdBox.Text.Trim();
        // Trimmed, case-insensitive match, so a block holding " olt-1 " counts as matching the ID
        // "OLT-1".
        List<(string Handle, string OltId)> differing =
            _blocks.Where(b => !b.OltId.Trim().Equals(id, StringComparison.OrdinalIgnoreCase)).ToList();
        if (_blocks.Count == 0)
        {
            OltIdHint.Text = L.T("No FDT block found in the drawing.",
                                 "Tidak ada blok FDT di drawing.");
            WriteOltIdCheck.IsChecked = false;
            WriteOltIdCheck.IsEnabled = false;
            return;
        }
        // A blank ID can never be written to blocks, because the checkbox stays disabled.
        WriteOltIdCheck.IsEnabled = id.Length > 0;
        if (differing.Count == 0)
        {
            OltIdHint.Text = L.T($"All {_blocks.Count} FDT block(s) carry this OLT ID.",
                                 $"Semua {_blocks.Count} blok FDT memakai OLT ID ini.");
            WriteOltIdCheck.IsChecked = false;
            return;
        }
        // Lists at most three differing blocks, and blank IDs show a placeholder. With 5 of 8
        // blocks differing, the hint reads "5 of 8", lists three of them and ends with " ...".
        string sample = string.Join(", ", differing.Take(3).Select(
            b => b.Handle + ": " + (b.OltId.Trim().Length > 0 ? b.OltId.Trim() : L.T("(empty)", "(kosong)"))));
        OltIdHint.Text = L.T(
            $"⚠ {differing.Count} of {_blocks.Count} FDT block(s) have another OLT ID - "
            + $"{sample}{(differing.Count > 3 ? " ..." : "")}",
            $"⚠ {differing.Count} dari {_blocks.Count} blok FDT punya OLT ID lain - "
            + $"{sample}{(differing.Count > 3 ? " ..." : "")}");
        // Whenever some block differs, the checkbox is ticked if an ID is entered and cleared
        // otherwise.
        WriteOltIdCheck.IsChecked = id.Length > 0;
    }

    private void OnSave(object sender, System.Windows.RoutedEventArgs e)
    {
        // Without an area the dialog stays open and only shows the status message.
        if (AreaBox.Text.Trim().Length == 0)
        {
            StatusText.Text = L.T("The AREA NAME is needed.", "AREA NAME wajib diisi.");
            return;
        }
        Result = new SiteInfo
        {
            Area = AreaBox.Text.Trim().ToUpperInvariant(),
            OltName = OltNameBox.Text.Trim(),
            OltId = OltIdBox.Text.Trim(),
            PopCode = PopBox.Text.Trim(),
            City = CityBox.Text.Trim(),
            Cluster = ClusterBox.Text.Trim(),
            PreAbd = PreAbdCheck.IsChecked == true
        };
        // The checkbox must also be enabled, so a tick left on a disabled box does not count.
        WriteOltIdToBlocks = WriteOltIdCheck.IsEnabled && WriteOltIdCheck.IsChecked == true;
        DialogResult = true;
    }
}
