using System;
using System.Collections.Generic;
using System.Windows;
using JalteRo.Core.Summary;
using JalteRo.Core.Text;

namespace JalteRo.Tools;

// Names a KOP style: Save from the edit panel, or a rename from the picker. It shows
// the KOP being saved above the name box.
public partial class KopNameWindow : Window
{
    private readonly IReadOnlyList<string> _taken;
    /// <summary>
    /// The style's current name on a rename, so keeping it unchanged is not reported as taken; null
    /// when saving.
    /// </summary>
    private readonly string? _self;
    /// <summary>
    /// InitializeComponent sets up NameBox, and the name assigned later also raises TextChanged,
    /// before the constructor ends.
    /// </summary>
    private readonly bool _ready;   // Only set once the window is built, so the early TextChanged doesn't touch controls.

    // The typed name, cleaned up.
    public string NameText => KopStyleNames.Clean(NameBox.Text);

    // Set by the button that was pressed.
    public KopNameResult Result { get; private set; } = KopNameResult.Back;

    /// <summary>
    /// Designer only: no preview, an empty name and no taken names.
    /// </summary>
    public KopNameWindow() : this(null, "", KopNameMode.Save, new List<string>(), null, "") { }

    public KopNameWindow(KopPreview? preview, string name, KopNameMode mode, IReadOnlyList<string> taken,
                         string? self, string hint)
    {
        Ui.UiTheme.Apply(this);
        InitializeComponent();
        _taken = taken;
        _self = self;

        Picture.Source = KopPickerControl.Render(preview);
        NameBox.Text = name;
        // A given hint wins, otherwise the plain explanation of what a name may hold.
        HintText.Text = hint.Length > 0
            ? hint
            : L.T("Letters, digits, spaces and - _ . ( ) & are fine, e.g. company and drafter.",
                  "Huruf, angka, spasi dan - _ . ( ) & boleh, mis. perusahaan dan drafter.");

        // Save mode keeps the labels from the XAML, including the Discard button.
        if (mode == KopNameMode.Rename)
        {
            // A rename changes only the name, so there is nothing to discard.
            Title = L.T("JALTERO - Rename KOP", "JALTERO - Ganti nama KOP");
            Header.Title = L.T("Rename KOP", "Ganti nama KOP");
            NameLabel.Text = L.T("New name", "Nama baru");
            SaveButton.Content = L.T("Rename", "Ganti nama");
            BackButton.Content = L.T("Cancel", "Batal");
            DiscardButton.Visibility = Visibility.Collapsed;
        }

        _ready = true;
        // Focus and selection wait for Loaded, because the box cannot take focus before the window
        // is shown.
        Loaded += (_, _) => { NameBox.Focus(); NameBox.SelectAll(); };
    }

    // Typing clears the old complaint, so it doesn't linger over a fixed name.
    private void OnNameChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        if (_ready) ProblemText.Text = "";
    }

    private void OnSave(object sender, RoutedEventArgs e)
    {
        // Checked against the raw text, not NameText, so the check itself decides how spaces and
        // other characters count.
        var problem = KopStyleNames.Problem(NameBox.Text, _taken, _self);
        // The dialog stays open on a bad name; Result keeps its earlier value.
        if (problem is not null)
        {
            ProblemText.Text = Translate(problem);
            NameBox.Focus();
            return;
        }
        Result = KopNameResult.Save;
        // Setting DialogResult closes the window and makes ShowDialog return true.
        DialogResult = true;
    }

    // Back without saving.
    private void OnBack(object sender, RoutedEventArgs e)
    {
        Result = KopNameResult.Back;
        // Back and Discard both return false from ShowDialog, so callers must read Result to tell
        // them apart.
        DialogResult = false;
    }

    // Leave without saving and discard.
    private void OnDiscard(object sender, RoutedEventArgs e)
    {
        Result = KopNameResult.Discard;
        DialogResult = false;
    }

    // The problem texts come from the tool; in Bahasa they are translated here.
    private static string Translate(string problem) => problem switch
    {
        "Type a name." => L.T(problem, "Ketik nama."),
        "At most 40 characters." => L.T(problem, "Paling banyak 40 karakter."),
        "Use letters, digits, spaces and - _ . ( ) & only." =>
            L.T(problem, "Pakai huruf, angka, spasi dan - _ . ( ) & saja."),
        "This name is already used - type another one." =>
            L.T(problem, "Nama ini sudah dipakai - ketik nama lain."),
        _ => problem,
    };
}
