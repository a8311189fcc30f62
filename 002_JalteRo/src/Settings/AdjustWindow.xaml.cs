/*
 * Hosts three sliders for fade, brightness and contrast and reports their values to the caller's
 * preview callback while the user drags them. Slider changes go through a short restartable timer,
 * so the callback runs once the sliders settle rather than on every intermediate value. Presets
 * and Reset only set slider values and rely on the same change path to trigger the preview. OK
 * pushes the final values at once before closing with a true dialog result, and the caller reads
 * them back through the public properties.
 */
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using JalteRo.Core.Text;
using JalteRo.Ui;

namespace JalteRo.Settings;

public partial class AdjustWindow
{
    private readonly Action<int, int, int> _preview;
    private readonly (int Fade, int Brightness, int Contrast) _original;
    /// <summary>
    /// Each slider change restarts this 80 ms timer, so a continuous drag produces one preview call
    /// shortly after the last movement instead of one per value.
    /// </summary>
    private readonly DispatcherTimer _debounce;
    private readonly bool _ready;   // slider events can fire during InitializeComponent

    public int Fade => (int)FadeSlider.Value;
    public int Brightness => (int)BrightnessSlider.Value;
    public int Contrast => (int)ContrastSlider.Value;
    public bool SaveAsDefault => SaveDefaultCheck.IsChecked == true;

    public AdjustWindow(int fade, int brightness, int contrast, int imageCount, Action<int, int, int> preview)
    {
        JalteRo.Ui.UiTheme.Apply(this);
        InitializeComponent();
        _preview = preview;
        _original = (fade, brightness, contrast);
        _debounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(80) };
        _debounce.Tick += (_, _) =>
        {
            _debounce.Stop();
            _preview(Fade, Brightness, Contrast);
        };
        SetValues(fade, brightness, contrast);
        Header.Subtitle = imageCount == 1
            ? L.T("Changes show live in the drawing. Cancel restores the original look.", "Perubahan langsung terlihat di drawing. Batal mengembalikan tampilan semula.")
            : L.T($"Adjusting {imageCount} map images together. Changes show live; Cancel restores each image.",
                  $"Mengatur {imageCount} gambar peta sekaligus. Perubahan langsung terlihat; Batal mengembalikan setiap gambar.");
        // top-right of the work area
        var work = SystemParameters.WorkArea;
        Left = work.Right - Width - 40;
        Top = work.Top + 140;
        // Set last so that neither the XAML initial values nor the SetValues call above start a
        // preview before construction finishes.
        _ready = true;
    }

    private void OnSliderChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (!_ready) return;
        _debounce.Stop();
        _debounce.Start();
    }

    private void OnPreset(object sender, System.Windows.RoutedEventArgs e)
    {
        // The button Tag is read as three comma-separated integers in fade, brightness, contrast
        // order, for example "20,10,5".
        var v = ((string)((System.Windows.Controls.Button)sender).Tag).Split(',');
        SetValues(int.Parse(v[0]), int.Parse(v[1]), int.Parse(v[2]));
    }

    /// <summary>
    /// Restores the values passed to the constructor; the slider change events then preview them
    /// through the debounce timer.
    /// </summary>
    private void OnReset(object sender, System.Windows.RoutedEventArgs e) =>
        SetValues(_original.Fade, _original.Brightness, _original.Contrast);

    private void OnOk(object sender, System.Windows.RoutedEventArgs e)
    {
        // Cancels any pending tick and applies the current values directly, so the last movement
        // is not lost if the window closes before the timer fires.
        _debounce.Stop();
        _preview(Fade, Brightness, Contrast);
        DialogResult = true;
    }

    private void SetValues(int fade, int brightness, int contrast)
    {
        FadeSlider.Value = fade;
        BrightnessSlider.Value = brightness;
        ContrastSlider.Value = contrast;
    }
}
