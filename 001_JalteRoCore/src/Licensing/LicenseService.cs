using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using JalteRo.Core.Text;

namespace JalteRo.Core.Licensing;

/// <summary>
/// The licence client: login by e-mail and a 6-digit code, check-in of this computer
/// (MachineIdentity), and the pass and latest version from the portal's answers. Every request is a
/// JSON POST under the portal's address (api/login/start, api/login/verify, api/checkin, api/link,
/// api/logout); every answer is a JSON object with ok, error and message, read into an ApiResult.
/// Only a pass the portal confirmed during this run allows use: the stored one is shown until then.
/// </summary>
public sealed class LicenseService
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    private readonly Uri _portal;
    // The pass from the portal's last answer in this run; null until the portal confirmed one.
    private LicensePass? _confirmed;
    private bool _refused;

    /// <param name="portal">The portal's base address (a setting of the plug-in).</param>
    /// <param name="folder">The folder of the local store (license.json, license.log).</param>
    /// <param name="version">The installed version, sent with each request.</param>
    public LicenseService(string portal, string folder, string version)
    {
        _portal = new Uri(portal.EndsWith('/') ? portal : portal + "/");
        Store = LicenseStore.Load(folder);
        Version = version;
    }

    public LicenseStore Store { get; }
    public string Version { get; }
    public MachineIdentity Computer { get; } = MachineIdentity.ReadThisComputer();
    public string Email => Store.Email;
    public bool LoggedIn => Store.Token != null;
    /// <summary>The message of the last check-in that failed, or null.</summary>
    public string? LastProblem { get; private set; }
    public DateTime? LastCheckinUtc => Store.LastCheckinUtc;
    public string? LatestVersion => Store.LatestVersion;
    public bool UpdateAvailable => UpdateCheck.IsNewer(LatestVersion ?? "", Version);
    public string DownloadUrl => Store.DownloadUrl ?? new Uri(_portal, "download").AbsoluteUri;
    public string? Notice => Store.Notice;

    public LicenseStatus Status()
    {
        if (!LoggedIn)
            return Store.Email.Length > 0
                ? new(LicenseKind.LoggedOut, L.T("Logged out", "Sudah keluar"), LastProblem ?? L.T(
                    "This computer is not logged in. Log in with your email (KJTLICENSE).",
                    "Komputer ini belum masuk. Masuk dengan email Anda (KJTLICENSE)."), null)
                : new(LicenseKind.NotLoggedIn, L.T("Not logged in", "Belum masuk"), L.T(
                    "Log in with your email to use JALTERO (KJTLICENSE).",
                    "Masuk dengan email Anda untuk memakai JALTERO (KJTLICENSE)."), null);
        if (_confirmed is { } pass) return LicenseRules.Evaluate(pass, DateTime.UtcNow);
        // A session the portal has not confirmed in this run: refused, or not reached yet.
        return _refused
            ? new(LicenseKind.NotActive, L.T("License not active", "Lisensi tidak aktif"), LastProblem ?? "", Store.Pass)
            : new(LicenseKind.NeedsOnline, L.T("Needs internet", "Perlu internet"), LastProblem ?? L.T(
                "JALTERO checks the license with the portal: connect to the internet and click Check now.",
                "JALTERO mengecek lisensi ke portal: sambungkan ke internet lalu klik Cek sekarang."), Store.Pass);
    }

    /// <summary>Asks the portal to e-mail a login code (answer: sentTo, resendAfter; on refusal maybe retryAfter).</summary>
    public Task<ApiResult> StartLoginAsync(string email) => PostAsync("api/login/start", Request(("email", email)));

    /// <summary>Logs this computer in with the e-mailed code; the answer holds token, pass and needsProfile.</summary>
    public async Task<ApiResult> VerifyLoginAsync(string email, string code)
    {
        ApiResult r = await PostAsync("api/login/verify", Request(("email", email), ("code", code))).ConfigureAwait(false);
        if (r.Ok && r.Get("token") is { } token)
        {
            Store.Email = email;
            Store.Token = token;
            Take(r);
        }
        return r;
    }

    /// <summary>Checks this computer in with the session; null when there is no session.</summary>
    public async Task<ApiResult?> CheckInAsync()
    {
        if (Store.Token is not { } token) return null;
        ApiResult r = await PostAsync("api/checkin", Request(("token", token))).ConfigureAwait(false);
        // The session ended, e.g. the account logged in on another computer.
        if (r.Error == "ended") Store.Token = null;
        Take(r);
        return r;
    }

    /// <summary>The payment page (pay) or the account page; the portal's own link when it gives one.</summary>
    public async Task<string> PortalLinkAsync(bool pay)
    {
        string page = new Uri(_portal, pay ? "buy" : "account").AbsoluteUri;
        if (Store.Token is not { } token) return page;
        ApiResult r = await PostAsync("api/link", Request(("token", token), ("pay", pay))).ConfigureAwait(false);
        return r.Ok && r.Get("url") is { } url ? url : page;
    }

    /// <summary>Takes this computer out of the account; the local session ends even if the portal can't be reached.</summary>
    public async Task LogoutAsync()
    {
        if (Store.Token is { } token) await PostAsync("api/logout", Request(("token", token))).ConfigureAwait(false);
        Store.Token = null;
        Store.Pass = null;
        _confirmed = null;
        Store.Save();
    }

    /// <summary>Reads a portal answer: ok must be JSON true; error and message are strings.</summary>
    public static ApiResult Read(JsonObject body)
    {
        var fields = new ApiResult { Body = body };
        return new ApiResult
        {
            Ok = body["ok"]?.GetValueKind() == JsonValueKind.True,
            Error = fields.Get("error"),
            Message = fields.Get("message") ?? "",
            Body = body,
        };
    }

    // Keeps the problem of a failed answer, and what a non-transient answer says: the pass, the latest version, the download page, the notice.
    private void Take(ApiResult r)
    {
        LastProblem = r.Ok ? null : r.Message;
        if (r.IsTransient) return;
        LicensePass? pass = r.Body["pass"] is JsonObject p ? p.Deserialize<LicensePass>(LicenseStore.Json) : null;
        _confirmed = r.Ok ? pass : null;
        _refused = !r.Ok;
        if (pass != null) Store.Pass = pass;
        if (r.Ok) Store.LastCheckinUtc = DateTime.UtcNow;
        Store.LatestVersion = r.Get("latestVersion") ?? Store.LatestVersion;
        Store.DownloadUrl = r.Get("downloadUrl") ?? Store.DownloadUrl;
        Store.Notice = r.Get("notice");
        Store.Save();
    }

    // Every request names this computer and the installed version.
    private JsonObject Request(params (string Key, JsonNode? Value)[] fields)
    {
        var o = new JsonObject
        {
            ["machine"] = Computer.Machine,
            ["parts"] = new JsonArray(Computer.Parts.Select(x => (JsonNode?)x).ToArray()),
            ["name"] = Computer.Name,
            ["version"] = Version,
        };
        foreach ((string key, JsonNode? value) in fields) o[key] = value;
        return o;
    }

    private async Task<ApiResult> PostAsync(string route, JsonObject request)
    {
        string problem;
        try
        {
            using var content = new StringContent(request.ToJsonString(), Encoding.UTF8, "application/json");
            using HttpResponseMessage answer = await Http.PostAsync(new Uri(_portal, route), content).ConfigureAwait(false);
            string text = await answer.Content.ReadAsStringAsync().ConfigureAwait(false);
            // A refusal is a JSON answer whatever the HTTP status; a server fault is worth retrying.
            if ((int)answer.StatusCode < 500 && JsonNode.Parse(text) is JsonObject body) return Read(body);
            problem = "HTTP " + (int)answer.StatusCode;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            problem = ex.Message;
        }
        Store.Log(route + ": " + problem);
        return new ApiResult
        {
            Error = "offline",
            IsTransient = true,
            Message = L.T("The license portal could not be reached (" + problem + ").",
                          "Portal lisensi tidak bisa dihubungi (" + problem + ")."),
        };
    }
}

