using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using JalteRo.Core.Text;

namespace JalteRo.Tools;

/// <summary>
/// The KOP list: standards, this PC, and the KOPs in the open drawing, each
/// with its miniature, and, for your own, the tools to set up from the page:
/// new, edit, copy, rename, delete, save from the drawing. Editing isn't here:
/// <see cref="Requested"/> goes to the Block Editor, which keeps the changes.
/// </summary>
public partial class KopPickerControl : UserControl
{
    // The miniature's own colours.
    private static readonly Brush Ink = Freeze(new SolidColorBrush(Color.FromRgb(43, 51, 64)));      // #2B3340
    private static readonly Brush TextInk = Freeze(new SolidColorBrush(Color.FromRgb(107, 116, 130)));  // #6B7482
    private static readonly Brush Paper = Freeze(new SolidColorBrush(Colors.White));

    private static Brush Freeze(Brush b) { b.Freeze(); return b; }

    public event Action<KopStyleAction, string?>? Requested;
    public event Action? SelectionChanged;
    public Func<List<KopItem>>? Reload { get; set; }
    public Func<string, string, string?>? Rename { get; set; }
    public Func<string, string?>? Delete { get; set; }
    public Func<string, string?>? SaveToMine { get; set; }

    /// <summary>True after the user chose to use the newer KOP found on
    /// another sheet (see <see cref="ShowNewer"/>).</summary>
    public bool UseNewer { get; private set; }

    /// <summary>The selected KOP, null if none.</summary>
    public KopItem? Selected => List.SelectedItem as KopItem;

    public bool EditorAllowed { get; set; } = true;

    private List<KopItem> _items = new();
    private string? _confirming;

    public KopPickerControl()
    {
        InitializeComponent();
    }

    /// <summary>Pick an item to open a page: the same list, with the
    /// maintenance tools hidden.</summary>
    public bool PickOnly { set => Buttons.Visibility = value ? Visibility.Collapsed : Visibility.Visible; }

    /// <summary>Fill the list and select <paramref name="select"/> (by name),
    /// or the first item.</summary>
    public void Load(List<KopItem> items, string? select)
    {
        _items = items;
        // Pictures are rendered once per item and kept, so reloading the same items does not
        // redraw them.
        foreach (var item in items) item.Picture ??= Render(item.Preview);
        // Resetting ItemsSource to null first makes the ListBox rebuild even when the same list
        // instance is passed back.
        List.ItemsSource = null;
        List.ItemsSource = items;
        var idx = select == null ? -1
            : items.FindIndex(i => i.Name.Equals(select, StringComparison.OrdinalIgnoreCase));
        // An unknown or null name gives -1, which Max turns into the first item; an empty list
        // leaves nothing selected.
        List.SelectedIndex = items.Count == 0 ? -1 : Math.Max(0, idx);
        if (List.SelectedItem != null) List.ScrollIntoView(List.SelectedItem);
        Update();
    }

    /// <summary>The list as loaded, in display order.</summary>
    public IReadOnlyList<KopItem> Items => _items;

    /// <summary>Show a banner with a "use the newer one" button: the KOP in
    /// use here is older than one found on another sheet. The caller swaps the
    /// preset in before updating when asked: this only tells which to do.</summary>
    public void ShowNewer(string text)
    {
        NewerText.Text = text;
        NewerBanner.Visibility = Visibility.Visible;
        NewerButtons.Visibility = Visibility.Visible;
    }

    private void OnUseNewer(object sender, RoutedEventArgs e)
    {
        // Only the flag is set; the banner stays with changed text until the sheets are made.
        UseNewer = true;
        NewerText.Text = L.T("The sheets get the newer KOP when you click Make / update sheets.",
            "Sheet mendapat KOP yang lebih baru saat Anda klik Buat / perbarui sheet.");
        NewerButtons.Visibility = Visibility.Collapsed;
    }

    private void OnKeepOld(object sender, RoutedEventArgs e)
    {
        // Keeping the old one hides the whole banner.
        UseNewer = false;
        NewerBanner.Visibility = Visibility.Collapsed;
    }

    private void OnSelected(object sender, SelectionChangedEventArgs e)
    {
        // A pending delete confirmation is dropped whenever the selection moves, so it never
        // applies to a different KOP.
        HideConfirm();
        Update();
        SelectionChanged?.Invoke();
    }

