using System.Diagnostics;
using Autodesk.AutoCAD.Runtime;
using JalteRo.Core.Licensing;
using JalteRo.Core.Text;
using JalteRo.LicenseUi;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace JalteRo.Licensing;

/// <summary>KJTLICENSE (the licence window) and KJTUPDATE (check in, say whether a newer version exists, open the download page).</summary>
public class LicenseCommands
{
    [CommandMethod("KJTLICENSE", CommandFlags.Modal)]
    public static void License()
    {
        var ed = Application.DocumentManager.MdiActiveDocument?.Editor;
        // Login needs the window; without it only the hint is printed.
        if (!PluginEntry.HasUi)
        {
            ed?.WriteMessage(L.T("\nKJTLICENSE needs the AutoCAD window.", "\nKJTLICENSE perlu window AutoCAD."));
            return;
        }
        try { ShowWindow(); }
        catch (System.Exception ex) { ed?.WriteMessage(L.T($"\nKJTLICENSE failed: {ex.Message}", $"\nKJTLICENSE gagal: {ex.Message}")); }
        LicenseHost.OnChanged();
    }

    /// <summary>Out of line, so the window's WPF types load only where there is a window.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void ShowWindow() => Application.ShowModalWindow(new LicenseWindow(LicenseHost.Service));

    [CommandMethod("KJTUPDATE", CommandFlags.Modal)]
    public static void Update()
    {
        var ed = Application.DocumentManager.MdiActiveDocument?.Editor;
        LicenseService service = LicenseHost.Service;
        ApiResult? checkin = Task.Run(LicenseHost.CheckInAsync).GetAwaiter().GetResult();
        var (kind, message) = UpdateCheck.Describe(service.Version, service.LatestVersion ?? "", service.LoggedIn, checkin);
        ed?.WriteMessage("\n" + message);
        if (kind != UpdateKind.UpdateAvailable) return;
        // Without the AutoCAD window no browser is opened: the page is printed instead.
        if (!PluginEntry.HasUi) { ed?.WriteMessage("\n" + service.DownloadUrl); return; }
        try { Process.Start(new ProcessStartInfo(service.DownloadUrl) { UseShellExecute = true }); }
        catch (System.Exception ex) { ed?.WriteMessage(L.T($"\nOpen {service.DownloadUrl} ({ex.Message}).", $"\nBuka {service.DownloadUrl} ({ex.Message}).")); }
    }
}
