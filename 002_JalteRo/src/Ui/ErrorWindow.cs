/*
 * Shows an error as a themed dialog: a header naming the failing window, the plain message, an
 * optional next step and the log location, with a button that copies the full technical details to
 * the clipboard.
 */
using System.Windows;
using JalteRo.Core.Text;
using UiApplication = System.Windows.Application;

namespace JalteRo.Ui;

// We show which window is raising it in the title instead of the standard ".NET Error" heading.
public partial class ErrorWindow : Window
{
   private readonly string _details;

   public ErrorWindow(string title, string message, string nextStep, string details,
      string? logPath)
   {
      UiTheme.Apply(this);
      InitializeComponent();
      _details = details;

      Header.Title = title;
      MessageText.Text = message;
      NextStepText.Text = nextStep ?? "";
      // The label and text hide together, so a missing next step leaves no empty heading.
      NextStepLabel.Visibility = NextStepText.Visibility =
         string.IsNullOrEmpty(nextStep) ? Visibility.Collapsed : Visibility.Visible;
      // A null path means the log could not be written, so that line is hidden.
      LogText.Text =
         logPath != null ? L.T("Details saved in ", "Detail disimpan di ") + logPath : "";
      LogText.Visibility = logPath != null ? Visibility.Visible : Visibility.Collapsed;
   }

   private void OnCopy(object sender, RoutedEventArgs e)
   {
      try
      {
         Clipboard.SetText(_details);
         CopiedText.Text = L.T("Copied - paste it in a message to support.",
            "Tersalin - tempel di pesan ke support.");
      }
      catch (Exception)
      {
         CopiedText.Text = "";
      }
   }

   private void OnClose(object sender, RoutedEventArgs e) => Close();
}