    private void Update()
    {
        var item = Selected;
        // A null selection counts as not mine, so rename, delete and edit are disabled with
        // nothing selected.
        var mine = item?.Kind == KopKind.Mine;
        NewButton.IsEnabled = EditorAllowed;
        EditButton.IsEnabled = mine && EditorAllowed;
        // Copy needs the editor and a KOP kept outside the drawing; built-in KOPs can be copied
        // though not edited.
        CopyButton.IsEnabled = item != null && item.Kind != KopKind.DrawingOnly && EditorAllowed;
        RenameButton.IsEnabled = mine;
        DeleteButton.IsEnabled = mine;
        SaveMineButton.Visibility = item?.Kind == KopKind.DrawingOnly
            ? Visibility.Visible : Visibility.Collapsed;
        EditButton.ToolTip = item?.Kind == KopKind.BuiltIn
            ? L.T("A built-in KOP can't be changed: use Copy to make your own from it.",
                "KOP bawaan tidak bisa diubah: pakai Salin untuk membuat milik Anda darinya.")
            : item?.Kind == KopKind.DrawingOnly
                ? L.T("Save it to your KOPs first.", "Simpan dulu ke KOP Anda.")
                : L.T("Opens the KOP in the Block Editor. Save KOP there keeps the changes.",
                    "Membuka KOP di Block Editor. Simpan KOP di sana menyimpan perubahan.");
        // StatusText is only written when the editor is locked; otherwise it keeps the last
        // action's message.
        if (!EditorAllowed) StatusText.Text = L.T(
            "AutoCAD's Block Editor is locked (BLOCKEDITLOCK = 1), so KOPs can't be made or changed.",
            "Block Editor AutoCAD terkunci (BLOCKEDITLOCK = 1), jadi KOP tidak bisa dibuat atau diubah.");
    }

