using System.Windows.Markup;
using JalteRo.Core.Text;

namespace JalteRo.Ui;

// {ui:T En="Close", Id="Tutup"} gives the shown piece both languages at once, so Bahasa
// Indonesia is a setting rather than a second copy of every window.
//
// Id is optional: where one string works for both it's left out - a bare
// {ui:T "OK"} renders just the English.
[MarkupExtensionReturnType(typeof(string))]
public sealed class T : MarkupExtension
{
   /// <summary>
   /// The parameterless constructor serves the attribute form {ui:T En='...'}. ConstructorArgument
   /// maps En to the one-argument form.
   /// </summary>
   public T()
   {
   }

   public T(string en) => En = en;

   [ConstructorArgument("en")]
   public string En { get; set; } = "";
   public string Id { get; set; } = "";

   /// <summary>
   /// This is resolved once, when the XAML loads, so a language change only shows in windows opened
   /// afterwards.
   /// </summary>
   public override object ProvideValue(IServiceProvider serviceProvider) =>
      L.T(En, Id.Length > 0 ? Id : En);
}
