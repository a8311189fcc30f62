using JalteRo.Core.Licensing;

namespace JalteRo.Tests.Licensing;

/// <summary>
/// This class is outside the command collection: it touches no drawing and keeps its store in its
/// own temp folder.
/// </summary>
public sealed class LicenseTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("jaltero-lic-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void NoSessionOrAStoredPassThePortalHasNotConfirmedIsNotUsable()
    {
        var fresh = new LicenseService("https://portal.example/", _dir, "1.0.0");
        Assert.Equal(LicenseKind.NotLoggedIn, fresh.Status().Kind);
        Assert.False(fresh.Status().CanUse);

        // A store file with a session and a long pass does not count until the portal confirms it.
        fresh.Store.Token = "written-by-hand";
        fresh.Store.Pass = new LicensePass { Plan = "yearly", PaidUntil = DateTime.UtcNow.AddYears(5) };
        fresh.Store.Save();
        // A second service over the same folder reads the status from the saved file, not from the
        // first service's memory.
        LicenseStatus stored = new LicenseService("https://portal.example/", _dir, "1.0.0").Status();
        Assert.Equal(LicenseKind.NeedsOnline, stored.Kind);
        Assert.False(stored.CanUse);
    }

    [Fact]
    public void APassIsUsableThroughItsGraceDaysAndNotAfter()
    {
        var now = new DateTime(2025, 3, 10, 0, 0, 0, DateTimeKind.Utc);
        // The pass was paid until two days ago and has 3 grace days, so one day of grace is left.
        var pass = new LicensePass { Plan = "monthly", PaidUntil = now.AddDays(-2), GraceDays = 3 };
        Assert.Equal(LicenseKind.GraceApi, LicenseRules.Evaluate(pass, now).Kind);
        Assert.True(LicenseRules.Evaluate(pass, now).CanUse);
        Assert.Equal("Grace 1d", LicenseRules.ShortState(LicenseRules.Evaluate(pass, now), now, false));

        // At exactly PaidUntil plus GraceDays, the pass is already inactive.
        LicenseStatus past = LicenseRules.Evaluate(pass, now.AddDays(1));
        Assert.Equal(LicenseKind.NotActive, past.Kind);
        Assert.False(past.CanUse);
        // WIB is UTC+7, so midnight UTC reads as 07:00.
        Assert.Equal("2025-03-11 07:00 WIB", LicenseRules.Wib(now.AddDays(1)));
    }

    [Fact]
    public async Task ThePortalStandInsRefusalIsReadAndNothingIsGranted()
    {
        var service = new LicenseService(LocalServices.Url, _dir, "1.0.0");
        ApiResult r = await service.StartLoginAsync("someone@example.com");
        Assert.Equal(("refused", false, "The license portal refused the request."), (r.Error, r.Ok, r.Message));

        ApiResult verify = await service.VerifyLoginAsync("someone@example.com", "123456");
        // A refusal is not marked transient, and a refused verify leaves no session.
        Assert.Equal(("refused", false), (verify.Error, verify.IsTransient));
        Assert.False(service.LoggedIn);
        Assert.False(service.Status().CanUse);
    }
}
