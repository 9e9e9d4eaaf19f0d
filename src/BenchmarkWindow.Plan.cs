/*
 * Works out which user and plan the benchmark window runs under, recolors the window to match, and
 * handles window lifetime and the run-lock overlay. On load, InitializePlanAsync takes the email
 * and plan from UserSession. If those are blank, it falls back to application properties, then a
 * session file, then environment variables. A profile API call and a database lookup can then
 * override those values. Each stage writes its result back through CacheSessionContext. The
 * resolved plan feeds HasProAccess, and the Accent* properties choose the gold palette only when
 * both _hasProAccess and _isProMode are true, so ApplyBenchmarkTheme must run again after either
 * changes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace GalvaZa
{
    public partial class BenchmarkWindow : Window
    {
        // This is a paid/partial-content feature. When a valid local session exists,
        // the window uses that session first instead of showing stale guest state.
        private string _currentPlan = "free";
        /// <summary>
        /// An empty string means no user was found; UpdatePlanUi then shows the guest label instead
        /// of an address.
        /// </summary>
        private string _currentUserEmail = "";

        /// <summary>
        /// Has no visual effect on its own: every Pro-only color and label also checks
        /// _hasProAccess, so a free plan stays green even when this is true.
        /// </summary>
        private bool _isProMode = false;
        /// <summary>
        /// Read by InteractionBlockedByRun to gate input and by RefreshLiveAccentState to choose
        /// between the lit and idle dot color.
        /// </summary>
        private bool _isRunning = false;
        private bool _showingSummary = false;
        private string _selectedTest;
        private string _selectedFreeTest;

        // Pro access for this session: plan pro / enterprise unlocks the Pro visuals.
        private bool _hasProAccess = false;

        // Automatic guide glass — streamlined Free/Pro tooltip.
        private bool _infoBubbleLocked = false;
        private bool _infoBubbleForPro = false;
        private string _infoBubbleTargetKey;

        private bool _continuousMonitorActive = false;
        private DispatcherTimer _continuousMonitorTimer;
        private NetworkInterface _activeNetworkInterface;
        private long _prevBytesReceived = 0;
        private long _prevBytesSent = 0;
        private DateTime _prevNetworkSampleAt;
        /// <summary>
        /// Last idle, kernel and user totals, held as ulong to match the 64-bit FILETIME counters
        /// that GetSystemTimes fills.
        /// </summary>
        private ulong _prevIdleTime = 0;
        private ulong _prevKernelTime = 0;
        private ulong _prevUserTime = 0;

        private BenchmarkSession _prevSession;
        private BenchmarkSession _currentSession;

        /// <summary>
        /// Keyed by string; each key keeps a list of results, while _lastResults below keeps only
        /// one result per key.
        /// </summary>
        private readonly Dictionary<string, List<ProTestResult>> _proHistory = new();
        private readonly Dictionary<string, ProTestResult> _lastResults = new();
        /// <summary>
        /// Dedicated lock object that sits alongside the live-data queue; Queue&lt;T&gt; itself
        /// does no locking.
        /// </summary>
        private readonly object _liveSync = new();
        private readonly Queue<double> _liveData = new();
        private const int LiveSamples = 80;
        /// <summary>
        /// The Free buffer is half the Pro buffer: 128 MB versus 256 MB.
        /// </summary>
        private const int FreeRamBufferMb = 128;
        private const int ProRamBufferMb = 256;
        private string _liveUnit = "";
        private DispatcherTimer _liveTimer;
        private Stopwatch _runStopwatch;
        private double _liveLatestValue;

        /// <summary>
        /// An NTSTATUS return of 0 means success; the three values are reported in 100-nanosecond
        /// units.
        /// </summary>
        [DllImport("ntdll.dll")] private static extern int NtQueryTimerResolution(out uint min, out uint max, out uint cur);
        /// <summary>
        /// The three times are cumulative since boot, and the kernel time includes idle time, so
        /// idle must be subtracted from kernel plus user to get busy time.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)] private static extern bool GetSystemTimes(out FILETIME lpIdleTime, out FILETIME lpKernelTime, out FILETIME lpUserTime);
        /// <summary>
        /// MEMORYSTATUSEX is passed without ref and marked [In, Out], so it has to be a class; its
        /// length field must be set before the call or the call fails.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool GlobalMemoryStatusEx([In, Out] MEMORYSTATUSEX lpBuffer);

        /// <summary>
        /// BuildLayout runs first so that the named elements used by the Loaded and Closed handlers
        /// already exist when those events fire.
        /// </summary>
        public BenchmarkWindow()
        {
            BuildLayout();
            FeatureWindowRuntime.Attach(this, true, true, true);
            Loaded += BenchmarkWindow_Loaded;
            Closed += BenchmarkWindow_Closed;
        }

        // ── Window Init ───────────────────────────────────────────────
        private async void BenchmarkWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Starts in the Free view with an idle progress state; buttons and theme are applied
            // only after the plan is known, so the colors reflect the resolved plan.
            SetMode(false);
            ResetContinuousMonitorUi();
            UpdateProProgress(0, "Idle");
            BenchmarkNotesText.Text = "Select a card to inspect what it measures, then click Run Selected. Use Run All to benchmark the full Free pack and compare before/after AlsaNo optimizations.";
            // The window is already shown while this awaits the network and database lookups, so
            // the initial Free state stays visible until they finish.
            await InitializePlanAsync();
            SetButtons(true);
            ApplyBenchmarkTheme();
        }

        private void BenchmarkWindow_Closed(object sender, EventArgs e)
        {
            // Stops both timer-driven activities so their ticks don't keep running against a
            // closed window.
            StopLive();
            StopContinuousMonitor();
        }
        private void TopBar_MouseLeftButtonDown(object s, MouseButtonEventArgs e)
        {
            // A double-click toggles maximize and returns before DragMove; otherwise the
            // left-button press starts a window drag.
            if (e.ClickCount == 2) { ToggleState(); return; } DragMove();
        }

        // ── Plan / Account Resolution ─────────────────────────────────
        private async Task<ApiProfileSnapshot> TryLoadProfileFromApiAsync()
        {
            try
            {
                // Without a bearer token the method returns null at once, so guests never make the
                // request.
                if (!UserSession.HasToken || string.IsNullOrWhiteSpace("https://benchmark-server.example/api"))
                    return null;

                var req = new HttpRequestMessage(HttpMethod.Get, "https://benchmark-server.example/api/user/me");
                req.Headers.Add("Authorization", "Bearer " + UserSession.Token);
                using var resp = await _http.SendAsync(req);
                // Any non-success status yields null, which leaves the locally resolved email and
                // plan in place.
                if (!resp.IsSuccessStatusCode)
                    return null;

                var json = await resp.Content.ReadAsStringAsync();
                using var doc = JsonDocument.Parse(json);

                // Missing or JSON-null fields become "", which InitializePlanAsync treats as "no
                // value" and skips.
                return new ApiProfileSnapshot
                {
                    Email = doc.RootElement.TryGetProperty("email", out var emailEl) ? (emailEl.GetString() ?? "") : "",
                    Plan = doc.RootElement.TryGetProperty("plan", out var planEl) ? (planEl.GetString() ?? "") : ""
                };
            }
            catch (Exception)
            {
                // Network errors, JSON parse errors and non-string fields all end up here as null,
                // the same as "no profile".
                return null;
            }
        }

        /// <summary>
        /// Writes the same email under five keys and the plan under four; these are exactly the
        /// keys, in the same order, that the TryResolve methods read back. A null plan is stored as
        /// "free".
        /// </summary>
        private void CacheSessionContext()
        {
            try
            {
                if (Application.Current?.Properties == null)
                    return;

                Application.Current.Properties["CurrentUserEmail"] = _currentUserEmail ?? "";
                Application.Current.Properties["AlsaNo_UserEmail"] = _currentUserEmail ?? "";
                Application.Current.Properties["UserEmail"] = _currentUserEmail ?? "";
                Application.Current.Properties["user_email"] = _currentUserEmail ?? "";
                Application.Current.Properties["email"] = _currentUserEmail ?? "";
                Application.Current.Properties["CurrentUserPlan"] = _currentPlan ?? "free";
                Application.Current.Properties["AlsaNo_UserPlan"] = _currentPlan ?? "free";
                Application.Current.Properties["UserPlan"] = _currentPlan ?? "free";
                Application.Current.Properties["plan"] = _currentPlan ?? "free";
            }
            catch (Exception)
            {
            }
        }

        private static string NormalizeEmail(string email)
        {
            // Only trims the email; the case is kept, so " A@x " becomes "A@x".
            return string.IsNullOrWhiteSpace(email) ? "" : email.Trim();
        }

        private static string NormalizePlan(string plan)
        {
            // Trims and lowercases, turning blank into "free": " Pro " gives "pro", and null gives
            // "free".
            return string.IsNullOrWhiteSpace(plan) ? "free" : plan.Trim().ToLowerInvariant();
        }

        private static bool HasProAccess(string plan)
        {
            // Blank never grants access; otherwise " Enterprise " gives true and "premium" gives
            // false.
            if (string.IsNullOrWhiteSpace(plan))
                return false;

            var normalizedPlan = plan.Trim().ToLowerInvariant();
            return normalizedPlan == "pro" || normalizedPlan == "enterprise";
        }

        private Brush AccentBrush(string hex)
        {
            // ColorConverter throws on a malformed string; every caller here passes a literal hex
            // value.
            return new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        }

        private Color AccentColor(string hex)
        {
            return (Color)ColorConverter.ConvertFromString(hex);
        }

        /// <summary>
        /// Gold only when both flags hold. A Pro user on the Free tab, or a free user whose mode
        /// flag is set, gets green.
        /// </summary>
        private string AccentPrimaryHex => _hasProAccess && _isProMode ? "#FFC857" : "#00E676";
        private string AccentPrimaryBrightHex => _hasProAccess && _isProMode ? "#FFD76A" : "#00FF8C";
        private string AccentPanelHex => _hasProAccess && _isProMode ? "#160F03" : "#071108";
        private string AccentPanelHoverHex => _hasProAccess && _isProMode ? "#241806" : "#0D1F14";
        private string AccentBorderHex => _hasProAccess && _isProMode ? "#6D4B12" : "#123520";
        private string AccentDeepPanelHex => _hasProAccess && _isProMode ? "#1A1204" : "#08180C";
        private string AccentDeepBorderHex => _hasProAccess && _isProMode ? "#4A3206" : "#0E3020";
        private string AccentMutedHex => _hasProAccess && _isProMode ? "#A97812" : "#2E6A42";
        private string AccentSoftHex => _hasProAccess && _isProMode ? "#D9A441" : "#5A8A64";
        private string AccentIdleDotHex => _hasProAccess && _isProMode ? "#4A3206" : "#1A3A22";

        private void SetAccentResource(string key, string hex)
        {
            // Replacing the entry, rather than mutating the old brush, lets elements bound with
            // DynamicResource pick up the new brush; StaticResource bindings would keep the old
            // one.
            Resources[key] = new SolidColorBrush(AccentColor(hex));
        }

        private void ApplyBenchmarkTheme()
        {
            SetAccentResource("AccentPrimaryBrush", AccentPrimaryHex);
            SetAccentResource("AccentPrimaryBrightBrush", AccentPrimaryBrightHex);
            SetAccentResource("AccentPanelBrush", AccentPanelHex);
            SetAccentResource("AccentPanelHoverBrush", AccentPanelHoverHex);
            SetAccentResource("AccentBorderBrush", AccentBorderHex);
            SetAccentResource("AccentDeepPanelBrush", AccentDeepPanelHex);
            SetAccentResource("AccentDeepBorderBrush", AccentDeepBorderHex);
            SetAccentResource("AccentMutedBrush", AccentMutedHex);
            SetAccentResource("AccentSoftBrush", AccentSoftHex);
            SetAccentResource("AccentIdleDotBrush", AccentIdleDotHex);
            // Overriding the system highlight keys makes selected list items follow the palette;
            // the control and window brushes are fixed to near-black in both modes.
            Resources[SystemColors.HighlightBrushKey] = AccentBrush(_hasProAccess && _isProMode ? "#241806" : "#0A1A0E");
            Resources[SystemColors.HighlightTextBrushKey] = AccentBrush(AccentPrimaryHex);
            Resources[SystemColors.ControlBrushKey] = AccentBrush("#060606");
            Resources[SystemColors.WindowBrushKey] = AccentBrush("#060606");

            // TopAccentDot and its shadow are null-checked, but LiveValueText and ProLiveValueText
            // are not, so those two must exist whenever this runs.
            if (TopAccentDot != null)
                TopAccentDot.Fill = AccentBrush(AccentPrimaryHex);

            if (TopAccentDot?.Effect is DropShadowEffect topDotEffect)
                topDotEffect.Color = AccentColor(AccentPrimaryHex);

            LiveValueText.Foreground = AccentBrush(AccentPrimaryHex);
            ProLiveValueText.Foreground = AccentBrush(AccentPrimaryHex);

            if (RunLockProgressBar != null)
                RunLockProgressBar.Foreground = AccentBrush(AccentPrimaryHex);

            // These three steps rely on the accent properties above, so they must follow the
            // resource updates.
            RefreshLiveAccentState();
            RefreshRunLockTheme();
            UpdateFreeCardSelection();
        }

        private void RefreshLiveAccentState()
        {
            // The dots show the primary color only while a run is active; otherwise they show the
            // dim idle color.
            var colorHex = _isRunning ? AccentPrimaryHex : AccentIdleDotHex;
            var color = AccentColor(colorHex);

            if (LiveDotBrush != null)
                LiveDotBrush.Color = color;

            if (ProLiveDotBrush != null)
                ProLiveDotBrush.Color = color;
        }

        /// <summary>
        /// Opens the overlay at 0% and reapplies the theme so the progress bar and mode label match
        /// the current mode.
        /// </summary>
        private void BeginBenchmarkLock(string title, string hint)
        {
            if (RunLockOverlay == null)
                return;

            RunLockOverlay.Visibility = Visibility.Visible;
            RunLockModeText.Text = _isProMode && _hasProAccess
                ? "PRO BENCHMARK RUNNING"
                : "FREE BENCHMARK RUNNING";
            RunLockTitleText.Text = title;
            RunLockHintText.Text = hint;
            RunLockProgressBar.Value = 0;
            RunLockProgressText.Text = "0%";
            ApplyBenchmarkTheme();
        }

        private void UpdateBenchmarkLock(double percent, string title = null, string hint = null)
        {
            if (RunLockOverlay == null)
                return;

            // Blank title or hint leaves the previous text, so progress-only updates can pass just
            // the percent.
            if (!string.IsNullOrWhiteSpace(title))
                RunLockTitleText.Text = title;

            if (!string.IsNullOrWhiteSpace(hint))
                RunLockHintText.Text = hint;

            // Clamps to 0–100 before display: 105.4 shows "100%", -3 shows "0%", and 42.6 shows
            // "43%". Math.Round uses banker's rounding, so 42.5 shows "42%".
            var clamped = Math.Max(0, Math.Min(100, percent));
            RunLockProgressBar.Value = clamped;
            RunLockProgressText.Text = ((int)Math.Round(clamped)).ToString() + "%";
        }

        private void EndBenchmarkLock()
        {
            if (RunLockOverlay == null)
                return;

            // Resets the bar as well as hiding the overlay, so a later BeginBenchmarkLock never
            // flashes the old value.
            RunLockOverlay.Visibility = Visibility.Collapsed;
            RunLockProgressBar.Value = 0;
            RunLockProgressText.Text = "0%";
        }

        private void RefreshRunLockTheme()
        {
            if (RunLockModeText == null)
                return;

            // Uses the same rule as BeginBenchmarkLock; running it from ApplyBenchmarkTheme keeps
            // the label right if the mode or plan changes while the overlay is open.
            RunLockModeText.Text = _isProMode && _hasProAccess
                ? "PRO BENCHMARK RUNNING"
                : "FREE BENCHMARK RUNNING";
        }

        private bool InteractionBlockedByRun()
        {
            // A single gate for input handlers; it blocks interaction while a run is active.
            return _isRunning;
        }

        private void MinimizeButton_Click(object s, RoutedEventArgs e) { WindowState = WindowState.Minimized; }
        private void MaximizeButton_Click(object s, RoutedEventArgs e) { ToggleState(); }
        private void CloseButton_Click(object s, RoutedEventArgs e) { Close(); }

        private void ToggleState() { WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized; }
        /// <summary>
        /// Precedence from lowest to highest is local sources, the API profile, then the database
        /// plan. For example, local "free", API "pro" and database "enterprise" end as
        /// "enterprise".
        /// </summary>
        private async Task InitializePlanAsync()
        {
            try
            {
                // UserSession wins when set; otherwise the TryResolve fallback chain runs. The
                // results are cached before any await.
                _currentUserEmail = NormalizeEmail(!string.IsNullOrWhiteSpace(UserSession.Email) ? UserSession.Email : TryResolveCurrentUserEmail());
                _currentPlan = NormalizePlan(!string.IsNullOrWhiteSpace(UserSession.Plan) ? UserSession.Plan : TryResolvePlanFromSession());
                CacheSessionContext();

                var apiProfile = await TryLoadProfileFromApiAsync();
                if (apiProfile != null)
                {
                    if (!string.IsNullOrWhiteSpace(apiProfile.Email))
                    {
                        _currentUserEmail = NormalizeEmail(apiProfile.Email);
                        // The API values are also pushed into UserSession, so other windows that
                        // read it see the refreshed profile.
                        UserSession.Email = _currentUserEmail;
                    }

                    if (!string.IsNullOrWhiteSpace(apiProfile.Plan))
                    {
                        _currentPlan = NormalizePlan(apiProfile.Plan);
                        UserSession.Plan = _currentPlan;
                    }

                    CacheSessionContext();
                }

                if (!string.IsNullOrWhiteSpace(_currentUserEmail))
                {
                    // The database lookup uses whichever email is final at this point, including
                    // one that the API just supplied.
                    var dbPlan = await TryLoadPlanFromDatabaseAsync(_currentUserEmail);
                    if (!string.IsNullOrWhiteSpace(dbPlan))
                    {
                        _currentPlan = NormalizePlan(dbPlan);
                        UserSession.Plan = _currentPlan;
                        CacheSessionContext();
                    }
                }

                _hasProAccess = HasProAccess(_currentPlan);
            }
            catch (Exception)
            {
                // The fallback reads only UserSession, which may already hold API values written
                // above before the failure.
                _currentUserEmail = NormalizeEmail(UserSession.Email);
                _currentPlan = NormalizePlan(UserSession.Plan);
                _hasProAccess = HasProAccess(_currentPlan);
            }

            // Runs on both the success and the failure path, so the badge and theme always update
            // once.
            UpdatePlanUi();
        }

        private void UpdatePlanUi()
        {
            // Recomputes access from _currentPlan, so this stays correct even when it is called
            // without InitializePlanAsync.
            _hasProAccess = HasProAccess(_currentPlan);

            PlanBadgeText.Text = _hasProAccess ? "PRO" : "FREE";
            PlanBadgeText.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(_hasProAccess ? "#FFC857" : "#00E676"));
            PlanEmailText.Text = string.IsNullOrWhiteSpace(_currentUserEmail)
                ? "local session / guest"
                : _currentUserEmail;

            // The lock glyph on the Pro tab is visible only for plans without Pro access.
            ProTabLockGlyph.Visibility = _hasProAccess ? Visibility.Collapsed : Visibility.Visible;

            SetButtons(true);
            ApplyBenchmarkTheme();
        }

        /// <summary>
        /// Checks in order: UserSession, application properties, the session file, then the
        /// environment variable. The first non-blank value is returned trimmed, and "" is returned
        /// when none is found.
        /// </summary>
        private string TryResolveCurrentUserEmail()
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(UserSession.Email))
                    return UserSession.Email.Trim();
            }
            catch { }

            try
            {
                if (Application.Current?.Properties != null)
                {
                    foreach (var key in new[] { "CurrentUserEmail", "AlsaNo_UserEmail", "UserEmail", "user_email", "email" })
                    {
                        if (Application.Current.Properties.Contains(key))
                        {
                            // Values that aren't strings become null through "as" and are skipped,
                            // so the next key is tried.
                            var value = Application.Current.Properties[key] as string;
                            if (!string.IsNullOrWhiteSpace(value))
                                return value.Trim();
                        }
                    }
                }
            }
            catch { }

            // Reached only when no property held an email; this may read from disk.
            var session = ReadSessionSnapshot();
            if (!string.IsNullOrWhiteSpace(session?.Email))
                return session.Email.Trim();

            var envEmail = Environment.GetEnvironmentVariable("ALSANO_USER_EMAIL");
            if (!string.IsNullOrWhiteSpace(envEmail))
                return envEmail.Trim();

            return "";
        }

        /// <summary>
        /// Same fallback order as the email resolver. It returns "" rather than "free", and the
        /// caller's NormalizePlan supplies the default.
        /// </summary>
        private string TryResolvePlanFromSession()
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(UserSession.Plan))
                    return UserSession.Plan.Trim();
            }
            catch { }

            try
            {
                if (Application.Current?.Properties != null)
                {
                    foreach (var key in new[] { "CurrentUserPlan", "AlsaNo_UserPlan", "UserPlan", "plan" })
                    {
                        if (Application.Current.Properties.Contains(key))
                        {
                            var value = Application.Current.Properties[key] as string;
                            if (!string.IsNullOrWhiteSpace(value))
                                return value.Trim();
                        }
                    }
                }
            }
            catch { }

            var session = ReadSessionSnapshot();
            if (!string.IsNullOrWhiteSpace(session?.Plan))
                return session.Plan.Trim();

            var envPlan = Environment.GetEnvironmentVariable("ALSANO_USER_PLAN");
            if (!string.IsNullOrWhiteSpace(envPlan))
                return envPlan.Trim();

            return "";
        }

        /// <summary>
        /// Tries each candidate path in turn. Missing, empty, unreadable or invalid files move on
        /// to the next path, and null means none worked.
        /// </summary>
        private SessionSnapshot ReadSessionSnapshot()
        {
            foreach (var sessionPath in GetSessionCandidatePaths())
            {
                try
                {
                    if (!File.Exists(sessionPath))
                        continue;

                    var content = File.ReadAllText(sessionPath);
                    if (string.IsNullOrWhiteSpace(content))
                        continue;

                    using var doc = JsonDocument.Parse(content);

                    string email = "";
                    string plan = "";

                    if (doc.RootElement.TryGetProperty("email", out var emailEl))
                        email = emailEl.GetString() ?? "";
                    if (doc.RootElement.TryGetProperty("plan", out var planEl))
                        plan = planEl.GetString() ?? "";

                    // The nested "user" object is read only when the top-level email is blank. Its
                    // plan then replaces the top-level plan:
                    // {"plan":"pro","user":{"email":"x","plan":"free"}} gives plan "free".
                    if (string.IsNullOrWhiteSpace(email) && doc.RootElement.TryGetProperty("user", out var userEl) && userEl.ValueKind == JsonValueKind.Object)
                    {
                        if (userEl.TryGetProperty("email", out var userEmailEl))
                            email = userEmailEl.GetString() ?? "";
                        if (userEl.TryGetProperty("plan", out var userPlanEl))
                            plan = userPlanEl.GetString() ?? "";
                    }

                    // The first file that parses is returned even if both fields are empty, so
                    // later paths are not consulted.
                    return new SessionSnapshot { Email = email ?? "", Plan = plan ?? "" };
                }
                catch (Exception)
                {
                }
            }

            return null;
        }
    }
}
