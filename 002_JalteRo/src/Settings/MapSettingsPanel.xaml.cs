/*
 * Code-behind for the map settings editor, which binds its controls to a Working MapSettings
 * object passed in through Load; edits change only that object until the caller reads it after
 * Commit. Bind sets the DataContext, points the source grid at Working.Sources, refills the
 * default-source dropdown from that list and starts a background cache-size count. Any action that
 * replaces Working or changes one of its folders calls Bind again so the controls show the change.
 * The folder buttons open a folder picker or Explorer, and Clear cache deletes tiles through
 * TileService after asking for confirmation.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using JalteRo.Core.Text;
using JalteRo.Map;
using JalteRo.Ui;

namespace JalteRo.Settings;

public partial class MapSettingsPanel : UserControl
{
    /// <summary>
    /// Starts as a default object so the panel can be built before Load is called. Load and
    /// RestoreDefaults both replace it, so callers must read it again rather than keep an older
    /// reference.
    /// </summary>
    public MapSettings Working { get; private set; } = new();

    public MapSettingsPanel()
    {
        UiTheme.ApplyStyles(this);
        InitializeComponent();
        // Each dictionary maps an enum value to its localized label, with one entry per choice
        // offered.
        ZoomModeCombo.ItemsSource = new Dictionary<ZoomMode, string>
        {
            [ZoomMode.Fixed] = L.T("Fixed zoom level", "Level zoom tetap"),
            [ZoomMode.Auto] = L.T("Auto (from target resolution)", "Auto (dari resolusi target)"),
        };
        FormatCombo.ItemsSource = new Dictionary<OutputFormat, string>
        {
            [OutputFormat.Jpeg] = L.T("JPEG (recommended, ~4x smaller)", "JPEG (disarankan, ~4x lebih kecil)"),
            [OutputFormat.Png] = L.T("PNG (lossless, large files)", "PNG (lossless, file besar)"),
        };
        OutputCombo.ItemsSource = new Dictionary<OutputLocation, string>
        {
            [OutputLocation.PluginFolder] = L.T("Plugin folder (%LOCALAPPDATA%\\JalteRo\\maps\\<drawing>)",
                                                "Folder plugin (%LOCALAPPDATA%\\JalteRo\\maps\\<drawing>)"),
            [OutputLocation.NextToDrawing] = L.T("Next to the drawing (<drawing>_maps folder, relative path)",
                                                 "Di samping drawing (folder <drawing>_maps, path relatif)"),
            [OutputLocation.CustomFolder] = L.T("Custom folder", "Folder sendiri"),
        };
    }

    /// <summary>
    /// Takes the caller's object itself, not a copy, so controls write directly into it.
    /// </summary>
    public void Load(MapSettings working)
    {
        Working = working;
        Bind();
    }

    /// <summary>Commits in-grid edits; call before reading <see cref="Working"/> on OK.</summary>
    public void Commit()
    {
        // Commits a row that is still being edited in the grid, so its values reach the TileSource
        // before Normalize drops blank rows and clamps the rest.
        SourcesGrid.CommitEdit(DataGridEditingUnit.Row, true);
        // Normalize runs on Working itself, so the caller reads values that are already clamped.
        Working.Normalize();
    }

    /// <summary>Resets every map setting to the defaults, keeping the last coordinate system.</summary>
    public void RestoreDefaults()
    {
        if (MessageBox.Show(
                Window.GetWindow(this),
                L.T("Reset every map setting to the recommended defaults?", "Kembalikan semua pengaturan peta ke default yang disarankan?"),
                L.T("JALTERO - Settings", "JALTERO - Pengaturan"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        // Builds a fresh object rather than resetting each field, carrying over only
        // LastCoordinateSystem, and Bind then rebinds every control to it.
        Working = new MapSettings { LastCoordinateSystem = Working.LastCoordinateSystem };
        Bind();
    }

    private void Bind()
    {
        DataContext = Working;
        // Edits in the grid write straight into the TileSource objects in Working.Sources.
        SourcesGrid.ItemsSource = Working.Sources;
        RefreshSourceCombo();
        UpdateCacheSize();
    }

    private void RefreshSourceCombo()
    {
        // Blank names are filtered out so that half-typed grid rows are not offered as choices.
        SourceCombo.ItemsSource = Working.Sources.Where(s => !string.IsNullOrWhiteSpace(s.Name)).ToList();
        // Set after ItemsSource so the selected name is looked up in the new list.
        SourceCombo.SelectedValue = Working.SelectedSource;
    }

    private void OnResetSources(object sender, RoutedEventArgs e)
    {
        // DefaultSources returns a new list, so the grid and the dropdown must be pointed at it
        // again. SelectedSource is kept, and Normalize later resets it if no default source has
        // that name.
        Working.Sources = MapSettings.DefaultSources();
        SourcesGrid.ItemsSource = Working.Sources;
        RefreshSourceCombo();
    }

    /// <summary>
    /// The source list editor and the default-source picker are separate controls;
    /// before the dropdown opens, flush any in-progress source edit so a name just typed
    /// appears in this list.
    /// </summary>
    private void OnSourceDropDownOpened(object sender, EventArgs e)
    {
        SourcesGrid.CommitEdit(DataGridEditingUnit.Row, true);
        RefreshSourceCombo();
    }

    private void OnBrowseOutput(object sender, RoutedEventArgs e)
    {
        var folder = PickFolder(Working.CustomOutputFolder);
        if (folder == null) return;
        Working.CustomOutputFolder = folder;
        // Choosing a custom folder also switches the output mode to CustomFolder.
        Working.Output = OutputLocation.CustomFolder;
        // MapSettings raises no property-change notices, so a full Bind is needed to refresh the
        // controls bound to Output and CustomOutputFolder.
        Bind();
    }

    private void OnBrowseCache(object sender, RoutedEventArgs e)
    {
        var folder = PickFolder(Working.CacheFolder);
        if (folder == null) return;
        Working.CacheFolder = folder;
        // Rebinding also recounts the cache size for the newly chosen folder.
        Bind();
    }

    private string? PickFolder(string initial)
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog
        {
            InitialDirectory = Directory.Exists(initial) ? initial : "",
        };
        // Returns null when the dialog is cancelled, and both callers then leave the settings
        // unchanged.
        return dialog.ShowDialog(Window.GetWindow(this)) == true ? dialog.FolderName : null;
    }

    private void OnOpenCache(object sender, RoutedEventArgs e) => OpenInExplorer(Working.CacheFolder);

    private void OnOpenMaps(object sender, RoutedEventArgs e)
        => OpenInExplorer(Working.Output == OutputLocation.CustomFolder ? Working.CustomOutputFolder : MapSettings.MapsFolder);

    private static void OpenInExplorer(string folder)
    {
        // If the folder does not exist, nothing opens and no message is shown.
        if (Directory.Exists(folder))
        {
            // The path is wrapped in quotes so that a folder with spaces reaches Explorer as one
            // argument.
            System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo("explorer.exe", "\"" + folder + "\"") { UseShellExecute = true });
        }
    }

    private void OnClearCache(object sender, RoutedEventArgs e)
    {
        var window = Window.GetWindow(this);
        if (MessageBox.Show(
                window,
                L.T("Delete all downloaded map tiles in\n" + Working.CacheFolder + "?\n\nImages already inserted in drawings are not affected.",
                    "Hapus semua tile peta yang sudah di-download di\n" + Working.CacheFolder + "?\n\nGambar yang sudah dipasang di drawing tidak terpengaruh."),
                L.T("JALTERO - Settings", "JALTERO - Pengaturan"), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            // A false result means nothing was deleted because the folder has no cache marker
            // file, which is what the message explains to the user.
            if (!TileService.ClearCache(Working.CacheFolder))
            {
                MessageBox.Show(window, L.T("That folder is not a JALTERO tile cache (marker file missing), so nothing was deleted.",
                             "Folder itu bukan cache tile JALTERO (file penanda tidak ada), jadi tidak ada yang dihapus."),
                             L.T("JALTERO - Settings", "JALTERO - Pengaturan"), MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            UiErrors.Show(window, L.T("Clear cache", "Hapus cache"),
                          L.T("Some map tiles could not be deleted: ", "Sebagian tile peta tidak bisa dihapus: ") + ex.Message, ex, L.T("A tile may be in use: close other AutoCAD sessions that are downloading maps and click Clear cache again.", "Mungkin ada tile yang sedang dipakai: tutup sesi AutoCAD lain yang sedang download peta lalu klik Hapus cache lagi."));
        }

        // Runs after success and after a caught failure alike, so the displayed size reflects the
        // tiles that remain.
        UpdateCacheSize();
    }

    private void UpdateCacheSize()
    {
        // The folder is captured before the background task starts, so later edits to Working do
        // not change what this count measures.
        var folder = Working.CacheFolder;
        CacheSizeText.Text = L.T("Cache size: calculating...", "Ukuran cache: menghitung...");
        Task.Run(() =>
        {
            string text;
            try
            {
                // Divides bytes by 1048576 to get megabytes with one decimal place; for example,
                // 5,242,880 bytes shows as "5.0 MB".
                text = L.T($"Cache size: {TileService.CacheSizeBytes(folder) / 1048576.0:F1} MB", $"Ukuran cache: {TileService.CacheSizeBytes(folder) / 1048576.0:F1} MB");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                text = L.T("Cache size: unavailable", "Ukuran cache: tidak tersedia");
            }
            // The count runs off the UI thread, so the result is handed back through the
            // Dispatcher, because WPF controls may only be changed on their own thread.
            Dispatcher.BeginInvoke(new Action(() => CacheSizeText.Text = text));
        });
    }
}
