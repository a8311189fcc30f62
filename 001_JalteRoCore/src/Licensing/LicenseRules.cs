using System.Globalization;
using JalteRo.Core.Text;

namespace JalteRo.Core.Licensing;

/// <summary>
/// The status rules for a pass the portal confirmed, the WIB dates and the ribbon's short state.
/// No network and no UI, so the rules can be tested.
/// </summary>
public static class LicenseRules
{
    /// <summary>A paid pass this close to its end shows as ending soon.</summary>
    public const int WarnDays = 7;

    /// <summary>A UTC time as Western Indonesian Time (UTC+7), e.g. "2025-01-31 07:00 WIB".</summary>
    public static string Wib(DateTime utc) =>
        utc.AddHours(7).ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) + " WIB";

    /// <summary>
    /// The status of a confirmed pass at <paramref name="utcNow"/>: usable until PaidUntil plus GraceDays,
    /// not active from then on.
    /// </summary>
    public static LicenseStatus Evaluate(LicensePass pass, DateTime utcNow)
    {
        DateTime end = pass.PaidUntil.AddDays(pass.GraceDays);
        if (utcNow >= end)
            return new(LicenseKind.NotActive,
                pass.IsTrial ? L.T("Trial ended", "Trial berakhir") : L.T("Subscription ended", "Langganan berakhir"),
                L.T($"Ended {Wib(end)}. Buy or renew a subscription, then click Check now.",
                    $"Berakhir {Wib(end)}. Beli atau perpanjang langganan, lalu klik Cek sekarang."), pass);
        if (utcNow >= pass.PaidUntil)
            return new(LicenseKind.GraceApi, L.T("Grace period", "Masa tenggang"),
                L.T($"Paid until {Wib(pass.PaidUntil)}; JALTERO works until {Wib(end)}. Renew to keep using it.",
                    $"Dibayar sampai {Wib(pass.PaidUntil)}; JALTERO jalan sampai {Wib(end)}. Perpanjang agar tetap bisa dipakai."), pass);
        if (pass.IsTrial)
            return new(LicenseKind.Trial, L.T("Free trial", "Trial gratis"),
                L.T($"Trial until {Wib(pass.PaidUntil)}.", $"Trial sampai {Wib(pass.PaidUntil)}."), pass);
        if (pass.PaidUntil - utcNow <= TimeSpan.FromDays(WarnDays))
            return new(LicenseKind.GraceWarn, L.T("Ending soon", "Segera berakhir"),
                L.T($"Paid until {Wib(pass.PaidUntil)}. Renew in time.", $"Dibayar sampai {Wib(pass.PaidUntil)}. Perpanjang tepat waktu."), pass);
        return new(LicenseKind.Ok, L.T("License active", "Lisensi aktif"),
            L.T($"Paid until {Wib(pass.PaidUntil)}.", $"Dibayar sampai {Wib(pass.PaidUntil)}."), pass);
    }

    /// <summary>A few words for the ribbon's licence button, with the days left where they count.</summary>
    public static string ShortState(LicenseStatus status, DateTime utcNow, bool indonesian)
    {
        // In the grace period the days count to the end of grace, otherwise to PaidUntil.
        DateTime until = status.Pass is not { } p ? utcNow
            : status.Kind == LicenseKind.GraceApi ? p.PaidUntil.AddDays(p.GraceDays) : p.PaidUntil;
        int days = Math.Max(0, (int)Math.Ceiling((until - utcNow).TotalDays));
        return status.Kind switch
        {
            LicenseKind.Ok => indonesian ? "Aktif" : "Active",
            LicenseKind.Trial => indonesian ? $"Trial {days} hari" : $"Trial {days}d",
            LicenseKind.GraceWarn => indonesian ? $"Sisa {days} hari" : $"{days}d left",
            LicenseKind.GraceApi => indonesian ? $"Tenggang {days} hari" : $"Grace {days}d",
            LicenseKind.NeedsOnline => indonesian ? "Perlu internet" : "Needs internet",
            LicenseKind.NotLoggedIn or LicenseKind.LoggedOut => indonesian ? "Masuk" : "Log in",
            _ => indonesian ? "Tidak aktif" : "Not active",
        };
    }
}
