/*
 * Shows a modal About dialog listing the plugin version, the AutoCAD product and version, the .NET
 * runtime, the license state, the plugin folder and the error log folder as label/value rows.
 * ShowAbout hands the lazy Facts sequence to AutoCAD's modal window call. The constructor turns
 * that sequence into a list once, and the same list feeds the row binding and OnCopy, which puts
 * those rows on the clipboard.
 */
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Navigation;
using JalteRo.Core.Licensing;
using JalteRo.Core.Text;
using JalteRo.Licensing;
using JalteRo.Ui;
using Autodesk.AutoCAD.ApplicationServices.Core;
using IoFileInfo = System.IO.FileInfo;
using Path = System.IO.Path;

namespace JalteRo.Tools;

// Everything in it is what the plugin already knows about itself. Bugs show up at a version
// against an AutoCAD build against a .NET runtime, so those are what the reader asks for.
public partial class AboutWindow : Window
{
   private readonly List<KeyValuePair<string, string>> _rows;

   public AboutWindow(IEnumerable<KeyValuePair<string, string>> rows)
   {
      UiTheme.Apply(this);
      InitializeComponent();
      // ToList runs the Facts iterator here, after InitializeComponent, so each query happens once
      // and the displayed and copied rows always match.
      _rows = rows.ToList();
      Rows.ItemsSource = _rows;

      // Facts yields the version first. An empty list gives a null Value and keeps the XAML's
      // "JALTERO".
      var version = _rows.FirstOrDefault().Value;
      if (!string.IsNullOrEmpty(version)) Header.Title = "JALTERO " + version;
   }

   [MethodImpl(MethodImplOptions.NoInlining)]
   public static void ShowAbout() =>
      Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow(new AboutWindow(Facts()));

   private static IEnumerable<KeyValuePair<string, string>> Facts()
   {
      var asm = typeof (PluginEntry).Assembly;
      yield return new(L.T("Version", "Versi"), asm.GetName().Version?.ToString(3) ?? "-");

      string acad;
      try
      {
         // Formatted as product, then version, then ACADVER in parentheses. Any failure reading
         // them leaves - so the dialog still opens.
         acad =
            $"{Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("PRODUCT")} {Autodesk.AutoCAD.ApplicationServices.Core.Application.Version} ({Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("ACADVER")})";
      }
      catch (Exception)
      {
         acad = "-";
      }

      yield return new("AutoCAD", acad);
      yield return new(".NET", RuntimeInformation.FrameworkDescription);

      string license;
      try
      {
         var s = LicenseHost.Service.Status();
         // Built as the short state, then the title, then the pass e-mail in parentheses only when
         // a pass exists.
         license = LicenseRules.ShortState(s, DateTime.UtcNow, L.Id) + " - " + s.Title +
                   (s.Pass != null ? " (" + s.Pass.Email + ")" : "");
      }
      catch (Exception)
      {
         license = "-";
      }

      yield return new(L.T("License", "Lisensi"), license);
      yield return new(L.T("Plugin folder", "Folder plugin"),
         Path.GetDirectoryName(asm.Location) ?? "-");
      yield return new(L.T("Error logs", "Log kesalahan"), UiErrors.LogFolder);
   }

   private void OnCopy(object sender, RoutedEventArgs e)
   {
      try
      {
         // Writes one Key: Value line per row, in display order.
         Clipboard.SetText(string.Join(Environment.NewLine,
            _rows.Select(r => r.Key + ": " + r.Value)));
         CopiedText.Text = L.T("Copied.", "Tersalin.");
      }
      catch (Exception)
      {
         CopiedText.Text = "";
      }
   }

   private void OnLink(object sender, RequestNavigateEventArgs e)
   {
      Help.Open(e.Uri.AbsoluteUri);
      e.Handled = true;
   }
   private void OnClose(object sender, RoutedEventArgs e) => Close();
}
