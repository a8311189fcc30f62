// Stand-in for the licence portal (the plug-in's LicenseService, setting LicensePortal): it always refuses.
// Every route the service posts to (api/login/start, api/login/verify, api/checkin, api/link, api/logout)
// gets a plain refusal in the portal's answer shape. It grants no login, no pass and no trial.
namespace JalteRo.Services;

public static class Portal
{
    public static void Map(WebApplication app) =>
        app.MapPost("/api/{**route}", () => Results.Json(
            new { ok = false, error = "refused", message = "The license portal refused the request." }, statusCode: 403));
}
