using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using JalteRo.Ribbon;
using JalteRo.Settings;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Exception = Autodesk.AutoCAD.Runtime.Exception;
#pragma warning disable CA1416 // this plugin targets AutoCAD on Windows

namespace JalteRo;

public class PluginEntry : IExtensionApplication
{
    // The same DLL may be loaded by processes other than acad.exe; only acad.exe
    // gets the ribbon tab and the display preferences.
    public static bool HasUi { get; } = Process.GetCurrentProcess().ProcessName.Equals("acad", StringComparison.OrdinalIgnoreCase);

    public void Initialize()
    {
        Start();
    }

    // Loads WindowsBase and PresentationFramework, so it may only run once those assemblies
    // are resolvable; NoInlining keeps the JIT from loading them just to enter Initialize.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void Start()
    {
        // Runs before ToolSettings.Current is read on the next line, so the language comes from
        // the migrated settings.
        ToolSettings.MigrateFromFtthMapTools();
        // Set before any L.T call, so the load message below already uses the chosen language.
        Core.Text.L.Set(ToolSettings.Current.Language);
        JalteRo.Cad.MapCleanup.Initialize();
        if (HasUi)
        {
            StartRibbon();
            ApplyDisplayPreferences();
            // Subscribed only in acad.exe. Every settings change re-applies the preference, and
            // that only ever sets RTDISPLAY to 0.
            MapSettings.Changed += ApplyDisplayPreferences;
        }

        Assembly self = typeof(PluginEntry).Assembly;
        Document doc = Application.DocumentManager.MdiActiveDocument;
        // With no drawing open there is no message, and LicenseHost.Start gets a null editor.
        doc?.Editor.WriteMessage(
            $"\nZALMEREL TOOL {self.GetName().Version?.ToString(3)} (built {File.GetLastWriteTime(self.Location):yyyy-MM-dd HH:mm}) " +
            Core.Text.L.T("loaded - ribbon tab JALTERO, KJTSETTINGS for settings, KJTLICENSE for the license.",
                          "dimuat - tab ribbon JALTERO, KJTSETTINGS untuk pengaturan, KJTLICENSE untuk lisensi."));
        JalteRo.Licensing.LicenseHost.Start(doc?.Editor);
    }

    public void Terminate()
    {
    }

    // RTDISPLAY 0 keeps map images on screen while panning/zooming.
    // Applied only while "Show map while navigating" is on and RTDISPLAY is not
    // already 0; when the setting is off RTDISPLAY is never touched, and the
    // previous value is not restored.
    private static void ApplyDisplayPreferences()
    {
        try
        {
            if (!MapSettings.Current.ShowMapsWhilePanning)
            {
                return;
            }
            // GetSystemVariable returns object, and Convert accepts whichever integer type is
            // boxed in it. If the value is already 0, there is no write and no message.
            if (Convert.ToInt32(Application.GetSystemVariable("RTDISPLAY")) == 0)
            {
                return;
            }
            Application.SetSystemVariable("RTDISPLAY", (short)0);
            Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage(Core.Text.L.T(
                "\nRTDISPLAY set to 0 so map images stay visible while panning/zooming " +
                "(MAPSETTINGS > Image display to turn off).",
                "\nRTDISPLAY diset 0 agar gambar peta tetap terlihat saat pan/zoom " +
                "(matikan di MAPSETTINGS > Tampilan gambar)."));
        }
        catch (Exception)
        {
            // acad.exe without a document yet.
        }
    }

    // Refreshes the ribbon buttons to the current settings; does nothing outside acad.exe.
    public static void RefreshUi()
    {
        if (HasUi)
        {
            RefreshRibbon();
        }
    }

    // NoInlining for the same reason as Start(): loads the AdWindows assembly.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void StartRibbon()
    {
        RibbonSetup.Initialize();
    }

    /// <summary>
    /// NoInlining for the same reason as StartRibbon().
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void RefreshRibbon()
    {
        RibbonSetup.Refresh();
    }
}
