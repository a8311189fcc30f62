using System.Diagnostics;

namespace JalteRo.Ui;

// Where every window's "?" comes together: the guide root, download and support pages.
public static class Help
{
   /// <summary>
   /// These are constants so XAML can reach them through x:Static.
   /// </summary>
   public const string Guide = "https://plugin-guide.example/panduan";
   public const string Download = "https://plugin-guide.example/download";
   public const string Support = "https://plugin-guide.example/kontak";

   // A window's key is the anchor of its section in the guide; no key opens the guide itself.
   public static string Url(string key) =>
      string.IsNullOrEmpty(key) ? Guide : "https://plugin-guide.example/panduan#" + key;

   /// <summary>
   /// Any failure to start the browser is swallowed, so a "?" or link click never throws and simply
   /// does nothing.
   /// </summary>
   public static void Open(string url)
   {
      try
      {
         Process.Start(new ProcessStartInfo(url) {UseShellExecute = true});
      }
      catch (Exception)
      {
      }
   }
}
