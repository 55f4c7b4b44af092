/*
 * Renders the window of a desktop client that offers its internet connection as a proxy node, and
 * sends the user's commands to a background agent over IPC. Status pushes arrive in OnStatus,
 * which picks the error banner, the sign-in and consent flow, or the navigated view. It then fills
 * the dashboard and, once per visit to Settings, the settings form. Sign-in leads to the consent
 * form, whose submit sends a Register command. The other buttons send sharing, stop, limits,
 * preferences and unregister commands. The fields _view, _onboarding, _status and _settingsLoaded
 * carry state between these handlers and the next status push.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Ralmetor.Core.Agent;
using Ralmetor.Core.Api;
using Ralmetor.Core.Ipc;
using Ralmetor.Core.Model;
using PasswordBox = System.Windows.Controls.PasswordBox;
using TextBox = System.Windows.Controls.TextBox;

namespace Ralmetor.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Tag of the last chosen navigation button; OnStatus maps "Settings", "Account" and "Help" to
    /// their views and any other value to the dashboard.
    /// </summary>
    private string _view = "Dashboard";
    /// <summary>
    /// True while the sign-in and consent flow owns the window; it stops OnStatus from replacing
    /// the login or consent view on every push.
    /// </summary>
    private bool _onboarding;
    private ConsentInfo? _consent;
    /// <summary>
    /// Last status received, null after an agent error; Nav_Checked replays it and
    /// ToggleSharing_Click reads it.
    /// </summary>
    private NodeStatus? _status;
    /// <summary>
    /// Stops LoadSettings from overwriting the form on every push while the user edits it;
    /// Nav_Checked clears it so choosing Settings again reloads the current limits.
    /// </summary>
    private bool _settingsLoaded;

    public MainWindow()
    {
        InitializeComponent();
        VersionText.Text = "Version " + NodeAgent.ClientVersion;
        LoginApiUrl.Text = App.Session.ApiUrl;
        LoginEmail.Text = App.Session.Email ?? "";
        OnbDeviceName.Text = Environment.MachineName;
        App.Current.StatusUpdated += OnStatus;
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // Cancelling the close keeps this window object alive so it can be shown again later.
        e.Cancel = true;
        Hide(); // background operation continues
        App.Current.HintTray();
    }

    /// <summary>
    /// FindResource throws if the key is missing, and the cast throws if the resource is not a
    /// Brush.
    /// </summary>
    private Brush Res(string key) => (Brush)FindResource(key);

    // ------------------------------------------------------------- status --

    private void OnStatus(NodeStatus? s, string? error)
    {
        _status = s;
        // A null status means no usable status came from the agent, so the error banner shows and
        // all six views are collapsed.
        ServiceError.Visibility = s == null ? Visibility.Visible : Visibility.Collapsed;
        ServiceErrorText.Text = error ?? "";

        // Resetting _onboarding here means a later push for an unregistered node starts the flow
        // again at the login view.
        if (s == null) { _onboarding = false; ShowOnly(null); return; }

        if (!s.Registered)
        {
            // Only the first unregistered push switches to the login view; later pushes leave the
            // login or consent view the user has reached in place.
            if (!_onboarding)
            {
                _onboarding = true;
                ShowOnly(LoginView);
            }
            NavPanel.IsEnabled = false;
            return;
        }

        // RemoveDevice_Click sets _onboarding and shows the login view while the node is still
        // registered, so registered pushes must not swap that view away.
        if (_onboarding && LoginView.Visibility == Visibility.Visible) return; // sign-in for removing the device
        _onboarding = false;
        NavPanel.IsEnabled = true;
        var view = _view switch
        {
            "Settings" => SettingsView, "Account" => AccountView, "Help" => HelpView,
            _ => DashboardView
        };
        ShowOnly(view);
        RenderDashboard(s);
        // Settings are loaded from the first registered push after the flag was cleared and then
        // left alone until Nav_Checked clears it again.
        if (!_settingsLoaded) LoadSettings(s);
        // Falls back from the agent's account email to the session email, then to a dash.
        AccEmail.Text = s.AccountEmail ?? App.Session.Email ?? "–";
        AccServer.Text = s.ApiUrl ?? App.Session.ApiUrl;
    }

    private void RenderDashboard(NodeStatus s)
    {
        string title, detail;
        Brush color;
        // Active proxy use replaces the state-based title, detail and colour entirely.
        if (s.InUse)
        {
            title = "Freigabe aktiv – Ihr Anschluss wird gerade genutzt";
            detail = $"{s.ActiveConnections} fremde Proxy-Verbindung(en) laufen über Ihren Internetanschluss.";
            color = Res("Live");
        }
        else
        {
            title = s.Stopped ? "Node gestoppt" : Texts.State(s.State);
            // Green where traffic may flow, amber for connected, paused or connecting, red for
            // revoked or error, muted for anything else such as OFFLINE.
            color = s.State switch
            {
                "AVAILABLE" or "BUSY" => Res("Live"),
                "CONNECTED" or "PAUSED" or "CONNECTING" => Res("Warn"),
                "REVOKED" or "ERROR" => Res("Danger"),
                _ => Res("Muted"),
            };
            // The first matching arm wins, so the guarded PAUSED arm must come before the plain
            // one; a reason starting with "consent required" (ordinal, case-sensitive) gets the
            // consent hint, any other reason is appended. OFFLINE while stopped falls through to
            // the StateReason default.
            detail = s.State switch
            {
                "AVAILABLE" => "Ihr Anschluss ist freigegeben. Derzeit wird kein fremder Verkehr übertragen.",
                "PAUSED" when (s.StateReason ?? "").StartsWith("consent required", StringComparison.Ordinal) =>
                    "Die Freigabebedingungen wurden aktualisiert (Punkte-Belohnung, kein Volumenlimit). " +
                    "Bitte bestätigen Sie sie im Node-Konto auf der Website – über „Punkte ansehen“.",
                "PAUSED" => "Es wird kein fremder Verkehr über Ihren Anschluss geleitet." +
                            (s.StateReason is null ? "" : $" Grund: {s.StateReason}."),
                "OFFLINE" when !s.Stopped => "Die Verbindung zum Ralmetor-Netz ist getrennt. Aktivieren Sie die Node, um wieder zu teilen.",
                "CONNECTING" => "Keine Verbindung zum Ralmetor-Netz. Es wird automatisch neu verbunden." +
                                (s.LastError != null ? $" ({s.LastError})" : ""),
                "REVOKED" => "Dieses Gerät wurde widerrufen. Registrieren Sie es erneut, um wieder teilzunehmen.",
                _ => s.StateReason ?? "",
            };
        }
        StatusTitle.Text = title;
        StatusDetail.Text = detail;
        StatusDot.Fill = color;
        StatusBanner.BorderBrush = s.InUse ? Res("Live") : Res("Line");

        ValNodeId.Text = s.DisplayId ?? "–";
        ValCountry.Text = Texts.Country(s.Country);
        ValIp.Text = s.PublicIp ?? "–";
        // Kbps divided by 1000 gives Mbit/s with at most one decimal: 2500 shows as 2.5 (2,5 under
        // a German culture) and 10000 as 10.
        ValBandwidth.Text = $"↑ {s.Limits.MaxUploadKbps / 1000.0:0.#} · ↓ {s.Limits.MaxDownloadKbps / 1000.0:0.#} Mbit/s";
        ValUsage.Text = s.InUse ? "Wird genutzt" : (s.State == "AVAILABLE" ? "Bereit" : "–");
        ValUptime.Text = s.TunnelConnected ? Texts.Duration(s.UptimeSeconds) : "–";

        // A stopped node counts as not sharing even with the sharing flag set; ToggleSharing_Click
        // uses the same rule to decide whether to enable.
        var sharing = s.SharingEnabled && !s.Stopped;
        ToggleSharingButton.Content = sharing ? "NODE PAUSIEREN" : "NODE AKTIVIEREN";
        ToggleSharingButton.Style = (Style)FindResource(sharing ? "BaseButton" : "Primary");
        // A revoked node cannot be toggled or stopped; a stopped node cannot be stopped again.
        ToggleSharingButton.IsEnabled = !s.Revoked;
        StopButton.IsEnabled = !s.Stopped && !s.Revoked;
        DashboardHint.Text = sharing
            ? "Sie können die Freigabe jederzeit pausieren. Laufende Verbindungen werden dann sofort beendet."
            : "Die Freigabe ist aus. Erst wenn Sie „Node aktivieren“ wählen, kann fremder Verkehr über Ihren Anschluss laufen.";
    }

    private void ShowOnly(UIElement? v)
    {
        // Exactly the passed element becomes visible; null or any element outside this list
        // collapses all six.
        foreach (var c in new UIElement[] { LoginView, ConsentView, DashboardView, SettingsView, AccountView, HelpView })
            c.Visibility = ReferenceEquals(c, v) ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Nav_Checked(object sender, RoutedEventArgs e)
    {
        if (sender is RadioButton rb && rb.Tag is string tag)
        {
            _view = tag;
            if (tag == "Settings") _settingsLoaded = false;
            // Re-renders at once from the cached status instead of waiting for the next push;
            // skipped when unregistered so the onboarding views stay in place.
            if (_status?.Registered == true) OnStatus(_status, null);
        }
    }

    /// <summary>
    /// Goes through the radio button's checked state rather than setting _view directly, so the
    /// navigation buttons stay in step with the shown view.
    /// </summary>
    private void GoSettings_Click(object sender, RoutedEventArgs e) => NavSettings.IsChecked = true;

    // ----------------------------------------------------------- onboarding --

    private async void Login_Click(object sender, RoutedEventArgs e)
    {
        LoginError.Text = "";
        LoginButton.IsEnabled = false;
        try
        {
            if (Uri.TryCreate(LoginApiUrl.Text.Trim(), UriKind.Absolute, out var u)) App.Session.ApiUrl = u.ToString().TrimEnd('/');
            // The one-time code is sent only once the OTP panel was revealed by an earlier
            // otp_required error.
            var result = await App.Session.LoginAsync(
                LoginEmail.Text.Trim(),
                LoginPassword.Password,
                LoginOtpPanel.Visibility == Visibility.Visible ? LoginOtp.Text.Trim() : null);
            // The password and code are cleared only on success; after an exception they stay for
            // a retry.
            LoginPassword.Clear();
            LoginOtp.Clear();
            LoginOtpPanel.Visibility = Visibility.Collapsed;
            // An unverified account ends here without fetching consent, leaving the login view
            // shown.
            if (!result.EmailVerified)
            {
                LoginError.Text = "Bitte bestätigen Sie zuerst Ihre E-Mail-Adresse (Link in der Willkommens-E-Mail).";
                return;
            }
            _consent = await App.Session.Api().GetConsentAsync();
            ConsentText.Text = _consent.Text;
            // All three boxes start unchecked, so each registration needs fresh explicit
            // agreement.
            ConsentAccept.IsChecked = ConsentLimits.IsChecked = ConsentAuthorized.IsChecked = false;
            ShowOnly(ConsentView);
        }
        catch (ApiException ex) when (ex.Code == "otp_required")
        {
            // Reveals the code field; the next click sends its contents along with the password.
            LoginOtpPanel.Visibility = Visibility.Visible;
            LoginOtp.Focus();
            LoginError.Text = "Bitte den Code aus Ihrer Authenticator-App eingeben.";
        }
        catch (ApiException ex) when (ex.Code == "otp_invalid") { LoginError.Text = "Der Zwei-Faktor-Code ist nicht gültig."; }
        catch (ApiException ex) { LoginError.Text = ex.Message; }
        catch (Exception ex) { LoginError.Text = "Anmeldung fehlgeschlagen: " + ex.Message; }
        finally { LoginButton.IsEnabled = true; }
    }

    private void Register_Click(object sender, RoutedEventArgs e) => Open(App.Session.PortalUrl + "/register?source=node-app");
    private void CancelOnboarding_Click(object sender, RoutedEventArgs e) => ShowOnly(LoginView);

    private async void RegisterNode_Click(object sender, RoutedEventArgs e)
    {
        ConsentError.Text = "";
        // All three consent boxes must be ticked before any limits are parsed or the agent is
        // contacted.
        if (ConsentAccept.IsChecked != true || ConsentLimits.IsChecked != true || ConsentAuthorized.IsChecked != true)
        {
            ConsentError.Text = "Bitte bestätigen Sie alle drei Punkte. Ohne ausdrückliche Zustimmung wird das Gerät nicht registriert.";
            return;
        }
        // TryNum rejects zero and negative values as well as unparsable text.
        if (!TryNum(OnbUp.Text, out var up) || !TryNum(OnbDown.Text, out var down))
        {
            ConsentError.Text = "Bitte gültige Zahlen für die Limits eingeben.";
            return;
        }
        // When consent was fetched, its default limits object is reused and only the volume and
        // bandwidth fields are overwritten in it.
        var limits = _consent?.DefaultLimits ?? new NodeLimits();
        limits.MonthlyLimitBytes = 0; // no data volume limit
        // Mbit/s to Kbps: 2.5 becomes 2500, and any fraction of a Kbps is cut off by the cast.
        limits.MaxUploadKbps = (int)(up * 1000);
        limits.MaxDownloadKbps = (int)(down * 1000);
        var problems = limits.Validate();
        if (problems.Count > 0) { ConsentError.Text = string.Join(" ", problems); return; }

        // A null token means the session cannot authenticate, so the user is sent back to the
        // login view before the button is disabled.
        var token = await App.Session.EnsureTokenAsync();
        if (token == null) { ShowOnly(LoginView); return; }

        RegisterNodeButton.IsEnabled = false;
        try
        {
            // Registration gets a 60000 ms IPC timeout and carries the terms version and consent
            // text hash from the fetched consent.
            var resp = await App.Ipc.SendAsync(IpcTypes.Register, new RegisterCommand
            {
                ApiUrl = App.Session.ApiUrl,
                AccessToken = token,
                AccountEmail = App.Session.Email ?? "",
                DeviceName = string.IsNullOrWhiteSpace(OnbDeviceName.Text) ? Environment.MachineName : OnbDeviceName.Text.Trim(),
                Limits = limits,
                Consent = new ConsentPayload
                {
                    Accepted = true,
                    BandwidthAcknowledged = true,
                    AuthorizedForConnection = true,
                    TermsVersion = _consent!.TermsVersion,
                    ConsentTextSha256 = _consent.Sha256
                }
            }, timeoutMs: 60000);
            // An error reply leaves the consent form open with the agent's message.
            if (!resp.Ok) { ConsentError.Text = resp.Error; return; }
            // Dashboard is chosen here, but the registered views only appear once a status push
            // reports the node as registered.
            _onboarding = false;
            _view = "Dashboard";
            NavDashboard.IsChecked = true;
        }
        catch (Exception ex)
        {
            ConsentError.Text = ex.Message;
        }
        finally { RegisterNodeButton.IsEnabled = true; }
    }

    // ---------------------------------------------------------------- commands --

    private async void ToggleSharing_Click(object sender, RoutedEventArgs e)
    {
        if (_status == null) return;
        // Enables when sharing is off or the node is stopped, otherwise pauses; only enabling asks
        // for confirmation.
        var enable = !_status.SharingEnabled || _status.Stopped;
        if (enable)
        {
            var ok = MessageBox.Show(this,
                "Ab jetzt können Ralmetor-Kunden über Ihren Internetanschluss öffentliche Websites aufrufen – innerhalb Ihrer Limits. Sie können jederzeit pausieren.\n\nFreigabe aktivieren?",
                "Node aktivieren", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (ok != MessageBoxResult.Yes) return;
        }
        await App.SafeIpc(IpcTypes.SetSharing, new { Enabled = enable });
    }

    private async void Stop_Click(object sender, RoutedEventArgs e) => await App.SafeIpc(IpcTypes.Stop);

    private void LoadSettings(NodeStatus s)
    {
        var l = s.Limits;
        // Values are shown in the current culture; TryNum later accepts either comma or dot.
        SetUp.Text = (l.MaxUploadKbps / 1000.0).ToString("0.##", CultureInfo.CurrentCulture);
        SetDown.Text = (l.MaxDownloadKbps / 1000.0).ToString("0.##", CultureInfo.CurrentCulture);
        SetConns.Text = l.MaxConcurrentConns.ToString(CultureInfo.CurrentCulture);
        // Seconds become whole minutes, truncated: 90 seconds shows as 1.
        SetDuration.Text = (l.MaxConnDurationSec / 60).ToString(CultureInfo.CurrentCulture);
        SetPauseLoad.IsChecked = l.PauseOnSystemLoad;
        SetScheduleEnabled.IsChecked = l.Schedule.Enabled;
        // Only the first schedule window is edited; without one the form falls back to 08:00 to
        // 22:00.
        var w = l.Schedule.Windows.FirstOrDefault();
        SetStart.Text = w?.Start ?? "08:00";
        SetEnd.Text = w?.End ?? "22:00";
        // Each child of WeekdayPanel is cast to CheckBox and its Tag parsed as a day number; no
        // window, or an empty weekday list, checks every day.
        foreach (CheckBox cb in WeekdayPanel.Children)
            cb.IsChecked = w == null || w.Weekdays.Count == 0 || w.Weekdays.Contains(int.Parse((string)cb.Tag));
        SetAutostart.IsChecked = AppSession.AutostartEnabled;
        SetNotifications.IsChecked = s.Notifications;
        _settingsLoaded = true;
    }

    private async void SaveSettings_Click(object sender, RoutedEventArgs e)
    {
        SettingsMessage.Foreground = Res("Danger");
        // Connection count and minutes are parsed in the current culture and may be zero or
        // negative here; Validate judges them.
        if (!TryNum(SetUp.Text, out var up) || !TryNum(SetDown.Text, out var down) ||
            !int.TryParse(SetConns.Text, out var conns) || !int.TryParse(SetDuration.Text, out var mins))
        {
            SettingsMessage.Text = "Bitte gültige Zahlen eingeben.";
            return;
        }
        var weekdays = WeekdayPanel.Children.OfType<CheckBox>()
            .Where(c => c.IsChecked == true).Select(c => int.Parse((string)c.Tag)).ToList();
        // Builds fresh limits with exactly one schedule window, even when the schedule is off,
        // tagged with the local time zone id.
        var limits = new NodeLimits
        {
            MonthlyLimitBytes = 0, // no data volume limit anymore – points-based
            MaxUploadKbps = (int)(up * 1000),
            MaxDownloadKbps = (int)(down * 1000),
            MaxConcurrentConns = conns,
            MaxConnDurationSec = mins * 60,
            PauseOnSystemLoad = SetPauseLoad.IsChecked == true,
            Schedule = new NodeSchedule
            {
                Enabled = SetScheduleEnabled.IsChecked == true,
                Timezone = TimeZoneInfo.Local.Id,
                Windows = new List<ScheduleWindowModel>
                {
                    new ScheduleWindowModel { Start = SetStart.Text.Trim(), End = SetEnd.Text.Trim(), Weekdays = weekdays }
                }
            }
        };
        var problems = limits.Validate();
        if (problems.Count > 0) { SettingsMessage.Text = string.Join(" ", problems); return; }

        // A failure to change autostart is swallowed and does not stop the limits from being sent.
        try { AppSession.AutostartEnabled = SetAutostart.IsChecked == true; } catch { /* best effort */ }
        // Preferences are sent even if the limits reply failed; the success message needs both
        // replies to be Ok.
        var limitsResp = await App.SafeIpc(IpcTypes.UpdateLimits, limits);
        var preferencesResp = await App.SafeIpc(IpcTypes.SetPreferences, new PreferencesCommand { Notifications = SetNotifications.IsChecked == true });
        if (limitsResp?.Ok == true && preferencesResp?.Ok == true)
        {
            SettingsMessage.Foreground = Res("Live");
            SettingsMessage.Text = "Gespeichert. Die Limits gelten ab sofort.";
        }
    }

    // ---------------------------------------------------------------- account --

    private void OpenPortal_Click(object sender, RoutedEventArgs e) => Open(App.Session.PortalUrl + "/node");

    private void Logout_Click(object sender, RoutedEventArgs e)
    {
        App.Session.Logout();
        MessageBox.Show(this, "Abgemeldet. Die Node läuft mit ihrem Gerätezertifikat weiter, solange Sie sie nicht pausieren oder entfernen.", "BriraTro");
    }

    private async void RemoveDevice_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(this, "Gerät wirklich entfernen? Die Freigabe wird sofort beendet und alle Schlüssel werden gelöscht.",
                "Gerät entfernen", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        // The agent needs an access token to remove the device from the account as well.
        var token = await App.Session.EnsureTokenAsync();
        if (token == null)
        {
            MessageBox.Show(this, "Bitte melden Sie sich erneut an, damit das Gerät auch aus Ihrem Account entfernt wird.", "BriraTro");
            // Setting _onboarding with the login view visible makes OnStatus keep that view
            // although the node is still registered.
            _onboarding = true;
            NavPanel.IsEnabled = false;
            ShowOnly(LoginView);
            return;
        }
        // Only a successful reply shows the confirmation.
        var resp = await App.SafeIpc(IpcTypes.Unregister, new UnregisterCommand { AccessToken = token });
        if (resp?.Ok == true)
            MessageBox.Show(this, "Das Gerät wurde entfernt.", "BriraTro");
    }

    // ------------------------------------------------------------------- help --

    private void OpenDocs_Click(object sender, RoutedEventArgs e) => Open(App.Session.PortalUrl + "/docs/node");
    private void OpenSupport_Click(object sender, RoutedEventArgs e) => Open(App.Session.PortalUrl + "/dashboard/support");

    private void OpenLogs_Click(object sender, RoutedEventArgs e)
    {
        // Embedded mode keeps logs under per-user local application data; otherwise they are in
        // machine-wide program data.
        var dir = App.Embedded
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Ralmetor", "Node", "logs")
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Ralmetor", "logs");
        if (Directory.Exists(dir)) Open(dir);
        else MessageBox.Show(this, $"Die Protokolle liegen in {dir} (Administratorrechte erforderlich).", "BriraTro");
    }

    private void Uninstall_Click(object sender, RoutedEventArgs e)
    {
        var setup = Path.Combine(AppContext.BaseDirectory, "unins000.exe");
        // Without the uninstaller next to the executable, the Windows apps settings page opens
        // instead; with it, the app shuts down right after launching it.
        if (File.Exists(setup)) { Process.Start(new ProcessStartInfo(setup) { UseShellExecute = true }); Application.Current.Shutdown(); }
        else Open("ms-settings:appsfeatures");
    }

    private static void Open(string target)
    {
        // Shell execution lets a URL, a folder or an ms-settings URI open with its registered
        // handler; any failure is ignored.
        try { Process.Start(new ProcessStartInfo(target) { UseShellExecute = true }); }
        catch (Exception) { /* no browser / path */ }
    }

    /// <summary>
    /// Commas become dots before an invariant parse, so "2,5" and "2.5" both give 2.5, while
    /// "1.000,5" fails; only values above zero pass.
    /// </summary>
    private static bool TryNum(string s, out double v) =>
        double.TryParse(s.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out v) && v > 0;
}
