namespace JalteRo.Core.Licensing;

/// <summary>The states the licence window shows; only Ok, Trial, GraceWarn and GraceApi allow use (LicenseStatus.CanUse).</summary>
public enum LicenseKind { Ok, Trial, GraceWarn, GraceApi, NeedsOnline, NotLoggedIn, LoggedOut, NotActive }

/// <summary>
/// The pass the portal sends for the account: who, which plan (trial, monthly, yearly), paid until when
/// (UTC) and how many grace days follow.
/// </summary>
public sealed class LicensePass
{
    public string Name { get; set; } = "";
    public string Company { get; set; } = "";
    public string Email { get; set; } = "";
    public string Account { get; set; } = "";
    public string Plan { get; set; } = "";
    public DateTime PaidUntil { get; set; }
    public int GraceDays { get; set; }

    /// <summary>A trial is a plan the portal granted, never one made here.</summary>
    public bool IsTrial => Plan == "trial";
}

/// <summary>The licence state at one moment: a kind, a title and message for the user, and the pass shown.</summary>
public sealed class LicenseStatus
{
    public LicenseKind Kind { get; }
    public string Title { get; }
    public string Message { get; }
    public LicensePass? Pass { get; }

    /// <summary>True only for a pass the portal confirmed that is within its paid time or grace.</summary>
    public bool CanUse => Kind is LicenseKind.Ok or LicenseKind.Trial or LicenseKind.GraceWarn or LicenseKind.GraceApi;

    public LicenseStatus(LicenseKind kind, string title, string message, LicensePass? pass)
    {
        Kind = kind;
        Title = title;
        Message = message;
        Pass = pass;
    }
}
