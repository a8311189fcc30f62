/*
 * Runs a settings dialog that edits the drawing's stored profile (when one is passed in), the user
 * profiles and the map settings, all in memory until Save. BuildTabs creates one bound editor per
 * field listed in ProfileFields, and changing the combo selection rebinds those editors to another
 * Entry after Commit has pushed pending edits into the entry being left. New, rename, delete and
 * reset only change the entry list and the _deleted names. PlanSave compares each profile's JSON
 * with the snapshot taken at load to work out what to delete and save. OnSave writes that plan and
 * hands the drawing profile and map back through properties.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using JalteRo.Core.Text;
using JalteRo.Profiles;
using Microsoft.VisualBasic;
using Microsoft.Win32;

namespace JalteRo.Settings;

/// <summary>The editable named profiles. Built-ins cannot be renamed or
/// deleted but can be reset, so their dependencies stay intact. The drawing's own profile (if any) rides
/// with the DWG — it is edited here, never made global.</summary>
public partial class ZalmerelSettingsWindow : Window
{
    /// <summary>
    /// Values for the tab argument: MapTabKey opens on the map tab, and any other value opens on
    /// the drawing tab.
    /// </summary>
    public const string DrawingTabKey = "drawing";
    public const string MapTabKey = "map";

    /// <summary>One profile in the list. Each one may carry unsaved edits in the UI.</summary>
    private sealed class Entry
    {
        /// <summary>
        /// The live object the tabs are bound to, so edits write straight into it and no copy is
        /// made.
        /// </summary>
        public required ToolProfile Profile { get; init; }
        public bool IsDrawing { get; init; }

        /// <summary>Name it was loaded with; null for a profile that does not exist yet (unsaved new one).</summary>
        public string? OriginalName { get; init; }

        public override string ToString() => IsDrawing ? L.T($"This drawing's settings ({Profile.Name})", $"Pengaturan drawing ini ({Profile.Name})") : Profile.Name;
        /// <summary>
        /// JSON snapshot taken at load. PlanSave compares against it to decide whether a save is
        /// needed, and a reset keeps the old snapshot.
        /// </summary>
        public string OriginalJson { get; set; } = "";
        /// <summary>
        /// Editable copy of the profile's PoleVisibility. Grid edits stay here until Commit
        /// rebuilds the dictionary from it.
        /// </summary>
        public ObservableCollection<VisibilityRow> Visibility { get; set; } = new();
    }

    /// <summary>One row of the pole-layer → visibility-state table (binds the two grid columns).</summary>
    public sealed class VisibilityRow
    {
        /// <summary>
        /// Rows whose Layer is blank or whitespace are dropped on commit.
        /// </summary>
        public string Layer { get; set; } = "";
        public string State { get; set; } = "";
    }

    private readonly ObservableCollection<Entry> _entries = new();
    /// <summary>
    /// Original names of loaded profiles the user deleted. An unsaved new entry that gets deleted
    /// never lands here.
    /// </summary>
    private readonly List<string> _deleted = new();
    /// <summary>
    /// Whether a drawing is open at all, which is separate from whether that drawing carries a
    /// stored profile.
    /// </summary>
    private readonly bool _hasDrawing;
    /// <summary>
    /// Normalized JSON of the map at open, the baseline PlanSave uses to decide whether the map
    /// changed.
    /// </summary>
    private readonly string _mapJson;
    /// <summary>
    /// Every TextBox made by Editor. Commit and MarkInvalid walk this list because these boxes
    /// update their source only on focus loss.
    /// </summary>
    private readonly List<TextBox> _boxes = new();
    /// <summary>
    /// The main tab (ProfilesTab or PlotTab) that holds each box, used for the error dots and to
    /// jump to the first bad value.
    /// </summary>
    private readonly Dictionary<TextBox, TabItem> _boxTab = new();
    private DataGrid? _visibilityGrid;
    /// <summary>
    /// The entry the UI is bound to. Delete and reset set it to null before changing the list, so
    /// the selection change that follows does not commit into a discarded entry.
    /// </summary>
    private Entry? _current;

    public ZalmerelSettingsWindow(ToolProfile? drawingProfile, bool hasDrawing, MapSettings map, string tab = DrawingTabKey)
    {
        // BuildTabs runs before any profile is selected, so the editors and _visibilityGrid
        // already exist when a selection binds them.
        Ui.UiTheme.Apply(this);
        InitializeComponent();
        _hasDrawing = hasDrawing;
        if (drawingProfile is not null) _entries.Add(NewEntry(drawingProfile, true, drawingProfile.Name));
        foreach (var p in ProfileStore.UserProfiles()) _entries.Add(NewEntry(p, false, p.Name));
        BuildTabs();
        ProfileCombo.ItemsSource = _entries;
        // Picks the drawing entry first, then the active profile (name compared
        // case-insensitively), then the first entry, and leaves no selection if the list is empty.
        ProfileCombo.SelectedItem = _entries.FirstOrDefault(e => e.IsDrawing)
            ?? _entries.FirstOrDefault(e => e.Profile.Name.Equals(ToolSettings.Current.ActiveProfile, StringComparison.OrdinalIgnoreCase))
            ?? _entries.FirstOrDefault();
        // The baseline is built from a normalized clone, so the map handed to MapPanel is not
        // changed by building it.
        var initialMap = map.Clone();
        initialMap.Normalize();
        _mapJson = initialMap.ToJson();
        MapPanel.Load(map);
        MainTabs.SelectedItem = tab == MapTabKey ? MapTab : DrawingTab;
        (ToolSettings.Current.Language == "id" ? IndonesianRadio : EnglishRadio).IsChecked = true;
        UpdateRestoreButton();
    }

    /// <summary>
    /// A null originalName marks an entry that is not yet a file. Its OriginalJson stays empty, and
    /// Save treats it like any other changed profile.
    /// </summary>
    private static Entry NewEntry(ToolProfile p, bool isDrawing, string? originalName) => new()
    {
        Profile = p,
        IsDrawing = isDrawing,
        OriginalName = originalName,
        OriginalJson = originalName is null ? "" : p.ToJson(),
        Visibility = new ObservableCollection<VisibilityRow>(
            p.PoleVisibility.Select(kv => new VisibilityRow { Layer = kv.Key, State = kv.Value })),
    };

    /// <summary>Fill the tabs from the profile object itself (one source for UI and file): one <c>Binding</c>
    /// per field, labels written once in EN + ID. <see cref="ProfileFields"/> decides what appears where.</summary>
    private void BuildTabs()
    {
        // GroupBy keeps the order in which groups first appear. The "PDF plot" group fills
        // PlotHost and each other group becomes an inner tab in Tabs. Every editor binds by
        // property name to whatever DataContext OnProfileChanged sets later.
        foreach (var tab in ProfileFields.All.GroupBy(f => f.Tab))
        {
            var isPlot = tab.Key == "PDF plot"; // finishes the PDF page in place → it is a MAIN tab of its own
            var owner = isPlot ? PlotTab : ProfilesTab;
            var grid = new Grid { Margin = new Thickness(10) };
            // Column 0 has a fixed 210 width for labels, and column 1 takes the rest for the
            // editor.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(210) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            foreach (var (_, prop, labelEn, hintEn) in tab)
            {
                AddRow(grid, new TextBlock { Text = ProfileFields.Label(prop, labelEn), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 3, 12, 3) },
                    Editor(prop, owner));
                // A hint gets its own row under the field with an empty label cell, and only when
                // ProfileFields returns one.
                var hint = ProfileFields.Hint(prop, hintEn);
                if (hint is not null) AddRow(grid, null, new TextBlock { Text = hint, Style = (Style)FindResource("Hint") });
            }
            var content = new StackPanel();
            content.Children.Add(grid);
            // Only the "Cleanup" group gets the visibility table. Since groups are unique, only
            // one grid is built.
            if (tab.Key == "Cleanup") content.Children.Add(VisibilityEditor());
            if (isPlot) PlotHost.Content = content;
            else Tabs.Items.Add(new TabItem
            {
                Header = ProfileFields.TabName(tab.Key),
                Content = new ScrollViewer { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
            });
        }
    }

    private static void AddRow(Grid grid, UIElement? label, UIElement editor)
    {
        // The new row's index is the row count before adding, so rows stack in call order. The
        // label stays in the default column 0.
        var row = grid.RowDefinitions.Count;
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        if (label is not null)
        {
            Grid.SetRow(label, row);
            grid.Children.Add(label);
        }
        Grid.SetRow(editor, row);
        Grid.SetColumn(editor, 1);
        grid.Children.Add(editor);
    }

    /// <summary>One editor per member type — the type (not the name) decides, enums are listed from the code.</summary>
    private FrameworkElement Editor(string prop, TabItem owner)
    {
        // prop must name a public property of ToolProfile, or the null-forgiving lookup throws.
        // The property type, checked in order enum, bool, the KmlPreset case, then text, picks the
        // editor.
        var type = typeof(ToolProfile).GetProperty(prop)!.PropertyType;
        if (type.IsEnum)
        {
            var combo = new ComboBox { ItemsSource = Enum.GetValues(type), Width = 200, HorizontalAlignment = HorizontalAlignment.Left };
            combo.SetBinding(Selector.SelectedItemProperty, new Binding(prop));
            return combo;
        }
        if (type == typeof(bool))
        {
            var box = new CheckBox { VerticalAlignment = VerticalAlignment.Center };
            box.SetBinding(ToggleButton.IsCheckedProperty, new Binding(prop));
            return box;
        }
        // This is reached only when KmlPreset is neither an enum nor a bool. It binds Text rather
        // than SelectedItem, so a typed name that is not in the list is still kept.
        if (prop == nameof(ToolProfile.KmlPreset)) // closed list + freely typed values are still allowed
        {
            var combo = new ComboBox { ItemsSource = Export.Presets.Names(), IsEditable = true, Width = 200, HorizontalAlignment = HorizontalAlignment.Left };
            combo.SetBinding(System.Windows.Controls.ComboBox.TextProperty, new Binding(prop));
            return combo;
        }
        // int and double fields get a narrow 100-wide box, and all other types stretch across the
        // column.
        var numeric = type == typeof(double) || type == typeof(int);
        var textBox = new TextBox
        {
            Width = numeric ? 100 : double.NaN,
            HorizontalAlignment = numeric ? HorizontalAlignment.Left : HorizontalAlignment.Stretch,
        };
        // The source is written on focus loss, and Commit forces the write for a box that still
        // has focus. With the invariant culture, "1.5" is read as one and a half on any system
        // locale. Typing "abc" into a double field leaves the profile unchanged and sets the
        // validation error that MarkInvalid looks for.
        textBox.SetBinding(System.Windows.Controls.TextBox.TextProperty, new Binding(prop)
        {
            UpdateSourceTrigger = UpdateSourceTrigger.LostFocus,
            ConverterCulture = CultureInfo.InvariantCulture,
            ValidatesOnExceptions = true, // a failing conversion becomes a visible validation error
        });
        // Only text boxes are tracked, because combos and checkboxes have no conversion that can
        // fail here.
        _boxes.Add(textBox);
        _boxTab[textBox] = owner;
        return textBox;
    }

    /// <summary>The pole-layer → visibility-state table (which block versions of a pole's layer stay after
    /// cleanup). A DataGrid with add/delete rows; edits are committed with the profile on switch/save.</summary>
    private UIElement VisibilityEditor()
    {
        var panel = new StackPanel { Margin = new Thickness(10, 0, 10, 10) };
        panel.Children.Add(new TextBlock
        {
            Text = L.T("Pole block visibility state per pole layer", "Visibility state blok tiang per layer tiang"),
            FontWeight = FontWeights.Bold, Margin = new Thickness(0, 4, 0, 4),
        });
        // CanUserAddRows works because VisibilityRow has a public parameterless constructor, which
        // the grid needs to create its blank new-row item.
        _visibilityGrid = new DataGrid
        {
            AutoGenerateColumns = false, CanUserAddRows = true, CanUserDeleteRows = true,
            HeadersVisibility = DataGridHeadersVisibility.Column, MinHeight = 120,
        };
        _visibilityGrid.Columns.Add(new DataGridTextColumn
        {
            Header = L.T("Pole layer", "Layer tiang"), Binding = new Binding(nameof(VisibilityRow.Layer)), Width = 180,
        });
        _visibilityGrid.Columns.Add(new DataGridTextColumn
        {
            Header = L.T("Visibility state", "Visibility state"), Binding = new Binding(nameof(VisibilityRow.State)), Width = new DataGridLength(1, DataGridLengthUnitType.Star),
        });
        panel.Children.Add(_visibilityGrid);
        panel.Children.Add(new TextBlock
        {
            Text = L.T("Delete a row with the Del key.", "Hapus baris dengan tombol Del."),
            Style = (Style)FindResource("Hint"),
        });
        return panel;
    }

    private void OnProfileChanged(object sender, SelectionChangedEventArgs e)
    {
        // Commit runs while _current still points at the entry being left, so its pending edits
        // land in the right profile.
        Commit();
        _current = ProfileCombo.SelectedItem as Entry;
        if (_current is null) return;
        Tabs.DataContext = _current.Profile;
        PlotHost.DataContext = _current.Profile;
        if (_visibilityGrid is not null) _visibilityGrid.ItemsSource = _current.Visibility;
        // Built-in status is judged by name alone, case-insensitively, so a user profile with a
        // built-in's name counts as built-in. The drawing entry is never treated as built-in.
        var isBuiltIn = !_current.IsDrawing && ToolProfile.BuiltIns().Any(b => b.Name.Equals(_current.Profile.Name, StringComparison.OrdinalIgnoreCase));
        RenameButton.IsEnabled = !_current.IsDrawing && !isBuiltIn;
        DeleteButton.IsEnabled = !_current.IsDrawing && !isBuiltIn;
        // For the drawing entry, the same button means "replace with another profile" rather than
        // "reset".
        ResetButton.IsEnabled = isBuiltIn || _current.IsDrawing;
        ResetButton.Content = _current.IsDrawing ? L.T("Replace with a profile…", "Ganti dengan profil…") : L.T("Reset to built-in", "Kembalikan bawaan");
        EditingText.Text = L.T($"Editing: {_current} (pick another on the This drawing tab).", $"Mengubah: {_current} (pilih yang lain di tab Drawing ini).");
        UpdateDrawingInfo();
    }

    /// <summary>
    /// Chooses among three messages: no drawing open, editing the drawing's own settings, or a user
    /// profile selected. The "also store in drawing" checkbox is shown only in the last case, and
    /// only when the drawing already has stored settings.
    /// </summary>
    private void UpdateDrawingInfo()
    {
        var drawing = _entries.FirstOrDefault(x => x.IsDrawing);
        if (!_hasDrawing)
        {
            DrawingInfo.Text = L.T("No drawing open. The selected user profile becomes the active one for new drawings.",
                "Tidak ada drawing terbuka. Profil yang dipilih menjadi profil aktif untuk drawing baru.");
            ApplyToDrawing.Visibility = Visibility.Collapsed;
            return;
        }
        // _current is not null here, because the only caller returns early when it is.
        if (_current!.IsDrawing)
        {
            DrawingInfo.Text = L.T("Editing the settings stored in this drawing (they travel with the DWG to every PC). User profiles are not changed.",
                "Mengubah pengaturan yang tersimpan di drawing ini (ikut dengan DWG ke setiap PC). Profil user tidak berubah.");
            ApplyToDrawing.Visibility = Visibility.Collapsed;
            return;
        }
        DrawingInfo.Text = drawing is null
            ? L.T($"This drawing has no stored settings yet; '{_current.Profile.Name}' is stored in it when a JalteRo first runs on it.",
                  $"Drawing ini belum punya pengaturan tersimpan; '{_current.Profile.Name}' disimpan ke dalamnya saat tool ZALMEREL pertama kali dijalankan.")
            : L.T($"This drawing keeps its own settings ('{drawing.Profile.Name}'). The active profile is used for drawings without settings.",
                  $"Drawing ini punya pengaturan sendiri ('{drawing.Profile.Name}'). Profil aktif dipakai untuk drawing tanpa pengaturan.");
        ApplyToDrawing.Content = L.T($"Also store '{_current.Profile.Name}' in this drawing (replaces the drawing's settings)",
            $"Simpan juga '{_current.Profile.Name}' di drawing ini (mengganti pengaturan drawing)");
        ApplyToDrawing.Visibility = drawing is null ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>Push every TextBox's text into its profile (each box lives in the tab it edits).</summary>
    private void Commit()
    {
        // Does nothing while _current is null, which is the case during delete and reset.
        if (_current is null) return;
        foreach (var box in _boxes) box.GetBindingExpression(System.Windows.Controls.TextBox.TextProperty)?.UpdateSource();
        // Ends any open cell edit so a value still being typed reaches its VisibilityRow.
        _visibilityGrid?.CommitEdit(DataGridEditingUnit.Row, true); // push the last edited cell in
        // Rows are grouped by trimmed layer, case-insensitively, and the last row wins. For
        // example, rows ("Pole ","A"), ("pole","B") and ("","C") give one key "Pole" with value
        // "B", and the blank row is dropped.
        _current.Profile.PoleVisibility = _current.Visibility
            .Where(r => !string.IsNullOrWhiteSpace(r.Layer))
            .GroupBy(r => r.Layer.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Last().State.Trim());
    }

    private void OnMainTabChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged of the controls inside the main tabs bubbles up to here too.
        if (!ReferenceEquals(e.Source, MainTabs)) return;
        UpdateRestoreButton();
    }

    private void UpdateRestoreButton()
    {
        // Restoring defaults applies to the map panel only, so the button is visible only while
        // the map tab is selected.
        if (RestoreButton is not null) RestoreButton.Visibility = ReferenceEquals(MainTabs.SelectedItem, MapTab) ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnRestoreDefaults(object sender, RoutedEventArgs e) => MapPanel.RestoreDefaults();

    private string? AskName(string prompt, string initial)
    {
        // InputBox returns an empty string on Cancel, so Cancel and a blank entry both give null.
        var name = Interaction.InputBox(prompt, Title, initial).Trim();
        if (name.Length == 0) return null;
        // The duplicate check skips the drawing entry and the current entry, so renaming a profile
        // to its own name with a different case is accepted.
        if (_entries.Any(en => !en.IsDrawing && !ReferenceEquals(en, _current) && en.Profile.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
        {
            MessageBox.Show(this, L.T($"A profile named '{name}' already exists.", $"Profil bernama '{name}' sudah ada."), Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return null;
        }
        return name;
    }

    private void OnNew(object sender, RoutedEventArgs e)
    {
        Commit();
        if (_current is null) return;
        var name = AskName(L.T("Name of the new profile (a copy of the selected one):", "Nama profil baru (salinan dari yang dipilih):"), _current.Profile.Name + " copy");
        if (name is null) return;
        // AskName skips the current entry, so a new name equal to the selected profile's name gets
        // through it. This check drops that case silently.
        if (_entries.Any(x => !x.IsDrawing && x.Profile.Name.Equals(name, StringComparison.OrdinalIgnoreCase))) return;
        // A clone, so editing the copy never touches the profile it was made from.
        var clone = _current.Profile.Clone();
        clone.Name = name;
        var fresh = NewEntry(clone, false, null); // not yet a file — saved on Save
        _entries.Add(fresh);
        ProfileCombo.SelectedItem = fresh;
    }

    private void OnRename(object sender, RoutedEventArgs e)
    {
        if (_current is null || _current.IsDrawing) return;
        var name = AskName(L.T("New name:", "Nama baru:"), _current.Profile.Name);
        if (name is null) return;
        _current.Profile.Name = name; // file is written on Save; the original file is removed then
        RefreshCombo();
    }

    private void OnDelete(object sender, RoutedEventArgs e)
    {
        if (_current is null || _current.IsDrawing) return;
        if (MessageBox.Show(this, L.T($"Delete profile '{_current.Profile.Name}'?", $"Hapus profil '{_current.Profile.Name}'?"), Title, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        // Only profiles that exist as files are queued for deletion. An unsaved new entry just
        // disappears.
        if (_current.OriginalName is not null) _deleted.Add(_current.OriginalName);
        var dead = _current;
        _current = null; // the removal re-selects; do not commit the discarded entry
        _entries.Remove(dead);
        // Selecting index 0 runs the selection-change path, where Commit is a no-op because
        // _current is null.
        ProfileCombo.SelectedIndex = 0;
    }

    /// <summary>Built-in: restore its defaults. The drawing profile: swap in another profile. Nothing is
    /// persisted until Save — the drawing entry is handed back to the caller then.</summary>
    private void OnReset(object sender, RoutedEventArgs e)
    {
        if (_current is null) return;
        ToolProfile replacement;
        if (_current.IsDrawing)
        {
            // The prompt lists the user profile names and suggests the active profile name.
            var names = _entries.Where(x => !x.IsDrawing).Select(x => x.Profile.Name).ToList();
            var chosen = Interaction.InputBox(L.T("Replace this drawing's settings with which profile?\n(" + string.Join(", ", names) + ")",
                "Ganti pengaturan drawing ini dengan profil yang mana?\n(" + string.Join(", ", names) + ")"), Title, ToolSettings.Current.ActiveProfile).Trim();
            if (chosen.Length == 0) return;
            Commit();
            // The lookup is case-insensitive over the in-session user entries, so unsaved edits
            // and new profiles can be picked.
            replacement = _entries.FirstOrDefault(x => !x.IsDrawing && x.Profile.Name.Equals(chosen, StringComparison.OrdinalIgnoreCase))?.Profile!;
            if (replacement is null)
            {
                MessageBox.Show(this, L.T($"No profile named '{chosen}'.", $"Tidak ada profil bernama '{chosen}'."), Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
        }
        else
        {
            // This is reachable only for a built-in (the button is disabled otherwise), so First
            // finds a match.
            replacement = ToolProfile.BuiltIns().First(b => b.Name.Equals(_current.Profile.Name, StringComparison.OrdinalIgnoreCase));
            if (MessageBox.Show(this, L.T($"Reset '{replacement.Name}' to the built-in values?", $"Kembalikan '{replacement.Name}' ke nilai bawaan?"), Title, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        }
        var index = _entries.IndexOf(_current);
        // The clone keeps the replaced entry's IsDrawing flag and OriginalName, so PlanSave still
        // sees the same profile. Further edits do not reach the source profile.
        var fresh = NewEntry(replacement.Clone(), _current.IsDrawing, _current.OriginalName);
        fresh.OriginalJson = _current.OriginalJson; // compare to what was there, not to the replacement
        _current = null; // avoid committing the discarded entry
        // Replacing by index keeps the entry's place in the list, and the selection is then
        // pointed at the new entry.
        _entries[index] = fresh;
        ProfileCombo.SelectedItem = fresh;
    }

    private void RefreshCombo()
    {
        // An entry raises no change notification for its name — refresh the items and keep the selection.
        var current = ProfileCombo.SelectedItem;
        // Refresh re-reads each item, so a renamed entry's displayed text updates.
        ProfileCombo.Items.Refresh();
        ProfileCombo.SelectedItem = current;
    }

    /// <summary>What Save would persist: removals, created/changed profiles,
    /// the drawing entry, map and language. Null when something is invalid (the errors are marked already).</summary>
    public sealed record SavePlan(IReadOnlyList<string> DeleteProfiles, IReadOnlyList<ToolProfile> SaveProfiles,
        string? ActiveProfile, ToolProfile? DrawingProfile, MapSettings? Map, string Language);

    /// <summary>
    /// Both commits run before validation, so text still in an editor is converted and checked. The
    /// result is null when MarkInvalid finds an error, and nothing is planned in that case.
    /// </summary>
    public SavePlan? PlanSave()
    {
        Commit();
        MapPanel.Commit();
        if (MarkInvalid()) return null;

        var deleteProfiles = new List<string>(_deleted);
        var saveProfiles = new List<ToolProfile>();
        foreach (var e in _entries.Where(x => !x.IsDrawing))
        {
            // The name comparison is ordinal, so a case-only rename counts as a rename: the old
            // name is queued for deletion and the profile is saved. OnSave runs deletions before
            // saves.
            var renamed = e.OriginalName is not null && !e.OriginalName.Equals(e.Profile.Name, StringComparison.Ordinal);
            if (renamed) deleteProfiles.Add(e.OriginalName!);
            if (renamed || e.Profile.ToJson() != e.OriginalJson) saveProfiles.Add(e.Profile);
        }
        ToolProfile? drawingProfile = null;
        string? activeProfile = null;
        var drawing = _entries.FirstOrDefault(x => x.IsDrawing);
        // Throws if nothing is selected.
        if (_current!.IsDrawing)
        {
            // While the drawing entry is selected, it is passed back only if its JSON changed, and
            // the active profile is left unchanged (null).
            if (_current.Profile.ToJson() != _current.OriginalJson) drawingProfile = _current.Profile;
        }
        else
        {
            activeProfile = _current.Profile.Name;
            // A selected user profile becomes active. If the checkbox is ticked, a clone of it
            // replaces the drawing's settings; otherwise the drawing entry is still passed back
            // when it was edited earlier in the session.
            if (ApplyToDrawing.IsChecked == true && drawing is not null) drawingProfile = _current.Profile.Clone();
            else if (drawing is not null && drawing.Profile.ToJson() != drawing.OriginalJson) drawingProfile = drawing.Profile;
        }

        // Null when the map's JSON matches the baseline, meaning the map did not change.
        var map = MapPanel.Working.ToJson() != _mapJson ? MapPanel.Working : null;
        // activeProfile is null whenever the drawing entry was selected.
        return new SavePlan(deleteProfiles, saveProfiles, activeProfile!, drawingProfile, map,
            IndonesianRadio.IsChecked == true ? "id" : "en");
    }

    /// <summary>Mark (red, with a dot on the tab) every TextBox that no longer converts; jump to the first one.
    /// Returns true when anything is invalid.</summary>
    private bool MarkInvalid()
    {
        // Collects the boxes whose last conversion failed.
        var invalid = _boxes.Where(Validation.GetHasError).ToList();
        foreach (var tab in new[] { ProfilesTab, PlotTab })
            SetDot(tab, invalid.Any(b => _boxTab[b] == tab));
        foreach (TabItem inner in Tabs.Items)
            SetDot(inner, invalid.Any(b => IsInside(b, inner)));
        StatusText.Text = invalid.Count > 0 ? L.T("Some values are not valid numbers (marked red).", "Ada nilai yang bukan angka yang benar (ditandai merah).") : "";
        if (invalid.Count == 0) return false;
        var b = invalid[0];
        // Switches to the main tab of the first invalid box, then to the inner tab that contains
        // it.
        MainTabs.SelectedItem = _boxTab[b];
        foreach (TabItem inner in Tabs.Items)
            if (IsInside(b, inner)) Tabs.SelectedItem = inner;
        return true;
    }

    private static bool IsInside(DependencyObject element, TabItem tab)
    {
        // Walks up logical parents from the element until reaching the tab's content (the
        // ScrollViewer BuildTabs created).
        for (DependencyObject? d = element; d is not null; d = LogicalTreeHelper.GetParent(d))
            if (ReferenceEquals(d, tab.Content)) return true;
        return false;
    }

    private static void SetDot(TabItem tab, bool error)
    {
        // The plain header text is kept in Tag the first time through. Later calls can still
        // recover it after Header has been replaced by a TextBlock.
        var name = tab.Header as string ?? tab.Tag as string ?? "";
        tab.Tag = name;
        if (!error)
        {
            tab.Header = name;
            return;
        }
        var dot = new Run("● ");
        // A resource reference, so the dot's colour follows the "Err" brush of the current theme.
        dot.SetResourceReference(TextElement.ForegroundProperty, "Err");
        tab.Header = new TextBlock
        {
            Inlines = { dot, new Run(name) },
        };
    }

    private void OnSave(object sender, RoutedEventArgs e)
    {
        // Nothing is written when the plan is null. The invalid fields are already marked, and the
        // dialog stays open.
        var plan = PlanSave();
        if (plan is null) return;
        // Deletions run before saves, so a rename that keeps the same name in another case ends up
        // with the new file present.
        foreach (var name in plan.DeleteProfiles) ProfileStore.DeleteUser(name);
        foreach (var p in plan.SaveProfiles) ProfileStore.SaveUser(p);
        if (plan.ActiveProfile is not null) ToolSettings.Current.ActiveProfile = plan.ActiveProfile;
        ToolSettings.Current.Language = plan.Language;
        ToolSettings.Current.Save();
        // Exposed for the caller to apply after the dialog closes. Null means no change to the
        // drawing or the map.
        DrawingProfile = plan.DrawingProfile;
        Map = plan.Map;
        DialogResult = true;
    }

    public ToolProfile? DrawingProfile { get; private set; }
    public MapSettings? Map { get; private set; }
}
