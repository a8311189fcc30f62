using System.Windows;
using JalteRo.HpdbUi;

namespace JalteRo.Hpdb;

/// <summary>
/// Opens the HPDB window for a drawing, with the generator from <see cref="HpdbHost"/> and the settings from
/// tools.json. KJTHPDB and the export window's HPDB button call it.
/// </summary>
public static class HpdbWindowHost
{
    /// <param name="owner">The window the HPDB window stays in front of; null from the command line.</param>
    public static void ShowFor(Window? owner, string drawingName, string drawingFolder, Func<string> drawingKml,
        IReadOnlyDictionary<string, string> fdtTypes)
    {
        var window = new HpdbWindow(() => HpdbHost.Generator, new HpdbSettingsStore(), drawingKml, drawingName,
            drawingFolder, fdtTypes);
        // Modeless, so the drawing stays usable while the workbook is written.
        if (owner != null) window.Owner = owner;
        Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModelessWindow(window);
    }
}
