using Autodesk.AutoCAD.EditorInput;
using JalteRo.Core.Licensing;
using JalteRo.Core.Text;
using JalteRo.Settings;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace JalteRo.Licensing;

/// <summary>
/// The plug-in's licence gate: one LicenseService for the session (portal address from ToolSettings,
/// store in the app-data folder), the check-in at load, the ribbon's short state and the update notice.
/// </summary>
public static class LicenseHost
{
    public static LicenseService Service { get; } = new(ToolSettings.Current.LicensePortal, ToolSettings.AppDataFolder,
        typeof(LicenseHost).Assembly.GetName().Version?.ToString(3) ?? "0.0.0");

    /// <summary>Raised after a check-in or the licence window may have changed the state (any thread).</summary>
    public static event Action? Changed;

    private static string? _announced;

    /// <summary>At load: checks in in the background when there is a session, otherwise says how to log in.</summary>
    public static void Start(Editor? ed)
    {
        if (!Service.LoggedIn)
        {
            ed?.WriteMessage(L.T("\nJALTERO: not logged in - KJTLICENSE to log in.", "\nJALTERO: belum masuk - KJTLICENSE untuk masuk."));
            return;
        }
        _ = CheckInAsync();
    }

    /// <summary>
    /// True when the licence allows use. A session the portal has not answered yet in this run is checked
    /// in first; otherwise the refusal is written and the command must stop.
    /// </summary>
    public static bool Allow(Editor ed)
    {
        if (Service.Status().Kind == LicenseKind.NeedsOnline) Task.Run(CheckInAsync).GetAwaiter().GetResult();
        LicenseStatus s = Service.Status();
        if (s.CanUse) return true;
        ed.WriteMessage(L.T($"\nJALTERO can't be used: {s.Title}. {s.Message} KJTLICENSE opens the license window.",
                            $"\nJALTERO belum bisa dipakai: {s.Title}. {s.Message} KJTLICENSE membuka jendela lisensi."));
        return false;
    }

    /// <summary>The licence button's text, and the paid-until line for its tooltip ("" when not in use).</summary>
    public static (string text, string days) RibbonState()
    {
        LicenseStatus s = Service.Status();
        string days = s.CanUse && s.Pass is { } p
            ? L.T("Until " + LicenseRules.Wib(p.PaidUntil) + ".", "Sampai " + LicenseRules.Wib(p.PaidUntil) + ".") : "";
        return (LicenseRules.ShortState(s, DateTime.UtcNow, L.Id), days);
    }

    /// <summary>Announces a newer version once, at the next idle moment.</summary>
    public static void AnnounceUpdateWhenIdle()
    {
        if (UpdateCheck.ShouldAnnounce(Service.Version, Service.LatestVersion ?? "", ref _announced)) Application.Idle += OnIdle;
    }

    private static void OnIdle(object? sender, EventArgs e)
    {
        Application.Idle -= OnIdle;
        Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage("\n" + UpdateCheck.Announcement(Service.Version, _announced ?? ""));
    }

    internal static async Task<ApiResult?> CheckInAsync()
    {
        ApiResult? r = await Service.CheckInAsync();
        Changed?.Invoke();
        return r;
    }

    internal static void OnChanged() => Changed?.Invoke();
}