/// <summary>
/// The local store in the plug-in's app-data folder: license.json (e-mail, session token, last pass,
/// last check-in, latest version) and license.log.
/// </summary>
public sealed class LicenseStore
{
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private string _folder = "";

    public string Email { get; set; } = "";
    public string? Token { get; set; }
    public LicensePass? Pass { get; set; }
    public DateTime? LastCheckinUtc { get; set; }
    public string? LatestVersion { get; set; }
    public string? DownloadUrl { get; set; }
    public string? Notice { get; set; }

    private string FilePath => Path.Combine(_folder, "license.json");

    public static LicenseStore Load(string folder)
    {
        LicenseStore store = new();
        try
        {
            string path = Path.Combine(folder, "license.json");
            if (File.Exists(path)) store = JsonSerializer.Deserialize<LicenseStore>(File.ReadAllText(path), Json) ?? store;
        }
        catch (Exception) { }
        store._folder = folder;
        return store;
    }

    public void Save()
    {
        Directory.CreateDirectory(_folder);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, Json));
    }

    /// <summary>Adds a dated line to license.log; a log that can't be written is skipped.</summary>
    public void Log(string text)
    {
        try
        {
            Directory.CreateDirectory(_folder);
            File.AppendAllText(Path.Combine(_folder, "license.log"), $"{DateTime.UtcNow:u} {text}{Environment.NewLine}");
        }
        catch (Exception) { }
    }
}
