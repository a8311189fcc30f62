using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using Microsoft.Win32;
using Application = System.Windows.Application;
using Control = System.Windows.Controls.Control;

namespace JalteRo.Ui;

// All the colours for the dialogs behind one switch, Ui/ThemeLight and
// ThemeDark. We give every window the right set before it's drawn - reading it afterwards would flicker.
public static class UiTheme
{
   /// <summary>
   /// Each dictionary is loaded once and shared by every window. Switch finds a window's colour set
   /// by reference, so these instances must be the ones merged.
   /// </summary>
   private static ResourceDictionary? _light, _dark, _styles;
   /// <summary>
   /// The static event keeps each open window's handler until Closed removes it.
   /// </summary>
   private static event Action? Changed;
   private static readonly string Assembly = typeof (UiTheme).Assembly.GetName().Name!;

   // Supplied by the host. A failure in it falls back to the Windows setting instead of
   // breaking the window.
   public static Func<bool>? DarkProvider { get; set; }

   /// <summary>
   /// When set, this wins over the host and Windows. Null means follow them.
   /// </summary>
   public static bool? Override { get; set; }

   public static bool IsDark
   {
      get
      {
         if (Override is {} forced) return forced;
         try
         {
            if (DarkProvider != null) return DarkProvider();
         }
         catch (Exception)
         {
         }

         return WindowsIsDark();
      }
   }

   // Tests only. A real window uses the desktop's work area.
   public static Size? ScreenOverride { get; set; }

   // Before the window is shown, or paints would jump from light to dark on open.
   [MethodImpl(MethodImplOptions.NoInlining)]
   public static void Apply(Window window)
   {
      var dark = IsDark;
      var merged = window.Resources.MergedDictionaries;
      // The colours go in before the styles. On a duplicate key the later dictionary wins.
      merged.Add(Colours(dark));
      merged.Add(_styles ??= Load("Theme"));
      window.SetResourceReference(Control.BackgroundProperty, "Bg");
      window.SetResourceReference(Control.ForegroundProperty, "Fg");

      // Clamped to the work area, so a tall window doesn't run off the bottom of the screen.
      var screen = ScreenOverride ?? SystemParameters.WorkArea.Size;
      // For example, a 1080-high work area gives a MaxHeight of 1040. The floors of 300 and 400
      // keep the window usable on tiny screens.
      window.MaxHeight = Math.Max(300, screen.Height - 40);
      window.MaxWidth = Math.Max(400, screen.Width - 40);

      // A window's minimum size never goes beyond the clamp.
      window.Initialized += (_, _) =>
      {
         // Apply runs before InitializeComponent, so the XAML's minimums only exist by
         // Initialized. For example, a MinHeight of 1200 on a 1080 work area becomes 1040.
         window.MinHeight = Math.Min(window.MinHeight, window.MaxHeight);
         window.MinWidth = Math.Min(window.MinWidth, window.MaxWidth);
      };

      // The title bar only asks the desktop manager once there's a window handle.
      window.SourceInitialized += (_, _) => DarkTitleBar(window, IsDark);

      // BeginInvoke, not a direct call: the flip can come while we're mid-draw.
      Action onChange = () => window.Dispatcher.BeginInvoke(new Action(() => Switch(window)));
      Changed += onChange;
      // Without this, the static event would keep every closed window alive and keep switching it.
      window.Closed += (_, _) => Changed -= onChange;
   }

   // Adds only the shared styles, without the colours.
   [MethodImpl(MethodImplOptions.NoInlining)]
   public static void ApplyStyles(FrameworkElement element) =>
      element.Resources.MergedDictionaries.Add(_styles ??= Load("Theme"));

   // The host calls this when the theme changes; every open themed window switches its colours.
   public static void NotifyChanged() => Changed?.Invoke();

   /// <summary>
   /// This replaces the colour set in place at its index and does nothing if it's already the right
   /// one. A window given only ApplyStyles has no colour set to replace.
   /// </summary>
   private static void Switch(Window window)
   {
      var dark = IsDark;
      var merged = window.Resources.MergedDictionaries;
      var wanted = Colours(dark);
      for (var i = 0; i < merged.Count; i++)
         if (ReferenceEquals(merged[i], _light) || ReferenceEquals(merged[i], _dark))
         {
            if (ReferenceEquals(merged[i], wanted)) break;
            merged[i] = wanted;
            break;
         }

      // The title bar is the one thing the palette can't reach - it's the desktop's.
      DarkTitleBar(window, dark);
   }

   private static ResourceDictionary Colours(bool dark) => dark
      ? _dark ??= Load("ThemeDark")
      : _light ??= Load("ThemeLight");

   /// <summary>
   /// The pack URI uses this assembly's runtime name, so the dictionaries load from here whatever
   /// assembly is calling.
   /// </summary>
   private static ResourceDictionary Load(string name) => (ResourceDictionary)
      Application.LoadComponent(new Uri($"/{Assembly};component/Ui/{name}.xaml",
         UriKind.Relative));

   // The Windows app-mode setting; a missing value counts as light.
   [MethodImpl(MethodImplOptions.NoInlining)]
   private static bool WindowsIsDark()
   {
      try
      {
         // A missing value defaults to 1, meaning light. Only an integer 0 counts as dark.
         return Registry.GetValue(
               "HKEY_CURRENT_USER\\Software\\Microsoft\\Windows\\CurrentVersion\\Themes\\Personalize",
               "AppsUseLightTheme", 1) is int v && v == 0;
      }
      catch (Exception)
      {
         return false;
      }
   }

   // The title bar is drawn by the desktop manager, so it is told separately to go dark or light.
   private static void DarkTitleBar(Window window, bool dark)
   {
      try
      {
         var hwnd = new WindowInteropHelper(window).Handle;
         // Before SourceInitialized there's no handle, and nothing is sent.
         if (hwnd == IntPtr.Zero) return;
         // DWM takes a 4-byte BOOL, hence the int and the size of 4.
         var value = dark ? 1 : 0;

         // 20 is the current attribute; 19 is what older Windows 10 builds used.
         // Anything older leaves the title bar as it is.
         if (DwmSetWindowAttribute(hwnd, 20, ref value, 4) != 0)
            DwmSetWindowAttribute(hwnd, 19, ref value, 4);
      }
      catch (Exception)
      {
      }
   }

   [DllImport("dwmapi.dll")]
   private static extern int DwmSetWindowAttribute(nint hwnd, int attribute,
      ref int value, int size);
}
