/*
 * Shows the saved license status from LicenseService in a WPF window and drives the email-code
 * login, check-in, logout and portal-link actions. ShowStatus re-reads the status and resets every
 * card, badge, label and button from it, so each action calls it again once the service state has
 * changed. Every server call goes through Run, which lets only one action run at a time, disables
 * the action buttons and restores them afterwards. A one-second timer runs the countdown before a
 * login code can be requested again. The _forceLogin flag lets the login card replace the status
 * card.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Navigation;
using System.Windows.Threading;
using JalteRo.Core.Licensing;
using JalteRo.Core.Text;
using JalteRo.Ui;

namespace JalteRo.LicenseUi;

// JALTERO - License window (KJTLICENSE).
//   checkOnOpen = true: refreshes the status from the server once the window is loaded.
//   checkOnOpen = false: shows the saved status only.
public partial class LicenseWindow : Window
{
    private readonly LicenseService _service;
    private readonly bool _checkOnOpen;
    /// <summary>
    /// Each tick calls TickResend. The Closed handler stops the timer, so it does not keep ticking
    /// after the window is gone.
    /// </summary>
    private readonly DispatcherTimer _resendTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Seconds left before Send may be used again; zero or less means it is allowed. Run's finally
    /// block reads this to decide whether to re-enable Send.
    /// </summary>
    private int _resendLeft;
    private bool _forceLogin;   // show the login section on a valid account too
    /// <summary>
    /// True while Run is executing an action. Any further Run call returns at once, and TickResend
    /// keeps Send disabled while this is set.
    /// </summary>
    private bool _busy;

    public LicenseWindow(LicenseService service, bool checkOnOpen = true)
    {
        UiTheme.Apply(this);
        InitializeComponent();
        _service = service;
        _checkOnOpen = checkOnOpen;
        _resendTimer.Tick += (_, _) => TickResend();
        EmailBox.Text = service.Email;
        Loaded += OnLoaded;
        Closed += (_, _) => _resendTimer.Stop();
        // The saved status is shown right away; the server refresh waits for Loaded.
        ShowStatus();
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Asks the server for the current status; a problem found by the check
        // is shown in the result box.
        if (_checkOnOpen && _service.LoggedIn)
        {
            // If another action is already running, Run drops this check instead of queuing it.
            await Run(async () =>
            {
                await _service.CheckInAsync();
                ShowStatus();
                string problem = _service.LastProblem;
                // A null LastProblem means the check found nothing to report; any text is shown in
                // red.
                if (problem != null)
                {
                    Result(problem, ok: false);
                }
            });
        }
    }

    // ---- status display ---------------------------------------------------

    private void ShowStatus()
    {
        LicenseStatus s;
        // If Status throws, only the header shows the error and the rest of the window keeps its
        // previous content.
        try
        {
            s = _service.Status();
        }
        catch (System.Exception ex)
        {
            Header.Title = L.T("Status could not be read", "Status tidak terbaca");
            Header.Subtitle = ex.Message;
            return;
        }

        Header.Title = s.Title;
        Header.Subtitle = s.Message;

        (string badge, string fg, string bg) = Badge(s);
        StateBadgeText.Text = badge;
        StateBadgeText.SetResourceReference(TextBlock.ForegroundProperty, fg);
        StateBadge.SetResourceReference(Border.BackgroundProperty, bg);

        LicensePass pass = s.Pass;
        // The login card appears when it is forced, when there is no pass, or when logged out and
        // the status does not allow use. For example, a saved pass with LoggedIn false and CanUse
        // true shows the status card only.
        bool needLogin = _forceLogin || pass == null || (!_service.LoggedIn && !s.CanUse);
        StatusCard.Visibility = pass != null && !_forceLogin ? Visibility.Visible : Visibility.Collapsed;
        LoginCard.Visibility = needLogin ? Visibility.Visible : Visibility.Collapsed;
        // The way back to the status card is offered only when there is a pass to show.
        BackToStatus.Visibility = _forceLogin && pass != null ? Visibility.Visible : Visibility.Collapsed;

        if (pass != null)
        {
            // Joins only the non-empty parts. Name "Ana" with an empty company gives "Ana"; if
            // both are empty, no second line is added to the account text.
            string place = string.Join(" - ", new[] { pass.Name, pass.Company }.Where(t => t.Length > 0));
            AccountText.Text = pass.Email + (place.Length > 0 ? "\n" + place : "") + "  (" + pass.Account + ")";
            // Plan values not listed here are shown as stored.
            PlanText.Text = pass.Plan switch
            {
                "trial" => L.T("Free trial", "Trial gratis"),
                "monthly" => L.T("Monthly", "Bulanan"),
                "yearly" => L.T("Yearly", "Tahunan"),
                _ => pass.Plan
            };
            // The grace suffix appears only when GraceDays > 0. A value of 1 gives "+1 grace day"
            // and 3 gives "+3 grace days".
            UntilText.Text = LicenseRules.Wib(pass.PaidUntil)
                + (pass.GraceDays > 0 ? L.T($"  (+{pass.GraceDays} grace day{(pass.GraceDays == 1 ? "" : "s")})",
                                            $"  (+{pass.GraceDays} hari tenggang)") : "");
            // Shows "-" when no check-in time has been stored.
            CheckText.Text = _service.LastCheckinUtc is { } at ? LicenseRules.Wib(at) : "-";
        }

        ComputerText.Text = _service.Computer is { } machine ? (string)L.T(machine.Name + "  (code " + machine.Machine + ")", machine.Name + "  (kode " + machine.Machine + ")") : "-";

        // "Renew" appears only for an existing pass that is not a trial. A missing pass or a trial
        // shows the buy text.
        BuyButton.Content = pass?.IsTrial == false && pass != null
            ? L.T("Renew", "Perpanjang") : L.T("Buy a subscription", "Beli langganan");
        // These three actions need a logged-in computer.
        CheckButton.IsEnabled = LogoutButton.IsEnabled = AccountButton.IsEnabled = _service.LoggedIn;

        UpdateText.Visibility = _service.UpdateAvailable ? Visibility.Visible : Visibility.Collapsed;
        UpdateRun.Text = L.T($"New version {_service.LatestVersion} available (installed {_service.Version}). ",
                             $"Versi baru {_service.LatestVersion} tersedia (terpasang {_service.Version}). ");
        // The link target is replaced only when DownloadUrl parses as an absolute URI; otherwise
        // the previous NavigateUri stays.
        if (Uri.TryCreate(_service.DownloadUrl, UriKind.Absolute, out Uri link))
        {
            UpdateLink.NavigateUri = link;
        }

        // The notice is hidden when it is null or empty.
        NoticeText.Text = _service.Notice ?? "";
        NoticeText.Visibility = string.IsNullOrEmpty(_service.Notice) ? Visibility.Collapsed : Visibility.Visible;

        CloseButton.Content = s.CanUse ? L.T("Close", "Tutup") : L.T("Close (JALTERO can't be used yet)", "Tutup (JALTERO belum bisa dipakai)");
    }

    /// <summary>
    /// Maps the status kind to the badge text and to theme resource keys for the foreground and
    /// background. Any kind not listed falls through to NOT ACTIVE with the error colours.
    /// </summary>
    private static (string text, string fg, string bg) Badge(LicenseStatus s) => s.Kind switch
    {
        LicenseKind.Ok => (L.T("ACTIVE", "AKTIF"), "Ok", "OkBg"),
        LicenseKind.Trial => ("TRIAL", "Info", "InfoBg"),
        LicenseKind.GraceWarn => (L.T("ENDING SOON", "SEGERA BERAKHIR"), "Warn", "WarnBg"),
        LicenseKind.GraceApi => (L.T("GRACE PERIOD", "MASA TENGGANG"), "Warn", "WarnBg"),
        LicenseKind.NotLoggedIn or LicenseKind.LoggedOut => (L.T("NOT LOGGED IN", "BELUM MASUK"), "Fg", "Card2Bg"),
        LicenseKind.NeedsOnline => (L.T("NEEDS INTERNET", "PERLU INTERNET"), "Warn", "WarnBg"),
        _ => (L.T("NOT ACTIVE", "TIDAK AKTIF"), "Err", "ErrBg"),
    };

    private void Result(string text, bool ok)
    {
        // Empty text hides the box, which is how a previous message is cleared.
        ResultBox.Visibility = text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        ResultText.Text = text;
        // The Ok/OkBg or Err/ErrBg theme resources are bound by key, so the colours follow the
        // theme's current values.
        ResultBox.SetResourceReference(Border.BackgroundProperty, ok ? "OkBg" : "ErrBg");
        ResultBox.SetResourceReference(Border.BorderBrushProperty, ok ? "Ok" : "Err");
        ResultText.SetResourceReference(TextBlock.ForegroundProperty, ok ? "Ok" : "Err");
    }

    private async Task Run(Func<Task> action)
    {
        // A click made while busy is dropped, not queued.
        if (_busy)
        {
            return;
        }
        _busy = true;
        Cursor = Cursors.Wait;
        CheckButton.IsEnabled = LogoutButton.IsEnabled = AccountButton.IsEnabled = BuyButton.IsEnabled
            = SendButton.IsEnabled = VerifyButton.IsEnabled = false;
        try
        {
            await action();
        }
        catch (System.Exception ex)
        {
            // The full exception goes to the store's log; the user sees only its message.
            _service.Store.Log("window: " + ex);
            Result(L.T("Something went wrong: ", "Terjadi kesalahan: ") + ex.Message, ok: false);
        }
        finally
        {
            _busy = false;
            Cursor = null;
            // In the finally block, Buy is always re-enabled and the account buttons follow
            // LoggedIn. Send stays off until the countdown ends, and Verify follows whether the
            // code box is active.
            BuyButton.IsEnabled = true;
            CheckButton.IsEnabled = LogoutButton.IsEnabled = AccountButton.IsEnabled = _service.LoggedIn;
            SendButton.IsEnabled = _resendLeft <= 0;
            VerifyButton.IsEnabled = CodeBox.IsEnabled;
        }
    }

    // ---- login ------------------------------------------------------------

    private async void OnSend(object sender, RoutedEventArgs e)
    {
        string email = EmailBox.Text.Trim();
        // Only a minimal check is made here: the text must be non-empty and contain "@".
        if (email.Length == 0 || !email.Contains("@"))
        {
            Result(L.T("Type your email address first.", "Ketik alamat email Anda dulu."), false);
            EmailBox.Focus();
            return;
        }
        await Run(async () =>
        {
            ApiResult r = await _service.StartLoginAsync(email);
            if (!r.Ok)
            {
                Result(r.Message.Length > 0 ? r.Message : L.T("The code could not be sent.", "Kode tidak bisa dikirim."), ok: false);
                // A retryAfter hint is honoured only from 1 to 120 seconds. A value of 30 starts a
                // 30-second countdown; 0 or 600 starts none, and Run re-enables Send.
                int retry = r.GetInt("retryAfter");
                if (retry > 0 && retry <= 120)
                {
                    StartResend(retry);
                }
                return;
            }
            // Clears any earlier error.
            Result("", ok: true);
            SentText.Text = L.T("Code sent to " + (r.Get("sentTo") ?? email) + ". Valid for 10 minutes. "
                + "Not in your inbox? Check the Spam / Promotions folder.",
                "Kode dikirim ke " + (r.Get("sentTo") ?? email) + ". Berlaku 10 menit. "
                + "Tidak ada di kotak masuk? Cek folder Spam / Promosi.");
            SentText.Visibility = Visibility.Visible;
            CodeBox.IsEnabled = true;
            CodeBox.Text = "";
            CodeBox.Focus();
            // If resendAfter is missing or not positive, the wait defaults to 60 seconds.
            int wait = r.GetInt("resendAfter");
            StartResend(wait > 0 ? wait : 60);
        });
        VerifyButton.IsEnabled = CodeBox.IsEnabled;
    }

    /// <summary>
    /// Calls TickResend at once, so the label updates without waiting a second. StartResend(3)
    /// shows "(2)" immediately, "(1)" after one second, and enables Send after two.
    /// </summary>
    private void StartResend(int seconds)
    {
        _resendLeft = seconds;
        SendButton.IsEnabled = false;
        TickResend();
        _resendTimer.Start();
    }

    private void TickResend()
    {
        _resendLeft--;
        if (_resendLeft <= 0)
        {
            _resendTimer.Stop();
            // Once a code has been sent the code box is enabled, so the label reads "Send again"
            // instead of "Send code".
            SendButton.Content = CodeBox.IsEnabled ? (object)L.T("Send again", "Kirim ulang") : L.T("Send code", "Kirim kode");
            // Send stays disabled while an action is running; Run's finally block enables it
            // later.
            SendButton.IsEnabled = !_busy;
            return;
        }
        SendButton.Content = L.T($"Send again ({_resendLeft})", $"Kirim ulang ({_resendLeft})");
    }

    private async void OnVerify(object sender, RoutedEventArgs e)
    {
        string email = EmailBox.Text.Trim(), code = CodeBox.Text.Trim();
        // Only the length is checked here; whether the code is right is left to VerifyLoginAsync.
        if (code.Length != 6)
        {
            Result(L.T("The code has 6 digits (see the email).", "Kodenya 6 angka (lihat email)."), false);
            CodeBox.Focus();
            return;
        }
        await Run(async () =>
        {
            ApiResult r = await _service.VerifyLoginAsync(email, code);
            if (!r.Ok)
            {
                Result(r.Message.Length > 0 ? r.Message : L.T("Login failed.", "Gagal masuk."), ok: false);
                // An expired code is cleared so a new one can be typed; for other errors the typed
                // code is kept for correction.
                if (r.Error == "code_expired")
                {
                    CodeBox.Text = "";
                }
                CodeBox.Focus();
                return;
            }
            // Leaving forced login mode lets ShowStatus bring back the status card for the new
            // account.
            _forceLogin = false;
            CodeBox.Text = "";
            CodeBox.IsEnabled = false;
            SentText.Visibility = Visibility.Collapsed;
            // This is true only when needsProfile is a JSON boolean true. A missing, null or
            // non-boolean value counts as false.
            bool needProfile = r.Body["needsProfile"] is System.Text.Json.Nodes.JsonValue flag
                && flag.TryGetValue(out bool first) && first;
            Result(L.T("Logged in on this computer.", "Berhasil masuk di komputer ini.")
                + (needProfile ? L.T(" Fill in your name and company at account.example/akun (button My account).",
                                     " Lengkapi nama dan perusahaan Anda di account.example/akun (tombol Akun saya).") : ""), ok: true);
            ShowStatus();
        });
    }

    private void OnEmailKey(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // Enter reuses the click handler, passing the key event as its routed event.
            OnSend(sender, e);
        }
    }

    private void OnCodeKey(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            OnVerify(sender, e);
        }
    }

    private void OnCodeChanged(object sender, TextChangedEventArgs e)
    {
        if (CodePlaceholder != null) // may fire while the layout is still loading
            CodePlaceholder.Visibility = CodeBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnShowLogin(object sender, RoutedEventArgs e)
    {
        // ShowStatus then hides the status card and shows the way back to it, even for an account
        // that is valid.
        _forceLogin = true;
        ShowStatus();
        EmailBox.Focus();
        EmailBox.SelectAll();
    }

    private void OnHideLogin(object sender, RoutedEventArgs e)
    {
        _forceLogin = false;
        ShowStatus();
    }

    // ---- account actions --------------------------------------------------

    private async void OnBuy(object sender, RoutedEventArgs e)
    {
        await Run(async () =>
        {
            // The flag is true for the payment page and false for the account page.
            string url = await _service.PortalLinkAsync(true);
            Open(url, L.T("The payment page is open in the browser. After paying, click Check now.",
                          "Halaman pembayaran dibuka di browser. Setelah membayar, klik Cek sekarang."));
        });
    }

    private async void OnAccount(object sender, RoutedEventArgs e)
    {
        await Run(async () =>
        {
            string url = await _service.PortalLinkAsync(false);
            Open(url, L.T("The account page is open in the browser.", "Halaman akun dibuka di browser."));
        });
    }

    private async void OnCheck(object sender, RoutedEventArgs e)
    {
        await Run(async () =>
        {
            ApiResult r = await _service.CheckInAsync();
            // The status is redrawn before the result, so the saved state is current even when the
            // check fails.
            ShowStatus();
            // A null result is reported as not logged in.
            if (r == null)
            {
                Result(L.T("Not logged in: nothing to check.", "Belum masuk: tidak ada yang dicek."), ok: false);
            }
            else if (r.IsTransient)
            {
                Result(r.Message, ok: false);
            }
            else
            {
                Result(r.Ok ? L.T("Status updated from the server.", "Status diperbarui dari server.") : r.Message, r.Ok);
            }
        });
    }

    private async void OnLogout(object sender, RoutedEventArgs e)
    {
        // Anything other than Yes cancels the logout.
        if (MessageBox.Show(this,
                L.T("Take this computer out of the ZALMEREL account?\n\nZALMEREL TOOL can't be used here until you log in again (with an email code).",
                    "Keluarkan komputer ini dari akun ZALMEREL?\n\nZALMEREL TOOL tidak bisa dipakai di sini sampai Anda masuk lagi (dengan kode email)."),
                L.T("JALTERO - License", "JALTERO - Lisensi"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }
        await Run(async () =>
        {
            await _service.LogoutAsync();
            Result(L.T("This computer is logged out of the account.", "Komputer ini sudah keluar dari akun."), ok: true);
            ShowStatus();
        });
    }

    // Opens a link in the default browser; when that fails the link is shown so
    // it can be opened by hand.
    private void Open(string url, string done = null)
    {
        // If Process.Start fails, the URL is put in the result box so it can be copied. With no
        // done text, a successful open shows no message.
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            if (done != null)
            {
                Result(done, ok: true);
            }
        }
        catch (System.Exception ex)
        {
            Result(L.T("The browser could not be opened (" + ex.Message + "). Open it yourself: " + url,
                       "Browser tidak bisa dibuka (" + ex.Message + "). Buka sendiri: " + url), ok: false);
        }
    }

    private void OnLink(object sender, RequestNavigateEventArgs e)
    {
        Open(e.Uri.AbsoluteUri);
        // Marks the navigation handled, so the browser launch above is the only response to the
        // click.
        e.Handled = true;
    }

    private void OnClose(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
