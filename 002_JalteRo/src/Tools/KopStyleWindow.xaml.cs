/*
 * Shows a KOP style picker as a dialog: the constructor gives the picker its list, rename, delete
 * and save-to-mine callbacks, and closes with Action and StyleName set when the picker raises
 * Requested.
 */
using System.Windows;
using JalteRo.Ui;

namespace JalteRo.Tools;

public partial class KopStyleWindow : Window
{
    public KopStyleAction Action { get; private set; }
    public string StyleName { get; private set; } = "";

    /// <summary>
    /// Supplies an empty list, callbacks that do nothing and return null, editing allowed, and no
    /// selection.
    /// </summary>
    public KopStyleWindow() : this(() => [], (_, _) => null, _ => null, _ => null, true, null) { }

    public KopStyleWindow(
        Func<List<KopItem>> list,
        Func<string, string, string?> rename,
        Func<string, string?> delete,
        Func<string, string?> saveToMine,
        bool editorAllowed,
        string? select)
    {
        UiTheme.Apply(this);
        InitializeComponent();
        Picker.Reload = list;
        Picker.Rename = rename;
        Picker.Delete = delete;
        Picker.SaveToMine = saveToMine;
        Picker.EditorAllowed = editorAllowed;
        // Setting DialogResult to true closes the window shown with ShowDialog.
        Picker.Requested += (action, name) => { Action = action; StyleName = name; DialogResult = true; };
        Picker.Load(list(), select);
    }
}
