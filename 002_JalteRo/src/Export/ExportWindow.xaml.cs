/*
 * Runs the export dialog for one scanned drawing. Load fills the header, counts, warning groups,
 * homepass tree and five editable grids from an ExportRun's summary. It then lays earlier values
 * over the grids, taken from the window's own previous state, the drawing or a cache. CurrentEntry
 * gathers the user's edits into a PreAbdEntry, and BuildOverrides turns that into ExportOverrides
 * for KmzExporter, either on a background task for the KMZ or on demand for the Hpdb window. After
 * a successful export, the entry goes to the cache, to the drawing in DS mode, and each FDT's
 * cable names to local settings. The _loading flag keeps the scheme handler quiet while Load
 * rebuilds the controls.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using JalteRo.Cad;
using JalteRo.Core.Cable;
using JalteRo.Core.Export;
using JalteRo.Core.Ids;
using JalteRo.Core.Kml;
using JalteRo.Core.Summary;
using JalteRo.Hpdb;
using JalteRo.Settings;
using JalteRo.Tools;
using JalteRo.Ui;
using L = JalteRo.Core.Text.L;

namespace JalteRo.Export;

public partial class ExportWindow : Window
{
    /// <summary>
    /// The run currently shown. It is null only before the first Load and is replaced whole on each
    /// Load, including when the ID scheme changes.
    /// </summary>
    private ExportRun _run = null!;
    /// <summary>
    /// True for the whole of Load, so OnSchemeChanged ignores the SelectionChanged raised when
    /// SchemeCombo's items and index are reset; without it Load would call itself again.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// The five grid collections are created once and bound in the constructor. Load clears and
    /// refills them, so the grid bindings never need resetting.
    /// </summary>
    private readonly ObservableCollection<CableRow> _cables = new();
    private readonly ObservableCollection<EditRow> _slings = new();
    private readonly ObservableCollection<EditRow> _fdtTypes = new();
    private readonly ObservableCollection<EditRow> _existing = new();
    private readonly ObservableCollection<EditRow> _cableIds = new();

    /// <summary>
    /// The theme is applied before the XAML loads. The cable-type column offers the fixed list from
    /// KmlPostProcessor.CableTypes.
    /// </summary>
    public ExportWindow()
    {
        UiTheme.Apply(this);
        InitializeComponent();
        CableGrid.ItemsSource = _cables;
        SlingGrid.ItemsSource = _slings;
        FdtTypeGrid.ItemsSource = _fdtTypes;
        ExistingGrid.ItemsSource = _existing;
        CableIdGrid.ItemsSource = _cableIds;
        CableTypeColumn.ItemsSource = KmlPostProcessor.CableTypes;
    }

    /// <summary>
    /// Rebuilds every panel for run. Typed values carry over only when the new run has the same
    /// drawing path and mode as the current one, as on a rescan or scheme switch. Otherwise, in DS
    /// mode, the entry stored in the drawing is used, and a cached entry is only offered through
    /// the restore panel. For example, reloading the same DS drawing keeps the edits and hides the
    /// restore panel even when a cache entry exists.
    /// </summary>
    public void Load(ExportRun run)
    {
        _loading = true;
        try
        {
            // The old values must be read here, while the rows still belong to the old run,
            // because the collections are cleared further down.
            PreAbdEntry? previous = _run is not null && _run.DrawingPath == run.DrawingPath &&
                                    _run.Mode == run.Mode
                ? CurrentEntry()
                : null;
            _run = run;
            ExportSummary s = run.Model.Summary;

            Header.Title = run.Mode == ExportMode.DS ? L.T("Export DS - Distribution", "Export DS - Distribusi") : "Export SF - Subfeeder";
            Header.HelpKey = run.Mode == ExportMode.DS ? "exportds" : "exportsf";
            // When the run has an empty coordinate system, the subtitle says so instead of leaving
            // a blank.
            Header.Subtitle = L.T($"{run.DrawingName}   |   profile {run.Profile.Name}   |   {(run.CoordinateSystem.Length > 0 ? run.CoordinateSystem : "no coordinate system")}", $"{run.DrawingName}   |   profil {run.Profile.Name}   |   {(run.CoordinateSystem.Length > 0 ? run.CoordinateSystem : "tanpa sistem koordinat")}");
            // Both schemes are always offered, and SchemeLabel marks the detected one. Index 1
            // means Mti, the same mapping OnSchemeChanged reads back.
            SchemeCombo.ItemsSource = new[] { SchemeLabel(IdScheme.Std, run.DetectedScheme), SchemeLabel(IdScheme.Mti, run.DetectedScheme) };
            SchemeCombo.SelectedIndex = run.Scheme == IdScheme.Mti ? 1 : 0;
            OutputText.Text = OutputPath;
            // The icon size is defaulted only on the first load, when neither radio is set, so
            // later loads keep the user's choice. A profile whose KmlPreset is "MTI" in any letter
            // case starts on the small icons.
            if (IconFullRadio.IsChecked != true && IconSmallRadio.IsChecked != true)
            {
                (run.Profile.KmlPreset.Equals("MTI", StringComparison.OrdinalIgnoreCase) ? IconSmallRadio : IconFullRadio).IsChecked = true;
            }

            CountsList.ItemsSource = s.Counts.ToList();
            RefreshFdtGrid();
            FillWarnings(s);
            FillHpTree(s);

            // The homepass tab, the sling and FDT-type cards and the Hpdb button apply only to DS
            // runs and are collapsed for SF.
            HpTab.Visibility = run.Mode == ExportMode.DS ? Visibility.Visible : Visibility.Collapsed;
            SlingCard.Visibility = FdtTypeCard.Visibility = run.Mode == ExportMode.DS ? Visibility.Visible : Visibility.Collapsed;
            HpdbButton.Visibility = run.Mode == ExportMode.DS ? Visibility.Visible : Visibility.Collapsed;

            _cables.Clear();
            // A cable row keys on "FDT/line", or on the FDT alone when the line is empty, while
            // its label uses " - ". FDT "A" with line "B" gives label "A - B" and key "A/B".
            // CurrentEntry and Apply match values by this key.
            foreach (CableLine line in s.CableLines)
            {
                _cables.Add(new CableRow { Label = line.Line.Length > 0 ? line.Fdt + " - " + line.Line : line.Fdt, Key = line.Line.Length > 0 ? line.Fdt + "/" + line.Line : line.Fdt });
            }

            _slings.Clear();
            _fdtTypes.Clear();
            // Sling and FDT-type rows share the FDT display keys but are separate objects, so each
            // grid edits its own Value.
            foreach (string fdtKey in s.FdtDisplayKeys)
            {
                _slings.Add(new EditRow { Label = fdtKey, Key = fdtKey });
                _fdtTypes.Add(new EditRow { Label = fdtKey, Key = fdtKey });
            }

            _existing.Clear();
            // Existing slack and JC names share one list keyed by name. BuildOverrides later
            // writes each typed value into both override maps.
            foreach (string name in s.ExistingSlackNames.Concat(s.ExistingJcNames))
            {
                _existing.Add(new EditRow { Label = name, Key = name });
            }

            _cableIds.Clear();
            // Each SF cable row shows its UG id as Label and is keyed by the summary key. Its
            // starting Value is the name saved on this PC for its FDT when that is non-empty;
            // otherwise it is the UG id.
            foreach ((string key, string ugId) in s.SfCableIds)
            {
                string fdt = s.SfCableFdts.GetValueOrDefault(key, "");
                _cableIds.Add(new EditRow { Label = ugId, Key = key, Fdt = fdt, Value = SfCableNames.Get(fdt) is { Length: > 0 } n ? n : ugId });
            }

            ExistingCard.Visibility = _existing.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            CableIdCard.Visibility = _cableIds.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            // The existing tab is shown when either of its two cards has rows.
            ExistingTab.Visibility = _existing.Count > 0 || _cableIds.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

            // The checkboxes start from the summary's PRE ABD flag with both folder options off.
            // Values carried over or stored in the drawing may overwrite them below.
            PreAbdCheck.IsChecked = s.IsPreAbd;
            FolderDescCheck.IsChecked = false;
            KeepEmptyCheck.IsChecked = false;

            if (previous is not null)
            {
                Apply(previous);
            }

            PreAbdEntry? onFile = null;
            // Only DS runs read from the drawing, and only while that drawing is open. The stored
            // entry is applied only when nothing was carried over. In that case the PRE ABD box is
            // then set from SiteStore.IsPreAbd, which replaces both the summary flag and the one
            // Apply set.
            if (run.Mode == ExportMode.DS && RunDocument() is { } doc)
            {
                onFile = SiteStore.ReadPreAbd(doc.Database);
                if (previous is null && onFile is not null)
                {
                    Apply(onFile);
                }

                if (previous is null)
                {
                    PreAbdCheck.IsChecked = SiteStore.IsPreAbd(doc.Database, run.DrawingPath, onFile);
                }
            }

            // The restore offer appears only when values came from neither the previous run nor
            // the drawing. The text is still set whenever a cache entry exists, even if the panel
            // stays hidden.
            PreAbdEntry? cached = PreAbdCache.Get(CacheKey);
            RestorePanel.Visibility = cached is not null && previous is null && onFile is null ? Visibility.Visible : Visibility.Collapsed;
            if (cached is not null)
            {
                RestoreText.Text = L.T("Previous values found for this drawing (saved " + cached.SavedAt + ")", "Ada nilai sebelumnya untuk drawing ini (disimpan " + cached.SavedAt + ")");
            }

            SetStatus(L.T("Ready", "Siap"), true);
        }
        finally
        {
            // Cleared in finally so that a failure during Load does not leave scheme changes
            // ignored for good.
            _loading = false;
        }
    }

    /// <summary>
    /// Builds the combo text for one scheme and adds the detected suffix only when s equals the
    /// detected scheme.
    /// </summary>
    private static string SchemeLabel(IdScheme s, IdScheme detected)
    {
        return (s == IdScheme.Mti ? "MTI (SIT-KAP-D01)" : "STD (OBRITEC)") +
               (s == detected ? L.T("  - detected", "  - terdeteksi") : "");
    }

    /// <summary>
    /// SF runs add "_sf" to the key, so DS and SF values for the same drawing are cached apart.
    /// </summary>
    private string CacheKey => _run.DrawingName + (_run.Mode == ExportMode.SF ? "_sf" : "");
    /// <summary>
    /// The KMZ always goes in the drawing's folder under the drawing's name; a drawing named P1
    /// gives P1.kmz.
    /// </summary>
    private string OutputPath => Path.Combine(_run.DrawingFolder, _run.DrawingName + ".kmz");
    /// <summary>
    /// The small-icon radio chooses between two named presets. Presets.Load runs on every access,
    /// so the methods below read it once into a local.
    /// </summary>
    private Preset SelectedPreset => Presets.Load(IconSmallRadio.IsChecked == true ? "MTI" : "OBRITEC");

    /// <summary>
    /// Lists each FDT with its id (empty when none), its FAT count and the capacity the selected
    /// preset gives for that count, e.g. preset.CapacityFor(8) for 8 FATs. The type column then
    /// offers the preset's capacity options.
    /// </summary>
    private void RefreshFdtGrid()
    {
        ExportSummary s = _run.Model.Summary;
        Preset preset = SelectedPreset;
        FdtGrid.ItemsSource = s.FdtFatCounts.Select(kv => new
        {
            Fdt = kv.Key,
            Id = s.FdtIds.GetValueOrDefault(kv.Key, ""),
            Fat = kv.Value,
            Type = preset.CapacityFor(kv.Value)
        }).ToList();
        FdtTypeColumn.ItemsSource = preset.CapacityOptions().ToList();
    }

    /// <summary>
    /// Rebuilds the warning groups while keeping open the groups the user had expanded, matched by
    /// title in the previous list. On the first fill there is no previous list, so groups start
    /// expanded only when there are 15 warnings or fewer: 12 warnings open every group, 16 close
    /// them all.
    /// </summary>
    private void FillWarnings(ExportSummary s)
    {
        HashSet<string>? open = (WarningGroupsList.ItemsSource as List<WarningGroupRow>)
            ?.Where(g => g.IsExpanded).Select(g => g.Title).ToHashSet();
        int total = s.Warnings.Count;
        List<WarningGroupRow> groups = WarningGroups.Group(s.Warnings).Select(g => new WarningGroupRow
        {
            Title = g.Title,
            CountText = $"  ({g.Items.Count})",
            Fix = g.Fix,
            Severe = g.Severe,
            Rows = g.Items.Select(w => new WarningRow { Text = w.Message, Severe = g.Severe, Location = w.Location, Handles = WarningTargets.Of(w, _run?.Data) }).ToList(),
            IsExpanded = open?.Contains(g.Title) ?? total <= 15
        }).ToList();
        WarningGroupsList.ItemsSource = groups;
        WarningsTitle.Text = total > 0 ? L.T($"WARNINGS ({total}) - {groups.Count} thing(s) to fix", $"PERINGATAN ({total}) - {groups.Count} hal untuk diperbaiki") : L.T("NO WARNINGS", "TIDAK ADA PERINGATAN");
        // Resource references rather than fixed brushes, so the colours follow the active theme.
        WarningsTitle.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, total > 0 ? "Warn" : "Ok");
        WarningsHint.Visibility = total > 0 ? Visibility.Visible : Visibility.Collapsed;
        // The expand/collapse-all buttons are shown only when there is more than one group.
        WarningsButtons.Visibility = groups.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
        WarningsCard.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, total > 0 ? "WarnBg" : "CardBg");
    }

    /// <summary>
    /// Builds a three-level tree: FDT prefix, then line letter, then each FAT with its count. Every
    /// level is sorted ordinally, group rows show summed counts and group nodes start expanded. A
    /// FAT with 0 homepass is Empty, more than MaxHpPerFat is High, and otherwise OK. With a
    /// maximum of 12, counts 0, 12 and 13 give Empty, OK and High.
    /// </summary>
    private void FillHpTree(ExportSummary s)
    {
        HpTree.Items.Clear();
        int total = s.FatHpCounts.Sum(f => f.Value);
        HpTotalText.Text = L.T($"Total {total} homepass", $"Total {total} homepass");
        double max = _run.Profile.MaxHpPerFat;
        HpLegend.Text = L.T($"Green = OK (1-{max}), red = more than {max} homepass, grey = no homepass", $"Hijau = OK (1-{max}), merah = lebih dari {max} homepass, abu-abu = tanpa homepass");

        // With no homepass data, a single placeholder node stands in for the tree.
        if (s.FatHpCounts.Count == 0)
        {
            HpTree.Items.Add(new TreeViewItem { Header = L.T("No homepass data", "Tidak ada data homepass") });
            return;
        }

        foreach (var byFdp in s.FatHpCounts.GroupBy(f => FatNames.FdtPrefix(f.Key)).OrderBy(g => g.Key, StringComparer.Ordinal))
        {
            var fdpItem = new TreeViewItem { Header = HpRow(byFdp.Key, byFdp.Sum(x => x.Value), null, true), IsExpanded = true };
            foreach (var byLine in byFdp.GroupBy(f => FatNames.LineLetter(f.Key)).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                var lineItem = new TreeViewItem { Header = HpRow("LINE " + byLine.Key, byLine.Sum(x => x.Value), null, true), IsExpanded = true };
                foreach ((string fat, int count) in byLine.OrderBy(x => x.Key, StringComparer.Ordinal))
                {
                    string status = count == 0 ? "Empty" : count > max ? "High" : "OK";
                    lineItem.Items.Add(new TreeViewItem
                    {
                        Header = HpRow(fat, count, status, false)
                    });
                }

                fdpItem.Items.Add(lineItem);
            }

            HpTree.Items.Add(fdpItem);
        }
    }

    /// <summary>
    /// Fixed column widths line the names and counts up across tree levels. The caller must pass
    /// the exact strings "High", "Empty" or "OK": they choose both the badge text and the Err,
    /// Muted or Ok colour, and any other string is shown as it stands in the OK colour.
    /// </summary>
    private FrameworkElement HpRow(string name, int count, string? status, bool bold)
    {
        var panel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        panel.Children.Add(new System.Windows.Controls.TextBlock { Text = name, Width = 230, FontWeight = bold ? FontWeights.Bold : FontWeights.Normal });
        panel.Children.Add(new System.Windows.Controls.TextBlock { Text = count.ToString(CultureInfo.InvariantCulture), Width = 60, FontWeight = FontWeights.Bold });
        if (status is not null)
        {
            var badge = new System.Windows.Controls.TextBlock { Text = status == "High" ? L.T("High", "Tinggi") : status == "Empty" ? L.T("Empty", "Kosong") : status };
            badge.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, status == "OK" ? "Ok" : status == "High" ? "Err" : "Muted");
            panel.Children.Add(badge);
        }

        return panel;
    }

    /// <summary>
    /// Recurses through every nested TreeViewItem, so one call opens or closes the whole tree below
    /// parent.
    /// </summary>
    private void SetTreeExpanded(System.Windows.Controls.ItemsControl parent, bool expanded)
    {
        foreach (TreeViewItem item in parent.Items.OfType<TreeViewItem>())
        {
            item.IsExpanded = expanded;
            SetTreeExpanded(item, expanded);
        }
    }

    private void OnExpandAll(object sender, RoutedEventArgs e) => SetTreeExpanded(HpTree, true);
    private void OnCollapseAll(object sender, RoutedEventArgs e) => SetTreeExpanded(HpTree, false);

    private void OnWarningsExpandAll(object sender, RoutedEventArgs e) => SetWarningsExpanded(true);
    private void OnWarningsCollapseAll(object sender, RoutedEventArgs e) => SetWarningsExpanded(false);

    /// <summary>
    /// Does nothing before the first FillWarnings, when the list has no items source.
    /// </summary>
    private void SetWarningsExpanded(bool expanded)
    {
        foreach (WarningGroupRow group in WarningGroupsList.ItemsSource as List<WarningGroupRow> ?? new List<WarningGroupRow>())
        {
            group.IsExpanded = expanded;
        }
    }

    /// <summary>
    /// Switching the scheme makes a new run through WithScheme, records it as ExportWindowHost.Last
    /// and reloads. The values are captured before Load and applied again afterwards, so they reach
    /// the rebuilt rows.
    /// </summary>
    private void OnSchemeChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (_loading || _run is null)
        {
            return;
        }

        IdScheme scheme = SchemeCombo.SelectedIndex == 1 ? IdScheme.Mti : IdScheme.Std;
        if (scheme == _run.Scheme)
        {
            return;
        }

        PreAbdEntry entry = CurrentEntry();
        ExportRun run = _run.WithScheme(scheme);
        ExportWindowHost.Last = run;
        Load(run);
        Apply(entry);
        SetStatus(L.T($"Regrouped with {scheme} IDs", $"Dikelompokkan ulang dengan ID {scheme}"), true);
    }

    /// <summary>
    /// Zooms to the warning selected in the list that was double-clicked.
    /// </summary>
    private void OnWarningDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if ((sender as System.Windows.Controls.ListBox)?.SelectedItem is WarningRow row)
        {
            ZoomTo(row);
        }
    }

    private void OnWarningZoom(object sender, RoutedEventArgs e)
    {
        // The sender is a content element inside a row template, so the row comes from its
        // DataContext.
        if ((sender as FrameworkContentElement)?.DataContext is WarningRow row) ZoomTo(row);
    }

    private void OnWarningGroupZoom(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkContentElement)?.DataContext is WarningGroupRow group)
        {
            // Zooms to a whole group at once: all of its handles, with the first row that has a
            // location as the fallback.
            ZoomTo(new WarningRow { Handles = group.AllHandles, Location = group.Rows.Select(r => r.Location).FirstOrDefault(l => l is not null) });
        }
    }

    /// <summary>
    /// Returns early when there is neither a location nor a handle. Zoom commands go to the active
    /// document, so it stops if another drawing is active. When the handles have extents, it
    /// window-zooms with padding of the larger of 15 units and 15% of the longer side, so a 200 by
    /// 100 box pads by 30. Otherwise it zooms centred on the location with height 30. The handles
    /// are then selected through a follow-up command.
    /// </summary>
    private void ZoomTo(WarningRow row)
    {
        if (row.Location is null && row.Handles.Count == 0)
        {
            return;
        }

        Document? doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (doc is null || !string.Equals(doc.Name, _run.DrawingPath, StringComparison.OrdinalIgnoreCase))
        {
            SetStatus(L.T("Switch to the exported drawing to zoom to warnings", "Pindah ke drawing yang di-export untuk zoom ke peringatan"), false);
            return;
        }

        // Invariant culture keeps a dot as the decimal separator in command input whatever the
        // system locale.
        string F(double v) => v.ToString(CultureInfo.InvariantCulture);
        if (Extents(doc.Database, row.Handles) is { } box)
        {
            double pad = Math.Max(15, 0.15 * Math.Max(box.MaxX - box.MinX, box.MaxY - box.MinY));
            // The leading Ctrl+C characters cancel any running command before the zoom is typed
            // in.
            doc.SendStringToExecute($"\x03\x03_.ZOOM _W {F(box.MinX - pad)},{F(box.MinY - pad)} {F(box.MaxX + pad)},{F(box.MaxY + pad)} ", true, false, false);
        }
        else if (row.Location is { } location)
        {
            doc.SendStringToExecute($"\x03\x03_.ZOOM _C {F(location.X)},{F(location.Y)} 30 ", true, false, false);
        }

        if (row.Handles.Count == 0)
        {
            return;
        }

        // PendingSelection must be set before the command is queued, because the command picks the
        // handles up from there.
        NavigatorCommands.PendingSelection = row.Handles.ToList();
        doc.SendStringToExecute("_KJTNAVSELECT ", true, false, false);
    }

    /// <summary>
    /// Unions the 2D extents of the entities the handles resolve to. Objects that are not entities,
    /// and entities whose extents throw, are skipped. It returns null when no handle resolves or
    /// when nothing contributed, which shows up as min still above max.
    /// </summary>
    private static (double MinX, double MinY, double MaxX, double MaxY)? Extents(Database db, List<string> handles)
    {
        ObjectId[] ids = NavigatorData.Ids(db, handles);
        if (ids.Length == 0)
        {
            return null;
        }

        double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
        using OpenCloseTransaction tr = db.TransactionManager.StartOpenCloseTransaction();
        foreach (ObjectId id in ids)
        {
            if (tr.GetObject(id, OpenMode.ForRead) is not Entity entity)
            {
                continue;
            }

            try
            {
                Extents3d ext = entity.GeometricExtents;
                minX = Math.Min(minX, ext.MinPoint.X);
                minY = Math.Min(minY, ext.MinPoint.Y);
                maxX = Math.Max(maxX, ext.MaxPoint.X);
                maxY = Math.Max(maxY, ext.MaxPoint.Y);
            }
            catch (Autodesk.AutoCAD.Runtime.Exception)
            {
                // this entity has no extents
            }
        }

        // If no entity contributed, the minimums are still double.MaxValue and the maximums
        // double.MinValue, so minX > maxX and null is returned.
        return minX <= maxX ? (minX, minY, maxX, maxY) : null;
    }

    private void OnOpenFolder(object sender, RoutedEventArgs e)
    {
        if (Directory.Exists(_run.DrawingFolder))
        {
            // The folder is quoted so that paths with spaces open correctly.
            Process.Start(new ProcessStartInfo("explorer.exe", "\"" + _run.DrawingFolder + "\"") { UseShellExecute = true });
        }
    }

    private void OnRescan(object sender, RoutedEventArgs e) => ExportWindowHost.Rescan();
    private void OnClose(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Applies the cached entry if there still is one, and hides the offer either way.
    /// </summary>
    private void OnRestore(object sender, RoutedEventArgs e)
    {
        PreAbdEntry? cached = PreAbdCache.Get(CacheKey);
        if (cached is not null)
        {
            Apply(cached);
        }

        RestorePanel.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Commits pending edits first so a cell still being edited is included. Blank values are left
    /// out and the rest are trimmed, keyed by the row keys from Load.
    /// </summary>
    private PreAbdEntry CurrentEntry()
    {
        CommitGrids();
        return new PreAbdEntry
        {
            PreAbdChecked = PreAbdCheck.IsChecked == true,
            FolderDescriptions = FolderDescCheck.IsChecked == true,
            KeepEmptyFolders = KeepEmptyCheck.IsChecked == true,
            CableLengths = _cables.Where(c => c.Length.Trim().Length > 0).ToDictionary(c => c.Key, c => c.Length.Trim()),
            CableTypes = _cables.Where(c => c.CableType.Trim().Length > 0).ToDictionary(c => c.Key, c => c.CableType.Trim()),
            SlingTotals = _slings.Where(r => r.Value.Trim().Length > 0).ToDictionary(r => r.Key, r => r.Value.Trim()),
            FdtTypes = _fdtTypes.Where(r => r.Value.Trim().Length > 0).ToDictionary(r => r.Key, r => r.Value.Trim()),
            ExistingNames = _existing.Where(r => r.Value.Trim().Length > 0).ToDictionary(r => r.Key, r => r.Value.Trim()),
            // only what differs from the UG id is kept per drawing
            CableIds = _cableIds.Where(r => r.Value.Trim().Length > 0 && r.Value.Trim() != r.Label).ToDictionary(r => r.Key, r => r.Value.Trim())
        };
    }

    /// <summary>
    /// Overwrites every row from e and blanks rows e has no value for. The PRE ABD box can be
    /// turned on here but never off. SF cable rows prefer the name saved on this PC for their FDT,
    /// then e's value, then the UG id. Values change on the existing row objects, so each grid is
    /// refreshed to show them.
    /// </summary>
    private void Apply(PreAbdEntry e)
    {
        PreAbdCheck.IsChecked = e.PreAbdChecked || PreAbdCheck.IsChecked == true;
        FolderDescCheck.IsChecked = e.FolderDescriptions;
        KeepEmptyCheck.IsChecked = e.KeepEmptyFolders;
        foreach (CableRow c in _cables)
        {
            c.Length = e.CableLengths.GetValueOrDefault(c.Key, "");
            c.CableType = e.CableTypes.GetValueOrDefault(c.Key, "");
        }

        foreach (EditRow r in _slings)
        {
            r.Value = e.SlingTotals.GetValueOrDefault(r.Key, "");
        }

        foreach (EditRow r in _fdtTypes)
        {
            r.Value = e.FdtTypes.GetValueOrDefault(r.Key, "");
        }

        foreach (EditRow r in _existing)
        {
            r.Value = e.ExistingNames.GetValueOrDefault(r.Key, "");
        }

        foreach (EditRow r in _cableIds)
        {
            r.Value = SfCableNames.Get(r.Fdt) is { Length: > 0 } n ? n : e.CableIds.GetValueOrDefault(r.Key, r.Label);
        }

        CableGrid.Items.Refresh();
        SlingGrid.Items.Refresh();
        FdtTypeGrid.Items.Refresh();
        ExistingGrid.Items.Refresh();
        CableIdGrid.Items.Refresh();
    }

    /// <summary>
    /// Searches all open documents, not just the active one, by full path ignoring case; it returns
    /// null once the drawing is closed.
    /// </summary>
    private Document? RunDocument() => Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.Cast<Document>()
        .FirstOrDefault(d => d.Name.Equals(_run.DrawingPath, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Does nothing if the drawing is closed. The document is locked around the writes. The site
    /// info's PreAbd flag is updated only when site info exists, is set and differs from the entry.
    /// AutoCAD errors go to the command line instead of being thrown, so a failed save never turns
    /// a finished export into a failure.
    /// </summary>
    private void SaveToDrawing(PreAbdEntry entry)
    {
        if (RunDocument() is not { } doc)
        {
            return;
        }

        try
        {
            using (doc.LockDocument())
            {
                SiteStore.WritePreAbd(doc.Database, entry);
                SiteInfo? info = SiteStore.Read(doc.Database);
                if (info is not null && info.IsSet && info.PreAbd != entry.PreAbdChecked)
                {
                    info.PreAbd = entry.PreAbdChecked;
                    SiteStore.Write(doc.Database, info);
                }
            }
        }
        catch (Autodesk.AutoCAD.Runtime.Exception ex)
        {
            doc.Editor.WriteMessage(L.T("\nPRE ABD values not saved in the drawing: " + ex.Message, "\nNilai PRE ABD tidak tersimpan di drawing: " + ex.Message));
        }
    }

    // Remember each FDT's cable names on this PC
    private void SaveSfCableNames()
    {
        // Rows without an FDT are skipped. A value whose trimmed text equals the UG id is stored
        // as empty, which Load and Apply treat as no saved name.
        foreach (EditRow r in _cableIds.Where(r => r.Fdt.Length > 0))
        {
            SfCableNames.Set(r.Fdt, r.Value.Trim() != r.Label ? r.Value : "");
        }

        // Settings are saved once, after all names are set.
        ToolSettings.Current.Save();
    }

    /// <summary>
    /// Commits at cell level and then row level so text still in an editor reaches the row objects
    /// before they are read.
    /// </summary>
    private void CommitGrids()
    {
        foreach (System.Windows.Controls.DataGrid grid in new[] { CableGrid, SlingGrid, FdtTypeGrid, ExistingGrid, CableIdGrid })
        {
            grid.CommitEdit(System.Windows.Controls.DataGridEditingUnit.Cell, true);
            grid.CommitEdit(System.Windows.Controls.DataGridEditingUnit.Row, true);
        }
    }

    /// <summary>
    /// Also writes cable ids onto the model's CABLE entities, matching cable row keys to entity
    /// handles, with blank values falling back to the UG id; this happens even when PRE ABD is off.
    /// Existing names and folder options always apply. Lengths, cable types, sling totals and FDT
    /// types apply only when PRE ABD is checked.
    /// </summary>
    private ExportOverrides BuildOverrides(PreAbdEntry e)
    {
        var cableIds = _cableIds.ToDictionary(r => r.Key, r => r.Value.Trim().Length > 0 ? r.Value.Trim() : r.Label);
        foreach (ExportEntity c in _run.Model.Entities.Where(x => x.Type == "CABLE" && cableIds.ContainsKey(x.Handle)))
        {
            c.CableId = cableIds[c.Handle];
        }

        var overrides = new ExportOverrides
        {
            GenerateFolderDescription = e.FolderDescriptions,
            KeepEmptyFolders = e.KeepEmptyFolders
        };
        foreach ((string key, string name) in e.ExistingNames)
        {
            overrides.ExistingSlackNames[key] = name;
            overrides.ExistingJcNames[key] = name;
        }

        if (!e.PreAbdChecked)
        {
            return overrides;
        }

        foreach ((string name, string text) in e.CableLengths)
        {
            // Parsing may throw FormatException; both callers catch it before anything is
            // exported.
            overrides.CableLengths[name] = ParseLength(text, name);
        }

        foreach ((string name, string type) in e.CableTypes)
        {
            overrides.CableTypes[name] = type;
        }

        foreach ((string key, string text) in e.SlingTotals)
        {
            overrides.SlingTotals[key] = ParseLength(text, key);
        }

        foreach ((string key, string type) in e.FdtTypes)
        {
            overrides.FdtTypes[key] = type;
        }

        return overrides;
    }

    /// <summary>
    /// Accepts a comma or a dot as the decimal mark, so "1250,5" gives 1250.5. A negative or
    /// unreadable value throws, with a message naming the key.
    /// </summary>
    private static double ParseLength(string text, string key)
    {
        if (double.TryParse(text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double value) && value >= 0)
        {
            return value;
        }

        throw new FormatException(L.T($"'{text}' for {key} is not a length in meters (e.g. 1250).", $"'{text}' untuk {key} bukan panjang dalam meter (mis. 1250)."));
    }

    /// <summary>
    /// Needs converted coordinates, and all input is checked on the UI thread before the button is
    /// disabled. The KMZ is built and written on a worker thread from local copies of the run,
    /// preset and path, and a copy overwrites the one in the local exports folder. Values are saved
    /// only after both writes succeed. Log lines are collected during the build and printed after
    /// it.
    /// </summary>
    private async void OnExport(object sender, RoutedEventArgs e)
    {
        if (_run.Converted.Count == 0)
        {
            SetStatus(L.T("This drawing has no coordinate system - run Export again and choose one.", "Drawing ini belum punya sistem koordinat - jalankan Export lagi dan pilih satu."), false);
            return;
        }

        PreAbdEntry entry;
        ExportOverrides overrides;
        try
        {
            entry = CurrentEntry();
            overrides = BuildOverrides(entry);
        }
        catch (FormatException ex)
        {
            MessageBox.Show(this, ex.Message, L.T("Invalid value", "Nilai tidak valid"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        ExportButton.IsEnabled = false;
        SetStatus(L.T("Exporting...", "Mengekspor..."), true);
        ExportRun run = _run;
        Preset preset = SelectedPreset;
        string output = OutputPath;
        // Filled on the worker thread through log.Add and read only after the await has finished.
        var log = new List<string>();
        try
        {
            await Task.Run(() =>
            {
                KmlWriter.SaveKmz(KmzExporter.Build(run.Model.Entities, preset, run.DrawingName, overrides, log.Add), output);
                string local = Path.Combine(ToolSettings.LocalFolder, "exports");
                Directory.CreateDirectory(local);
                File.Copy(output, Path.Combine(local, Path.GetFileName(output)), true);
            });
            PreAbdCache.Save(CacheKey, entry);
            if (run.Mode == ExportMode.DS)
            {
                SaveToDrawing(entry);
            }

            SaveSfCableNames();
            // Counts CABLE entities whose id is still pending under SfCableIds.IsPending; any such
            // cable turns the status red.
            int pending = run.Model.Entities.Count(x => x.Type == "CABLE" && SfCableIds.IsPending(x.CableId));
            SetStatus(L.T("Done - ", "Selesai - ") + output + (pending > 0 ? L.T($"   ({pending} SF cable name(s) still end in C?? - type the vendor's name)", $"   ({pending} nama kabel SF masih berakhiran C?? - ketik nama dari vendor)") : ""), pending == 0);
            // Messages go to the active document, which may not be the exported drawing.
            Document? doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            doc?.Editor.WriteMessage(L.T("\nKMZ saved: " + output, "\nKMZ disimpan: " + output));
            foreach (string line in log)
            {
                doc?.Editor.WriteMessage("\n  " + line);
            }
        }
        catch (IOException ex)
        {
            SetStatus(L.T("Export failed", "Export gagal"), false);
            UiErrors.Show(this, L.T("Export failed", "Export gagal"), L.T("The KMZ could not be written: " + output, "KMZ tidak bisa ditulis: " + output), ex, L.T("Close the KMZ where it is open (Google Earth) and click Export KMZ again, or choose another folder.", "Tutup KMZ di tempat ia terbuka (Google Earth) lalu klik Ekspor KMZ lagi, atau pilih folder lain."));
        }
        catch (System.Exception ex)
        {
            SetStatus(L.T("Export failed", "Export gagal"), false);
            UiErrors.Show(this, L.T("Export failed", "Export gagal"), L.T("Something in the drawing stopped the export: ", "Ada sesuatu di drawing yang menghentikan export: ") + ex.Message, ex, L.T("Click Re-scan drawing and try again. If it keeps failing, click Copy details and send them to support.", "Klik Baca ulang drawing lalu coba lagi. Kalau tetap gagal, klik Salin detail dan kirim ke support."));
        }
        finally
        {
            // Re-enabled in finally so a failed export still leaves the button usable.
            ExportButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Uses the same checks and overrides as OnExport, including writing cable ids onto the
    /// entities, but writes no file here. The Hpdb window gets a callback that builds the KML XML
    /// on demand with no log, plus FDT types resolved by id from PreAbdValues built with only the
    /// entry's FDT-type map.
    /// </summary>
    private void OnHpdb(object sender, RoutedEventArgs e)
    {
        if (_run.Converted.Count == 0)
        {
            SetStatus(L.T("This drawing has no coordinate system - run Export again and choose one.", "Drawing ini belum punya sistem koordinat - jalankan Export lagi dan pilih satu."), false);
            return;
        }

        PreAbdEntry entry;
        ExportOverrides overrides;
        try
        {
            entry = CurrentEntry();
            overrides = BuildOverrides(entry);
        }
        catch (FormatException ex)
        {
            MessageBox.Show(this, ex.Message, L.T("Invalid value", "Nilai tidak valid"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        ExportRun run = _run;
        Preset preset = SelectedPreset;
        Dictionary<string, string> fdtTypes = PreAbdValues.From(entry.PreAbdChecked,
            new Dictionary<string, string>(), new Dictionary<string, string>(),
            new Dictionary<string, string>(), entry.FdtTypes)
            .FdtTypesById(run.Model, preset);
        HpdbWindowHost.ShowFor(this, run.DrawingName, run.DrawingFolder,
            () => KmlWriter.ToXml(KmzExporter.Build(run.Model.Entities, preset, run.DrawingName, overrides, null)),
            fdtTypes);
    }

    /// <summary>
    /// The dot's colour uses the Ok or Err theme resource, matching the warning and tree colours.
    /// </summary>
    private void SetStatus(string text, bool ok)
    {
        StatusText.Text = text;
        StatusDot.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, ok ? "Ok" : "Err");
    }
}
