using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;

namespace JalteRo.Ui;

// The dialog says what it was trying to do and what to do next: 'command line failed' isn't
// something a user can act on. The technical description is still kept for support.
public static class UiErrors
{
   // Kept where a user can find it, and without needing the plugin.
   public static string LogFolder => Path.Combine(
      Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "JalteRo", "logs");

   [MethodImpl(MethodImplOptions.NoInlining)]
   public static string Show(Window? owner, string title, string plainMessage,
      Exception ex, string? nextStep = null)
   {
      // Layout: the title, the message, a blank line, local time, then ex.ToString() with the
      // stack and inner exceptions.
      var details = $"{title}\r\n{plainMessage}\r\n\r\n{DateTime.Now:yyyy-MM-dd HH:mm:ss}\r\n{ex}";
      // The log is written before the dialog opens, so it exists even if the dialog never shows.
      var path = Write(details);

      var dialog = new ErrorWindow(title, plainMessage, nextStep, details, path);
      // An owner that isn't loaded yet can't parent the dialog, so the dialog centres on the
      // screen instead.
      if (owner != null && owner.IsLoaded) dialog.Owner = owner;
      else dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
      dialog.ShowDialog();
      // Null when the log couldn't be written.
      return path;
   }

   public static string? Write(string details)
   {
      try
      {
         Directory.CreateDirectory(LogFolder);
         var path = Path.Combine(LogFolder, $"{DateTime.Now:yyyy-MM-dd_HHmmss}.txt");
         File.WriteAllText(path, details);
         return path;
      }
      catch (Exception)
      {
         // Any failure, such as no permission or a full disk, gives null, and the dialog then
         // hides its log line.
         return null;
      }
   }
}