    private void OnDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Double-click edits only when the tools are shown, so in pick-only mode it does nothing.
        if (Buttons.Visibility == Visibility.Visible && EditButton.IsEnabled) OnEdit(sender, e);
    }

    private void OnNew(object sender, RoutedEventArgs e)
    {
        // KOPs kept only in the drawing aren't offered as a base
        var start = new KopStartWindow(_items.Where(i => i.Kind != KopKind.DrawingOnly).ToList(), "BLANK")
            { Owner = Window.GetWindow(this) };
        // The dialog preselects BLANK if the list has it, else the first item; New is requested
        // only when a base was opened.
        if (start.ShowDialog() == true && start.StartFrom is { } base_)
            Requested?.Invoke(KopStyleAction.New, base_);
    }

    private void OnEdit(object sender, RoutedEventArgs e)
    {
        if (Selected is { Kind: KopKind.Mine } item) Requested?.Invoke(KopStyleAction.Edit, item.Name);
    }

    private void OnCopy(object sender, RoutedEventArgs e)
    {
        if (Selected is { Kind: not KopKind.DrawingOnly } item) Requested?.Invoke(KopStyleAction.Copy, item.Name);
    }

    private void OnRename(object sender, RoutedEventArgs e)
    {
        if (Selected is not { Kind: KopKind.Mine } item || Rename == null) return;
        var dlg = new KopNameWindow(item.Preview, item.Name, KopNameMode.Rename,
            _items.Select(i => i.Name).ToList(), item.Name,
            L.T($"Was “{item.Name}”. Sheets that use it keep it, also in other drawings.",
                $"Sebelumnya “{item.Name}”. Sheet yang memakainya tetap, juga di drawing lain."))
            { Owner = Window.GetWindow(this) };
        if (dlg.ShowDialog() != true || dlg.Result != KopNameResult.Save) return;
        var error = Rename(item.Name, dlg.NameText);
        StatusText.Text = error ?? L.T($"Renamed to “{dlg.NameText}”.", $"Nama diganti menjadi “{dlg.NameText}”.");
        // Reloading with the new name keeps the renamed KOP selected.
        if (error == null) Refill(dlg.NameText);
    }

    private void OnDelete(object sender, RoutedEventArgs e)
    {
        if (Selected is not { Kind: KopKind.Mine } item) return;
        // The name is stored rather than read again on confirm, so the confirmation deletes the
        // KOP it asked about.
        _confirming = item.Name;
        ConfirmText.Text = L.T($"Delete “{item.Name}” from this PC?", $"Hapus “{item.Name}” dari PC ini?");
        ConfirmBox.Visibility = Visibility.Visible;
    }

    private void OnDeleteConfirmed(object sender, RoutedEventArgs e)
    {
        // The name is read before HideConfirm clears it.
        var name = _confirming;
        HideConfirm();
        if (name == null || Delete == null) return;
        // The index is taken before Delete changes the list, so after a reload the item above the
        // deleted one is selected (the first, if the top one went). Example: deleting index 3
        // selects what was index 2.
        var index = Math.Max(0, _items.FindIndex(i => i.Name == name) - 1);
        var error = Delete(name);
        StatusText.Text = error ?? L.T($"KOP “{name}” deleted.", $"KOP “{name}” dihapus.");
        // _items here is still the list from before the delete; when the old index is past the
        // end, Load falls back to the first item.
        if (error == null) Refill(_items.Count > index ? _items[index].Name : null);
    }

    private void OnDeleteCancelled(object sender, RoutedEventArgs e) => HideConfirm();

    private void HideConfirm()
    {
        _confirming = null;
        ConfirmBox.Visibility = Visibility.Collapsed;
    }

    private void OnSaveMine(object sender, RoutedEventArgs e)
    {
        if (Selected is not { Kind: KopKind.DrawingOnly } item || SaveToMine == null) return;
        var error = SaveToMine(item.Name);
        StatusText.Text = error ?? L.T($"KOP “{item.Name}” saved on this PC.", $"KOP “{item.Name}” tersimpan di PC ini.");
        if (error == null) Refill(item.Name);
    }

    /// <summary>Reload the list and select the item with that name.</summary>
    private void Refill(string? select)
    {
        if (Reload != null) Load(Reload(), select);
    }

    /// <summary>Draw a KOP's fingerprint as a small image: its line work and
    /// its text boxes, scaled from the sheet (A3 landscape). The images are
    /// frozen.</summary>
    public static ImageSource? Render(Core.Summary.KopPreview? pv)
    {
        if (pv is null) return null;
        const double w = 420, h = 297;   // A3 landscape, in sheet millimetres
        var group = new DrawingGroup();
        group.Children.Add(new GeometryDrawing(Paper, null, new RectangleGeometry(new Rect(0, 0, w, h))));
        var lines = new StreamGeometry();
        using (var g = lines.Open())
            foreach (var poly in pv.Lines)
            {
                // Each poly is a flat run of x,y pairs in sheet millimetres; y is flipped (h - y)
                // because the sheet's y runs up and WPF's runs down. A poly shorter than two
                // numbers throws here.
                g.BeginFigure(new Point(poly[0], h - poly[1]), false, false);
                // Starting at 2 skips the pair used by BeginFigure; i + 1 < Length drops a
                // trailing odd number, so a 5-number poly draws one segment.
                for (var i = 2; i + 1 < poly.Length; i += 2) g.LineTo(new Point(poly[i], h - poly[i + 1]), true, false);
            }
        lines.Freeze();
        var pen = new Pen(Ink, 0.7); pen.Freeze();
        group.Children.Add(new GeometryDrawing(null, pen, lines));
        var boxes = new GeometryGroup();
        // Boxes are x1,y1,x2,y2 with y2 the top edge: top-left becomes (x1, h - y2). Example:
        // [10,20,110,50] gives Rect(10, 247, 100, 30).
        foreach (var bx in pv.Boxes) boxes.Children.Add(new RectangleGeometry(new Rect(
            bx[0], h - bx[3], bx[2] - bx[0], bx[3] - bx[1])));
        boxes.Freeze();
        group.Children.Add(new GeometryDrawing(TextInk, null, boxes));
        // The clip keeps line work that runs past the A3 sheet out of the miniature.
        group.ClipGeometry = new RectangleGeometry(new Rect(0, 0, w, h));
        // Everything is frozen, so the image can be cached on the item and shared between lists.
        group.Freeze();
        var img = new DrawingImage(group); img.Freeze();
        return img;
    }
}
