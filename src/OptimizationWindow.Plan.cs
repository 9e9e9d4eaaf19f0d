/*
 * Works out the signed-in account's email and plan tier, then restyles the window to match.
 * InitializePlanAsync first takes values from UserSession or local fallbacks: application
 * properties, session JSON files and environment variables. It then lets the profile API and then
 * a PostgreSQL users row overwrite them, in that order, copying each result back into UserSession
 * and Application.Current.Properties. UpdatePlanUi derives _hasProAccess from _currentPlan, sets
 * badge text, colors and lock visibility, and forces Free mode without Pro access.
 * ApplyModeVisualState and ApplyAccentTheme then swap the tree between a green and a gold palette
 * by matching known hex colors.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Collections;
using System.Management;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Win32;
using System.Text.Json.Serialization;



namespace GalvaZa
{
    public partial class OptimizationWindow : Window
    {
        /// <summary>
        /// Each later source overwrites the plan from the one before: the database beats the API,
        /// which beats session values. UpdatePlanUi runs once before the awaits, so cached values
        /// show at once, and again at the end. If anything inside the try throws, the catch
        /// rebuilds state from UserSession alone, which may already hold API values written further
        /// down.
        /// </summary>
        private async Task InitializePlanAsync(bool showFeedback = false)
        {
            try
            {
                _currentUserEmail = NormalizeEmail(!string.IsNullOrWhiteSpace(UserSession.Email) ? UserSession.Email : TryResolveCurrentUserEmail());
                // NormalizePlan maps blank to "free" and otherwise trims and lowercases, so " Pro
                // " becomes "pro".
                _currentPlan = NormalizePlan(!string.IsNullOrWhiteSpace(UserSession.Plan) ? UserSession.Plan : TryResolvePlanFromSession());

                // Publishing the provisional values before any await lets other code reading the
                // application properties see them while the network calls run.
                CacheSessionContext();
                UpdatePlanUi();

                // A null result means there was no token, a non-success status or a failure, and
                // the session-derived values then stand.
                var apiProfile = await TryLoadProfileFromApiAsync();
                if (apiProfile != null)
                {
                    // Blank API fields never erase values already resolved; they only replace them
                    // when present.
                    if (!string.IsNullOrWhiteSpace(apiProfile.Email))
                    {
                        _currentUserEmail = NormalizeEmail(apiProfile.Email);
                        UserSession.Email = _currentUserEmail;
                    }

                    if (!string.IsNullOrWhiteSpace(apiProfile.Plan))
                    {
                        _currentPlan = NormalizePlan(apiProfile.Plan);
                        UserSession.Plan = _currentPlan;
                    }

                    CacheSessionContext();
                }

                // The database lookup needs an email, so guest sessions skip it and keep the API
                // or session plan.
                if (!string.IsNullOrWhiteSpace(_currentUserEmail))
                {
                    var dbPlan = await TryLoadPlanFromDatabaseAsync(_currentUserEmail);

                    // The query coalesces a NULL plan to "free", so a matching row whose plan is
                    // NULL overrides an API "pro" with "free". No row gives null and leaves the
                    // plan as it was.
                    if (!string.IsNullOrWhiteSpace(dbPlan))
                    {
                        _currentPlan = NormalizePlan(dbPlan);
                        UserSession.Plan = _currentPlan;
                        CacheSessionContext();
                    }
                }

                // UpdatePlanUi recomputes this flag from _currentPlan as well; it is set here so
                // the catch path and the success path leave it consistent.
                _hasProAccess = HasProAccess(_currentPlan);
            }
            catch (Exception)
            {
                // The fallback reads only UserSession, not the file or environment sources, so
                // blank values end up as "" and "free".
                _currentUserEmail = NormalizeEmail(UserSession.Email);
                _currentPlan = NormalizePlan(UserSession.Plan);
                _hasProAccess = HasProAccess(_currentPlan);
            }

            // This may switch the window to Free mode when the resolved plan lacks Pro access.
            UpdatePlanUi();

            if (showFeedback)
            {
                // _currentPlan is already normalized, so "?? \"free\"" only guards null; a plan of
                // "enterprise" is shown as "ENTERPRISE".
                ShowDialog(
                    "Plan status refreshed",
                    _hasProAccess ? "Pro access confirmed." : "Free access confirmed.",
                    string.IsNullOrWhiteSpace(_currentUserEmail)
                        ? "No signed-in account was detected in the current session."
                        : $"Account: {_currentUserEmail}\nPlan: {(_currentPlan ?? "free").ToUpperInvariant()}"
                );
            }
        }


        /// <summary>
        /// Repeats the offline part of InitializePlanAsync, with no network, database, property
        /// cache or UI update. A caller must run UpdatePlanUi to show the result.
        /// </summary>
        private void PopulatePlanUiFromCachedSession()
        {
            _currentUserEmail = NormalizeEmail(!string.IsNullOrWhiteSpace(UserSession.Email) ? UserSession.Email : TryResolveCurrentUserEmail());
            _currentPlan = NormalizePlan(!string.IsNullOrWhiteSpace(UserSession.Plan) ? UserSession.Plan : TryResolvePlanFromSession());
            _hasProAccess = HasProAccess(_currentPlan);
        }

        /// <summary>
        /// Sends a bearer-authenticated GET and reads the top-level "email" and "plan" properties.
        /// A missing property becomes "". A non-string value makes GetString throw, which the catch
        /// turns into null.
        /// </summary>
        private async Task<ApiProfileSnapshot?> TryLoadProfileFromApiAsync()
        {
            try
            {
                // Without a session token no request is sent and the caller keeps its local
                // values.
                if (!UserSession.HasToken || string.IsNullOrWhiteSpace("https://api-server.example/api"))
                    return null;

                using var request = new HttpRequestMessage(HttpMethod.Get, "https://api-server.example/api/user/me");
                request.Headers.Add("Authorization", $"Bearer {UserSession.Token}");

                using var response = await _http.SendAsync(request);
                // Any non-2xx status is treated the same as no profile at all.
                if (!response.IsSuccessStatusCode)
                    return null;

                var json = await response.Content.ReadAsStringAsync();
                // Both strings are copied out of the document before the using disposes it,
                // because JsonElement values are unusable after disposal.
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;

                return new ApiProfileSnapshot
                {
                    Email = root.TryGetProperty("email", out var emailProp) ? (emailProp.GetString() ?? "") : "",
                    Plan = root.TryGetProperty("plan", out var planProp) ? (planProp.GetString() ?? "") : ""
                };
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Matches email case-insensitively by lowering both sides, with LIMIT 1 picking a single
        /// row when several differ only in case. It returns null for a blank email, no connection
        /// string, no row, or any connection or query exception.
        /// </summary>
        private async Task<string?> TryLoadPlanFromDatabaseAsync(string email)
        {
            if (string.IsNullOrWhiteSpace(email))
                return null;

            var connectionString = ResolveDbConnectionString();
            if (string.IsNullOrWhiteSpace(connectionString))
                return null;

            try
            {
                // await using closes and disposes the connection and command even when the query
                // throws into the catch.
                await using var conn = new Npgsql.NpgsqlConnection(connectionString);
                await conn.OpenAsync();

                await using var cmd = new Npgsql.NpgsqlCommand(@"
SELECT COALESCE(plan, 'free')
FROM users
WHERE LOWER(email) = LOWER(@email)
LIMIT 1;", conn);

                // The value goes in as a parameter rather than being spliced into the SQL text;
                // only surrounding whitespace is removed.
                cmd.Parameters.AddWithValue("@email", email.Trim());

                // ExecuteScalarAsync yields null when no row matches, which the caller reads as
                // "keep the current plan".
                var result = await cmd.ExecuteScalarAsync();
                return result?.ToString();
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the first non-blank value, trimmed: application property keys in list order,
        /// then environment variables in list order, else null. An exception while reading
        /// properties is swallowed so the environment lookup still runs.
        /// </summary>
        private string? ResolveDbConnectionString()
        {
            try
            {
                if (Application.Current?.Properties != null)
                {
                    string[] keys =
                    {
                        "AlsaNo_DbConnectionString",
                        "DbConnectionString",
                        "DatabaseUrl",
                        "DATABASE_URL"
                    };

                    foreach (var key in keys)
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
            catch
            {
            }

            string[] envKeys =
            {
                "ALSANO_DB_CONNECTION_STRING",
                "DATABASE_URL",
                "NEON_DATABASE_URL",
                "ALSANO_DATABASE_URL"
            };

            foreach (var key in envKeys)
            {
                var value = Environment.GetEnvironmentVariable(key);
                if (!string.IsNullOrWhiteSpace(value))
                    return value.Trim();
            }

            return null;
        }

        /// <summary>
        /// Writes the email under five keys and the plan under four, the same keys the two
        /// resolvers below search. This lets a later lookup in this process find them. A blank
        /// email is stored as "", which the readers skip because they ignore whitespace values.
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

        /// <summary>
        /// Fallback chain: UserSession, the property keys in order, the first usable session file,
        /// then one environment variable. Each hit is trimmed, and "" means nothing was found.
        /// </summary>
        private string TryResolveCurrentUserEmail()
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(UserSession.Email))
                    return UserSession.Email.Trim();
            }
            catch
            {
            }

            try
            {
                if (Application.Current?.Properties != null)
                {
                    string[] keys =
                    {
                        "CurrentUserEmail",
                        "AlsaNo_UserEmail",
                        "UserEmail",
                        "user_email",
                        "email"
                    };

                    foreach (var key in keys)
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
            catch
            {
            }

            var snapshot = ReadSessionSnapshot();
            if (!string.IsNullOrWhiteSpace(snapshot?.Email))
                return snapshot.Email.Trim();

            var env = Environment.GetEnvironmentVariable("ALSANO_USER_EMAIL");
            if (!string.IsNullOrWhiteSpace(env))
                return env.Trim();

            return "";
        }

        /// <summary>
        /// Same chain as the email resolver but for the plan. It returns "" rather than "free" so
        /// that NormalizePlan decides the default.
        /// </summary>
        private string TryResolvePlanFromSession()
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(UserSession.Plan))
                    return UserSession.Plan.Trim();
            }
            catch
            {
            }

            try
            {
                if (Application.Current?.Properties != null)
                {
                    string[] keys =
                    {
                        "CurrentUserPlan",
                        "AlsaNo_UserPlan",
                        "UserPlan",
                        "plan"
                    };

                    foreach (var key in keys)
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
            catch
            {
            }

            var snapshot = ReadSessionSnapshot();
            if (!string.IsNullOrWhiteSpace(snapshot?.Plan))
                return snapshot.Plan.Trim();

            var env = Environment.GetEnvironmentVariable("ALSANO_USER_PLAN");
            if (!string.IsNullOrWhiteSpace(env))
                return env.Trim();

            return "";
        }

        /// <summary>
        /// The first existing, non-blank, parseable file wins, even if it yields two empty strings;
        /// later files are then not read. Unreadable files, bad JSON and a non-object root all
        /// throw into the catch and move on to the next path.
        /// </summary>
        private SessionSnapshot? ReadSessionSnapshot()
        {
            foreach (var candidate in GetSessionCandidatePaths())
            {
                try
                {
                    if (!File.Exists(candidate))
                        continue;

                    var json = File.ReadAllText(candidate);
                    if (string.IsNullOrWhiteSpace(json))
                        continue;

                    using var doc = JsonDocument.Parse(json);
                    var root = doc.RootElement;

                    string email = "";
                    string plan = "";

                    if (root.TryGetProperty("email", out var emailProp))
                        email = emailProp.GetString() ?? "";

                    if (root.TryGetProperty("plan", out var planProp))
                        plan = planProp.GetString() ?? "";

                    // The nested "user" object is read only when the top-level email is blank, and
                    // its plan then overrides the top-level one. So
                    // {"plan":"pro","user":{"email":"x","plan":"free"}} gives email "x" and plan
                    // "free".
                    if (string.IsNullOrWhiteSpace(email))
                    {
                        if (root.TryGetProperty("user", out var userProp) &&
                            userProp.ValueKind == JsonValueKind.Object)
                        {
                            if (userProp.TryGetProperty("email", out var userEmail))
                                email = userEmail.GetString() ?? "";

                            if (userProp.TryGetProperty("plan", out var userPlan))
                                plan = userPlan.GetString() ?? "";
                        }
                    }

                    return new SessionSnapshot
                    {
                        Email = email,
                        Plan = plan
                    };
                }
                catch (Exception)
                {
                }
            }

            return null;
        }

        /// <summary>
        /// The order sets precedence: roaming profile, then local profile, then the application
        /// directory. Distinct drops repeats, for example when both folder lookups return the same
        /// path.
        /// </summary>
        private IEnumerable<string> GetSessionCandidatePaths()
        {
            var roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var baseDir = AppContext.BaseDirectory;

            return new[]
            {
                System.IO.Path.Combine(roaming, "AlsaNo", "session.json"),
                System.IO.Path.Combine(roaming, "AlsaNo", "user.json"),
                System.IO.Path.Combine(local, "AlsaNo", "session.json"),
                System.IO.Path.Combine(local, "AlsaNo", "user.json"),
                System.IO.Path.Combine(baseDir, "session.json"),
                System.IO.Path.Combine(baseDir, "user.json"),
                System.IO.Path.Combine(baseDir, "alsano_user.json")
            }.Distinct();
        }

        private static string NormalizeEmail(string email)
        {
            return string.IsNullOrWhiteSpace(email) ? "" : email.Trim();
        }

        private static string NormalizePlan(string plan)
        {
            return string.IsNullOrWhiteSpace(plan) ? "free" : plan.Trim().ToLowerInvariant();
        }

        /// <summary>
        /// Only "pro" and "enterprise" grant access after normalization: " Enterprise " gives true,
        /// while "premium" or a blank plan (mapped to "free") gives false.
        /// </summary>
        private static bool HasProAccess(string plan)
        {
            var normalized = NormalizePlan(plan);
            return normalized == "pro" || normalized == "enterprise";
        }

        /// <summary>
        /// Parses a hex string such as "#FFC857" into a new brush on every call. ColorConverter
        /// throws on text it cannot parse, and every caller here passes literals.
        /// </summary>
        private Brush B(string hex) => new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));

        /// <summary>
        /// Does nothing when the named border is not found, so missing badge elements in the layout
        /// are tolerated.
        /// </summary>
        private void SetBadgeBorder(string borderName, string backgroundHex, string borderHex)
        {
            var border = BR(borderName);
            if (border == null) return;

            border.Background = B(backgroundHex);
            border.BorderBrush = B(borderHex);
        }

        private void SetTextColor(string textName, string hex)
        {
            var textBlock = TB(textName);
            if (textBlock != null)
                textBlock.Foreground = B(hex);
        }

        /// <summary>
        /// Shows or hides all fifteen lock glyphs together so the Pro sections always agree with
        /// the access state.
        /// </summary>
        private void SetLockGlyphsVisibility(Visibility visibility)
        {
            string[] lockGlyphs =
            {
                "ProTabLockGlyph",
                "WindowsOptimizationLockGlyph",
                "GamingModeLockGlyph",
                "CpuTweaksLockGlyph",
                "MouseInputLockGlyph",
                "NetworkLockGlyph",
                "GpuLockGlyph",
                "AdvancedLockGlyph",
                "PerformanceMonitorLockGlyph",
                "CleanerLockGlyph",
                "StartupManagerLockGlyph",
                "ServicesLockGlyph",
                "StorageLockGlyph",
                "AutoBoostLockGlyph",
                "SmartLockGlyph"
            };

            foreach (var glyph in lockGlyphs)
                SV(glyph, visibility);
        }

        private void SetPresetOverlaysVisibility(Visibility visibility)
        {
            string[] overlays =
            {
                "StreamingPresetLockOverlay",
                "CompetitivePresetLockOverlay",
                "FpsMaxPresetLockOverlay",
                "LowLatencyPresetLockOverlay"
            };

            foreach (var overlay in overlays)
                SV(overlay, visibility);
        }

        /// <summary>
        /// Recomputes _hasProAccess first, so callers only need to set _currentPlan. A blank email
        /// is displayed as a guest label and counts as not signed in.
        /// </summary>
        private void UpdatePlanUi()
        {
            _hasProAccess = HasProAccess(_currentPlan);

            var planLabel = string.IsNullOrWhiteSpace(_currentPlan) ? "FREE" : _currentPlan.ToUpperInvariant();
            var email = string.IsNullOrWhiteSpace(_currentUserEmail) ? "local session / guest" : _currentUserEmail;
            var isSignedIn = !string.IsNullOrWhiteSpace(_currentUserEmail);

            ST("TopPlanBadgeText", planLabel);
            ST("TopAccountText", email);
            ST("SidebarAccountEmailText", email);
            ST("SidebarPlanBadgeText", planLabel);
            ST("PresetProAccessBadgeText", planLabel);
            ST("DashboardPlanPillText", planLabel);

            if (_hasProAccess)
            {
                // The label comparison works because planLabel is the uppercased plan, so only
                // "enterprise" gets the enterprise title.
                ST("SidebarPlanTitleText", planLabel == "ENTERPRISE" ? "Enterprise access active" : "Pro plan active");
                ST("SidebarPlanHintText", "All Pro panels and presets are unlocked for this account.");
                ST("DashboardPlanTitleText", "Pro access verified");
                ST("DashboardPlanDescriptionText", "This account can open all Pro sections, manual tweak panels and Pro preset cards.");
                ST("DashboardPlanPillSubText", "everything unlocked");
                ST("PresetProAccessText", "Pro preset cards are fully available on this account.");
                ST("ProLockedHintText", "Pro account detected. All advanced sections are available.");

                SetTextColor("TopPlanBadgeText", "#FFC857");
                SetTextColor("SidebarPlanBadgeText", "#FFC857");
                SetTextColor("DashboardPlanPillText", "#FFC857");
                SetTextColor("PresetProAccessBadgeText", "#FFC857");

                SetBadgeBorder("TopPlanBadgeBorder", "#160F03", "#4A3206");
                SetBadgeBorder("SidebarPlanBadge", "#160F03", "#4A3206");
                SetBadgeBorder("DashboardPlanPill", "#160F03", "#4A3206");
                SetBadgeBorder("PresetProAccessBadge", "#160F03", "#4A3206");

                SV("TopPlanLockText", Visibility.Collapsed);
                SetLockGlyphsVisibility(Visibility.Collapsed);
                SetPresetOverlaysVisibility(Visibility.Collapsed);
                SV("ProLockedHintCard", Visibility.Collapsed);

                // Both dot fills set in this method are set again at the end of
                // ReplaceAccentBrushes, which runs through ApplyModeVisualState below and also
                // takes the current mode into account.
                if (isSignedIn)
                    FillEllipse("TopSessionDot", "#FFC857");

                FillEllipse("SidebarPlanDot", "#FFC857");
            }
            else
            {
                ST("SidebarPlanTitleText", isSignedIn ? "Free plan" : "Guest / free session");
                ST("SidebarPlanHintText", "Refresh your session or open Profile to verify whether this account should unlock Pro content.");
                ST("DashboardPlanTitleText", isSignedIn ? "Free account detected" : "Guest session detected");
                ST("DashboardPlanDescriptionText", "Pro panels stay visible for preview, but they remain locked until plan = pro or enterprise.");
                ST("DashboardPlanPillSubText", "locked content visible");
                ST("PresetProAccessText", "Free accounts can preview Pro presets here, but selection stays locked until the plan refreshes to Pro.");
                ST("ProLockedHintText", "Pro panels are visible for preview, but the current session does not have Pro access.");

                SetTextColor("TopPlanBadgeText", "#BDBDBD");
                SetTextColor("SidebarPlanBadgeText", "#BDBDBD");
                SetTextColor("DashboardPlanPillText", "#BDBDBD");
                SetTextColor("PresetProAccessBadgeText", "#BDBDBD");

                SetBadgeBorder("TopPlanBadgeBorder", "#0B0B0B", "#1B1B1B");
                SetBadgeBorder("SidebarPlanBadge", "#0B0B0B", "#1B1B1B");
                SetBadgeBorder("DashboardPlanPill", "#0B0B0B", "#1B1B1B");
                SetBadgeBorder("PresetProAccessBadge", "#0B0B0B", "#1B1B1B");

                SV("TopPlanLockText", Visibility.Visible);
                SetLockGlyphsVisibility(Visibility.Visible);
                SetPresetOverlaysVisibility(Visibility.Visible);
                SV("ProLockedHintCard", Visibility.Visible);

                FillEllipse("TopSessionDot", isSignedIn ? "#2E7C42" : "#1A3A22");
                FillEllipse("SidebarPlanDot", isSignedIn ? "#2E7C42" : "#1A3A22");
            }

            // Keeps the rule that a session without Pro access is always in Free mode.
            // ForceFreeMode already runs ApplyModeVisualState, so in that case the visual pass
            // runs twice.
            if (!_hasProAccess && !_isFreeModeActive)
                ForceFreeMode();

            ApplyModeVisualState();
            UpdatePresetCardStyles();
        }


        /// <summary>
        /// Opens the upgrade window modally with this window as owner, so the caller waits until it
        /// closes. If construction or display throws, the error is logged and a plain message
        /// dialog is shown instead.
        /// </summary>
        private void ShowUpgradeToProPopup(string featureLabel)
        {
            try
            {
                var upgradeWindow = new UpgradeToProWindow(
                    featureLabel,
                    _currentPlan,
                    _currentUserEmail,
                    null,
                    "AlsaNo Pro"
                )
                {
                    Owner = this
                };

                upgradeWindow.ShowDialog();
            }
            catch (Exception ex)
            {
                AddLog("Could not open Upgrade popup: " + ex.Message);
                ShowDialog(
                    "Upgrade to Pro",
                    $"{featureLabel} requires a Pro plan.",
                    "Open Pricing to unlock this feature."
                );
            }
        }
        /// <summary>
        /// Replaces the brush stored under the key in this window's resources with a new object
        /// rather than editing the existing brush.
        /// </summary>
        private void SetAccentResource(string key, string hex)
        {
            var color = (Color)ColorConverter.ConvertFromString(hex);
            Resources[key] = new SolidColorBrush(color);
        }


        /// <summary>
        /// Compares Color.ToString forms, which are "#AARRGGBB". Each six-digit target is parsed
        /// the same way, so "#00E676" matches an opaque "#FF00E676". Null, gradient and other
        /// non-solid brushes never match.
        /// </summary>
        private static bool IsAccentBrush(Brush? brush, params string[] hexValues)
        {
            if (brush is not SolidColorBrush solidBrush)
                return false;

            var current = solidBrush.Color.ToString().ToUpperInvariant();
            return hexValues.Any(h =>
            {
                var target = ((Color)ColorConverter.ConvertFromString(h)).ToString().ToUpperInvariant();
                return current == target;
            });
        }

        /// <summary>
        /// Green whenever Free mode is on or Pro access is missing; gold only when Pro access and
        /// Pro mode are both present. The three properties below follow the same rule.
        /// </summary>
        private string CurrentPrimaryHex =>
            (_isFreeModeActive || !_hasProAccess) ? "#00E676" : "#FFC857";

        private string CurrentBrightHex =>
            (_isFreeModeActive || !_hasProAccess) ? "#00FF8C" : "#FFD76A";

        private string CurrentPanelHex =>
            (_isFreeModeActive || !_hasProAccess) ? "#061108" : "#160F03";

        private string CurrentMutedHex =>
            (_isFreeModeActive || !_hasProAccess) ? "#1F5A35" : "#A97812";

        private void SetBorderTheme(string borderName, string bgHex, string borderHex)
        {
            var border = BR(borderName);
            if (border == null) return;

            border.Background = B(bgHex);
            border.BorderBrush = B(borderHex);
        }

        /// <summary>
        /// The applied card follows the active palette, while the skipped card stays red in both
        /// modes.
        /// </summary>
        private void UpdateResultsSummaryTheme()
        {
            var primary = CurrentPrimaryHex;
            var appliedBg = (!_isFreeModeActive && _hasProAccess) ? "#160F03" : "#06140B";
            var appliedBorder = (!_isFreeModeActive && _hasProAccess) ? "#7A5A12" : "#10321F";
            var skippedFg = "#FF5959";
            var skippedBg = "#140606";
            var skippedBorder = "#7A1F1F";

            SetBorderTheme("ResultsAppliedCard", appliedBg, appliedBorder);
            SetTextColor("ResultsAppliedCount", primary);
            SetTextColor("ResultsAppliedLabel", primary);

            SetBorderTheme("ResultsSkippedCard", skippedBg, skippedBorder);
            SetTextColor("ResultsSkippedCount", skippedFg);
            SetTextColor("ResultsSkippedLabel", skippedFg);
        }
        /// <summary>
        /// Compares whole Color values including alpha, so a semi-transparent version of a listed
        /// color does not match.
        /// </summary>
        private static bool IsAccentColor(Color color, params string[] hexValues)
        {
            return hexValues.Any(h => color == (Color)ColorConverter.ConvertFromString(h));
        }

        /// <summary>
        /// Only drop shadows whose color is one of the six listed green or gold values are
        /// recolored. Because both palettes' primaries are in that list, a shadow recolored once
        /// still matches on the next mode switch.
        /// </summary>
        private static void RetintAccentEffect(Effect? effect, string targetHex)
        {
            if (effect is not DropShadowEffect shadow)
                return;

            if (IsAccentColor(shadow.Color, "#00E676", "#00FF8C", "#00C864", "#FFC857", "#FFD76A", "#D9A441"))
                shadow.Color = (Color)ColorConverter.ConvertFromString(targetHex);
        }

        /// <summary>
        /// Recolors by value: a brush changes only when its current color is in a known list of
        /// green or gold shades. Both palettes' shades are listed, so switching back and forth
        /// keeps working. For example, in pro mode a #1F5A35 text foreground falls in the muted
        /// list and becomes #D9A441, and switching back maps #D9A441 to #1F5A35.
        /// </summary>
        private void ReplaceAccentBrushes(DependencyObject root, bool proMode)
        {
            string primary = proMode ? "#FFC857" : "#00E676";
            string bright = proMode ? "#FFD76A" : "#00FF8C";
            string panel = proMode ? "#1A1204" : "#07120A";
            string panelHover = proMode ? "#241806" : "#0D1F14";
            string muted = proMode ? "#D9A441" : "#1F5A35";
            string border = proMode ? "#6D4B12" : "#10351F";

            SetAccentResource("AccentPrimaryBrush", primary);
            SetAccentResource("AccentPrimaryBrightBrush", bright);
            SetAccentResource("AccentPanelBrush", panel);
            SetAccentResource("AccentPanelHoverBrush", panelHover);
            SetAccentResource("AccentMutedBrush", muted);

            // Each element is handled by the first matching type below and then skipped by the
            // continue. Ellipses are therefore never reached by the general Shape branch.
            foreach (var item in FindLogical<FrameworkElement>(root))
            {
                RetintAccentEffect(item.Effect, primary);

                if (item is TextBlock text)
                {
                    // The inner test decides the target: muted shades stay muted in the new
                    // palette, and every other listed accent becomes the primary color.
                    if (IsAccentBrush(text.Foreground, "#00E676", "#00FF8C", "#1F5A35", "#2F8A50", "#FFC857", "#FFD76A", "#A97812", "#D9A441", "#30E28A", "#2E7C42"))
                        text.Foreground = B(IsAccentBrush(text.Foreground, "#1F5A35", "#2F8A50", "#A97812", "#D9A441", "#2E7C42") ? muted : primary);

                    continue;
                }

                if (item is Border itemBorder)
                {
                    if (IsAccentBrush(itemBorder.BorderBrush, "#00E676", "#00FF8C", "#10351F", "#10321F", "#12331E", "#12361F", "#4A3206", "#6D4B12"))
                        itemBorder.BorderBrush = B(proMode ? "#6D4B12" : border);

                    // Any listed dark panel background from either palette is set to the current
                    // panel color. Both #1A1204 and #07120A are listed, so the swap reverses
                    // cleanly.
                    if (IsAccentBrush(itemBorder.Background, "#07120A", "#07150A", "#0D1F14", "#061108", "#0A1B0F", "#1A1204", "#241806", "#160F03", "#120C03"))
                        itemBorder.Background = B(panel);

                    continue;
                }

                if (item is Button button)
                {
                    // The top close button keeps its own styling and is left out of button
                    // recoloring.
                    if (button.Name == "CloseTopButton")
                        continue;

                    // TryFindResource returns null when the style is absent, which fails the
                    // pattern and skips the branch. The style is compared by reference.
                    if (TryFindResource("GreenBtn") is Style greenStyle && button.Style == greenStyle)
                    {
                        button.Foreground = B(primary);
                        button.BorderBrush = B(primary);
                        button.Background = B(proMode ? "#1A1204" : "#061108");
                    }

                    if (TryFindResource("MiniGhostBtn") is Style ghostStyle && button.Style == ghostStyle)
                    {
                        button.Foreground = B("#F2F2F2");
                        button.BorderBrush = B(proMode ? "#6D4B12" : "#00C864");
                        button.Background = B("#0A0A0A");
                    }

                    continue;
                }

                if (item is Ellipse ellipse)
                {
                    if (IsAccentBrush(ellipse.Fill, "#00E676", "#2E7C42", "#FFC857", "#D9A441"))
                        ellipse.Fill = B(proMode ? "#FFC857" : "#00E676");

                    continue;
                }

                if (item is Shape shape)
                {
                    RetintAccentEffect(shape.Effect, primary);
                    if (IsAccentBrush(shape.Stroke, "#00E676", "#00FF8C", "#FFC857", "#FFD76A"))
                        shape.Stroke = B(primary);
                    if (IsAccentBrush(shape.Fill, "#00E676", "#00FF8C", "#1F5A35", "#2F8A50", "#FFC857", "#FFD76A", "#A97812", "#D9A441"))
                        shape.Fill = B(primary);
                }
            }

            // The visual-tree pass only recolors drop shadows and runs only once the window is
            // loaded; any exception there is ignored so the remaining steps still run.
            if (IsLoaded)
            {
                try
                {
                    foreach (var visual in FindVisualDescendants(root))
                    {
                        RetintAccentEffect(visual.Effect, primary);
                    }
                }
                catch
                {
                }
            }

            // With Pro access the dots follow the mode, gold or green. Without it, a signed-in
            // session gets #2E7C42 and a guest the darker #1A3A22.
            FillEllipse("TopSessionDot", _hasProAccess ? (proMode ? "#FFC857" : "#00E676") : (!string.IsNullOrWhiteSpace(_currentUserEmail) ? "#2E7C42" : "#1A3A22"));
            FillEllipse("SidebarPlanDot", _hasProAccess ? (proMode ? "#FFC857" : "#00E676") : (!string.IsNullOrWhiteSpace(_currentUserEmail) ? "#2E7C42" : "#1A3A22"));
        }


        /// <summary>
        /// The gold theme needs both Pro access and Pro mode. The two follow-up calls restyle the
        /// bottom buttons and the lock visuals after the palette swap.
        /// </summary>
        private void ApplyAccentTheme()
        {
            var proMode = !_isFreeModeActive && _hasProAccess;
            ReplaceAccentBrushes(this, proMode);
            ApplyBottomActionButtonTheme();
            RefreshOptimizationLockTheme();
        }

        private void FillEllipse(string name, string hex)
        {
            var ellipse = EL(name);
            if (ellipse != null) ellipse.Fill = B(hex);
        }

        /// <summary>
        /// Missing Pro access forces _isFreeModeActive to true here, whatever the caller set, so
        /// the Pro nav panel can never show without access. The selected tab gets Tag "on" and the
        /// other gets null.
        /// </summary>
        private void ApplyModeVisualState()
        {
            var freeTab = BTN("FreeModeTab");
            var proTab = BTN("ProModeTab");

            if (_isFreeModeActive || !_hasProAccess)
            {
                _isFreeModeActive = true;
                if (freeTab != null) freeTab.Tag = "on";
                if (proTab != null) proTab.Tag = null;

                SV("FreeNavPanel", Visibility.Visible);
                SV("ProNavPanel", Visibility.Collapsed);
            }
            else
            {
                if (freeTab != null) freeTab.Tag = null;
                if (proTab != null) proTab.Tag = "on";

                SV("FreeNavPanel", Visibility.Collapsed);
                SV("ProNavPanel", Visibility.Visible);
            }

            ApplyAccentTheme();
        }

        private void ForceFreeMode()
        {
            _isFreeModeActive = true;
            ApplyModeVisualState();
        }

        /// <summary>
        /// Returns true at once with Pro access. Otherwise it switches to Free mode, logs the
        /// blocked feature and waits for the modal upgrade window before returning false.
        /// </summary>
        private bool EnsureProAccess(string featureLabel)
        {
            if (_hasProAccess)
                return true;

            ForceFreeMode();
            AddLog($"Blocked Pro feature: {featureLabel} (current plan = {_currentPlan ?? "free"})");

            ShowUpgradeToProPopup(featureLabel);
            return false;
        }

        /// <summary>
        /// Passes showFeedback so the user gets a summary dialog after the full API and database
        /// lookup.
        /// </summary>
        private async void RefreshPlanStatusButton_Click(object sender, RoutedEventArgs e)
        {
            AddLog("Refreshing account plan...");
            await InitializePlanAsync(showFeedback: true);
        }

        /// <summary>
        /// The plan is reloaded after the profile window closes, and also when it fails to open,
        /// because the session may have changed in between.
        /// </summary>
        private async void OpenProfileStatusButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var profile = new ProfileWindow
                {
                    Owner = this
                };

                profile.ShowDialog();
            }
            catch (Exception ex)
            {
                AddLog("Could not open Profile window: " + ex.Message);
                ShowDialog("Profile unavailable", "AlsaNo could not open the profile window.", ex.Message);
            }

            await InitializePlanAsync(false);
        }

        /// <summary>
        /// Free mode needs no access check.
        /// </summary>
        private void FreeModeTab_Click(object sender, RoutedEventArgs e)
        {
            _isFreeModeActive = true;
            ApplyModeVisualState();
            ShowDashboardPanel();
            AddLog("Switched to Free mode.");
        }

        /// <summary>
        /// A denied switch still ends on the profiles panel, shown after the upgrade window closes,
        /// with the mode already forced to Free.
        /// </summary>
        private void ProModeTab_Click(object sender, RoutedEventArgs e)
        {
            if (!EnsureProAccess("Pro mode"))
            {
                ShowOptimizationProfilesPanel();
                return;
            }

            _isFreeModeActive = false;
            ApplyModeVisualState();
            ShowOptimizationProfilesPanel();
            AddLog("Switched to Pro mode.");
        }
    }
}
