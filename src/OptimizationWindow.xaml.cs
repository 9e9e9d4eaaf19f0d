/*
 * Drives the window's shell: a run overlay with a progress bar, a timestamped log list, window
 * dragging and maximizing, a sidebar that swaps which content panel is visible, per-panel tick
 * counters, and preset profiles that tick named checkboxes. Gated menu entries first call
 * EnsureProAccess, then turn free mode off and call ApplyModeVisualState before showing their
 * panel through ShowPanel. A run is bracketed by BeginOptimizationLock, any number of
 * UpdateOptimizationLock calls, then EndOptimizationLock. The shared _isOptimizationRunning flag
 * makes progress updates outside that bracket do nothing. Presets and the section buttons work
 * only by changing IsChecked on checkboxes, either found by name or by searching under a panel.
 */
using System; using System.Collections.Generic; using System.Diagnostics; using System.IO; using System.Linq;
using System.Net.Http; using System.Text; using System.Text.Json; using System.Threading; using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls; using System.Windows.Controls.Primitives; using System.Windows.Data; using System.Windows.Input;
using System.Windows.Media; using System.Windows.Shapes;
using Npgsql;

namespace GalvaZa;

public partial class OptimizationWindow : Window
{
    /// <summary>
    /// Gives ApplyPresetButton and OptimizeSelectedBottomButton identical foreground, border and
    /// background colours so the two stay matched; a button that is not found is skipped.
    /// </summary>
    void ApplyBottomActionButtonTheme()
    {
        // The flag is true only when Pro access is present and free mode is off. In that case both
        // bottom buttons get the first colour set, otherwise the second.
        bool isProMode = !_isFreeModeActive && _hasProAccess;
        var preset = BTN("ApplyPresetButton");
        if (preset != null) { preset.Foreground = B(isProMode ? "#FFC857" : "#00E676"); preset.BorderBrush = B(isProMode ? "#FFC857" : "#00E676"); preset.Background = B(isProMode ? "#1A1204" : "#061108"); }
        var opt = BTN("OptimizeSelectedBottomButton");
        if (opt != null) { opt.Foreground = B(isProMode ? "#FFC857" : "#00E676"); opt.BorderBrush = B(isProMode ? "#FFC857" : "#00E676"); opt.Background = B(isProMode ? "#1A1204" : "#061108"); }
    }

    /// <summary>
    /// Called after every overlay change in Begin and Update; any exception from the dispatcher
    /// call is swallowed, so a failed flush never interrupts the caller.
    /// </summary>
    void FlushOptimizationUi()
    {
        // Forces the Dispatcher to flush all pending layout/render passes so the
        // run overlay is visible before background work begins.
        try { Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.Render); } catch { }
    }

    /// <summary>
    /// Recolours the run overlay: the card and progress bar follow CurrentPrimaryHex and
    /// CurrentBrightHex, while the badge, the progress shell and the texts use fixed dark tones.
    /// Because Begin and Update both call this, the overlay picks up whatever CurrentPrimaryHex
    /// holds at each progress step.
    /// </summary>
    void RefreshOptimizationLockTheme()
    {
        var card = BR("OptimizationRunCard");
        var mode = BR("OptimizationRunModeBadge");
        var shell = BR("OptimizationRunProgressShell");
        var bar  = this.N<ProgressBar>("OptimizationRunProgressBar");

        // Card background takes the primary colour and its border the bright one; the title below
        // is set to black and the hint and waiting texts to near-black.
        if (card  != null) { card.Background  = B(CurrentPrimaryHex); card.BorderBrush    = B(CurrentBrightHex); }
        if (mode  != null) { mode.Background  = B("#050505"); mode.BorderBrush             = B("#111111"); }
        if (shell != null) { shell.Background = B("#050505"); shell.BorderBrush            = B("#111111"); }

        SetTextColor("OptimizationRunModeText",     CurrentPrimaryHex);
        SetTextColor("OptimizationRunProgressText", CurrentPrimaryHex);

        var title = TB("OptimizationRunTitleText");
        if (title != null) title.Foreground = Brushes.Black;

        var hint = TB("OptimizationRunHintText");
        if (hint != null) hint.Foreground = B("#111111");

        var locked = TB("OptimizationRunLockedText");
        if (locked != null) locked.Foreground = B("#111111");

        if (bar != null) bar.Foreground = B(CurrentPrimaryHex);
    }

    /// <summary>
    /// Sets _isOptimizationRunning before anything else so UpdateOptimizationLock calls made during
    /// the run are honoured, then shows the overlay and fills its four texts. A null, empty or
    /// whitespace argument falls back to a default text, progress restarts at 0, and the overlay is
    /// recoloured and flushed.
    /// </summary>
    void BeginOptimizationLock(string title, string hint, string? modeLabel = null, string? waitingText = null)
    {
        _isOptimizationRunning = true;
        SV("OptimizationRunOverlay", Visibility.Visible);
        // With no modeLabel the badge text comes from the same test as
        // ApplyBottomActionButtonTheme: free mode off and Pro access gives the PRO text, while
        // free mode on or no access gives the FREE text.
        ST("OptimizationRunModeText",    string.IsNullOrWhiteSpace(modeLabel)   ? (!_isFreeModeActive && _hasProAccess ? "PRO OPTIMIZATION RUNNING" : "FREE OPTIMIZATION RUNNING") : modeLabel);
        ST("OptimizationRunTitleText",   string.IsNullOrWhiteSpace(title)       ? "Applying optimizations..." : title);
        ST("OptimizationRunHintText",    string.IsNullOrWhiteSpace(hint)        ? "AlsaNo is applying the selected tweaks. The rest of the window is temporarily locked until the current run is complete." : hint);
        ST("OptimizationRunLockedText",  string.IsNullOrWhiteSpace(waitingText) ? "Please wait — AlsaNo is applying changes safely." : waitingText);
        ST("OptimizationRunProgressText", "0%");

        var bar = this.N<ProgressBar>("OptimizationRunProgressBar");
        if (bar != null) bar.Value = 0;

        RefreshOptimizationLockTheme();
        FlushOptimizationUi();
    }

    /// <summary>
    /// Ignored unless a run has begun and not yet ended. Null or whitespace texts leave the current
    /// text untouched, so a caller can move the progress alone.
    /// </summary>
    void UpdateOptimizationLock(double percent, string? title = null, string? hint = null, string? waitingText = null)
    {
        if (!_isOptimizationRunning) return;
        if (!string.IsNullOrWhiteSpace(title))       ST("OptimizationRunTitleText",   title);
        if (!string.IsNullOrWhiteSpace(hint))        ST("OptimizationRunHintText",    hint);
        if (!string.IsNullOrWhiteSpace(waitingText)) ST("OptimizationRunLockedText",  waitingText);

        // Clamps to the 0 to 100 range: 104.6 becomes 100 and -3 becomes 0. Math.Round rounds
        // midpoints to even by default, so 42.5 shows as 42% while 42.6 shows as 43%.
        double safePct = Math.Max(0, Math.Min(100, percent));
        var bar = this.N<ProgressBar>("OptimizationRunProgressBar");
        if (bar != null) bar.Value = safePct;
        ST("OptimizationRunProgressText", $"{(int)Math.Round(safePct)}%");

        RefreshOptimizationLockTheme();
        FlushOptimizationUi();
    }

    /// <summary>
    /// Clears the running flag first so a late UpdateOptimizationLock call does nothing, hides the
    /// overlay, and resets the bar, the percent text and the waiting text to their starting values
    /// for the next run.
    /// </summary>
    void EndOptimizationLock()
    {
        _isOptimizationRunning = false;
        SV("OptimizationRunOverlay", Visibility.Collapsed);

        var bar = this.N<ProgressBar>("OptimizationRunProgressBar");
        if (bar != null) bar.Value = 0;
        ST("OptimizationRunProgressText", "0%");
        ST("OptimizationRunLockedText",   "Please wait — AlsaNo is applying changes safely.");

        // The pending run title and hint are reset to empty strings, not null.
        _pendingOptimizationRunTitle = string.Empty;
        _pendingOptimizationRunHint  = string.Empty;
    }
    /// <summary>
    /// Inserts at index 0 so the newest entry sits at the top, prefixed with local time as
    /// HH:mm:ss, for example [14:05:09] Logs opened. If LogsListBox is not found the message is
    /// dropped. Nothing here trims the list, so it grows until cleared.
    /// </summary>
    void AddLog(string msg)
    {
        var lb = this.N<ListBox>("LogsListBox");
        if (lb == null) return;
        lb.Items.Insert(0, $"[{DateTime.Now:HH:mm:ss}] {msg}");
    }

    /// <summary>
    /// Flips logsVisible, then sets LogsColumn to 420 wide and shows the panel, or sets it to 0 and
    /// collapses the panel; only opening writes a log entry.
    /// </summary>
    void ToggleLogsButton_Click(object sender, RoutedEventArgs e)
    {
        logsVisible = !logsVisible;
        var column = this.N<ColumnDefinition>("LogsColumn");
        var panel  = this.N<FrameworkElement>("LogsPanel");
        if (logsVisible) { if (column != null) column.Width = new GridLength(420); if (panel != null) panel.Visibility = Visibility.Visible; AddLog("Logs opened."); }
        else             { if (column != null) column.Width = new GridLength(0);   if (panel != null) panel.Visibility = Visibility.Collapsed; }
    }

    /// <summary>
    /// Clears first and logs afterwards, so the list then holds just the single clear entry.
    /// </summary>
    void ClearLogsButton_Click(object sender, RoutedEventArgs e) { var lb = this.N<ListBox>("LogsListBox"); if (lb != null) lb.Items.Clear(); AddLog("Logs cleared."); }
    /// <summary>
    /// A double click toggles maximize; any other left press starts a window drag through DragMove.
    /// </summary>
    void TopBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) { if (e.ClickCount == 2) ToggleWinState(); else DragMove(); }
    void MinimizeButton_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    void MaximizeButton_Click(object sender, RoutedEventArgs e) => ToggleWinState();

    /// <summary>
    /// Maximized goes to Normal and any other state, Minimized included, goes to Maximized;
    /// UpdateWindowPadding runs after every switch.
    /// </summary>
    void ToggleWinState()
    {
        WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
        UpdateWindowPadding();
    }

    void CloseTopButton_Click(object sender, RoutedEventArgs e) => Close();
    void Close_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Collapses each panel named in _panels that can be found; names that resolve to null are
    /// skipped.
    /// </summary>
    void HideAllPanels()
    {
        foreach (var panel in _panels) { var fe = this.N<FrameworkElement>(panel); if (fe != null) fe.Visibility = Visibility.Collapsed; }
    }

    /// <summary>
    /// Each flag maps to Visible or Collapsed for the top action bar, the preset button and the
    /// bottom optimize button respectively.
    /// </summary>
    void UpdateActionVisibility(bool top, bool preset, bool opt)
    {
        SV("TopSectionActionBar",        top    ? Visibility.Visible : Visibility.Collapsed);
        SV("ApplyPresetButton",          preset ? Visibility.Visible : Visibility.Collapsed);
        SV("OptimizeSelectedBottomButton", opt  ? Visibility.Visible : Visibility.Collapsed);
    }

    /// <summary>
    /// Sets Tag to the string active on the button whose name equals name and to null on the rest
    /// of _menuBtns; if name matches none, every button ends with a null Tag.
    /// </summary>
    void SetActiveMenu(string name) { foreach (var b in _menuBtns) { var btn = BTN(b); if (btn != null) btn.Tag = b == name ? "active" : null; } }

    /// <summary>
    /// Sets the heading texts, hides all panels before showing the requested one, then updates the
    /// action areas and the active menu. A panel name absent from _panels would be shown here but
    /// never hidden by later calls.
    /// </summary>
    void ShowPanel(string panel, string title, string desc, string menu, bool top, bool preset, bool opt)
    {
        ST("SectionTitleText", title); ST("SectionDescriptionText", desc);
        HideAllPanels(); SV(panel, Visibility.Visible);
        UpdateActionVisibility(top, preset, opt); SetActiveMenu(menu);
    }

    void DashboardMenuButton_Click(object s, RoutedEventArgs e)             => ShowDashboardPanel();

    /// <summary>
    /// Each gated entry follows this pattern: EnsureProAccess with a display name, and nothing
    /// changes if it returns false. On success free mode is switched off and ApplyModeVisualState
    /// runs before the panel is shown, so opening any gated section leaves the window out of free
    /// mode.
    /// </summary>
    void PerformanceMonitorMenuButton_Click(object s, RoutedEventArgs e)
    {
        if (!EnsureProAccess("Performance Monitor")) return;
        _isFreeModeActive = false;
        ApplyModeVisualState();
        ShowPerformanceMonitorPanel();
    }

    void WindowsOptimizationMenuButton_Click(object s, RoutedEventArgs e)
    {
        if (!EnsureProAccess("Windows Optimization")) return;
        _isFreeModeActive = false;
        ApplyModeVisualState();
        ShowWindowsOptimizationPanel();
    }

    void GamingModeMenuButton_Click(object s, RoutedEventArgs e)
    {
        if (!EnsureProAccess("Gaming Mode")) return;
        _isFreeModeActive = false;
        ApplyModeVisualState();
        ShowGamingModePanel();
    }

    void CpuTweaksMenuButton_Click(object s, RoutedEventArgs e)
    {
        if (!EnsureProAccess("CPU Tweaks")) return;
        _isFreeModeActive = false;
        ApplyModeVisualState();
        ShowCpuTweaksPanel();
    }

    void MouseInputMenuButton_Click(object s, RoutedEventArgs e)
    {
        if (!EnsureProAccess("Mouse & Input")) return;
        _isFreeModeActive = false;
        ApplyModeVisualState();
        ShowMouseInputPanel();
    }

    void AutoBoostMenuButton_Click(object s, RoutedEventArgs e)
    {
        if (!EnsureProAccess("Auto Boost")) return;
        _isFreeModeActive = false;
        ApplyModeVisualState();
        ShowAutoBoostPanel();
    }

    void CleanerMenuButton_Click(object s, RoutedEventArgs e)
    {
        if (!EnsureProAccess("System Cleaner")) return;
        _isFreeModeActive = false;
        ApplyModeVisualState();
        ShowCleanerPanel();
    }

    void StartupManagerMenuButton_Click(object s, RoutedEventArgs e)
    {
        if (!EnsureProAccess("Startup Manager")) return;
        _isFreeModeActive = false;
        ApplyModeVisualState();
        ShowStartupManagerPanel();
    }

    void ServicesMenuButton_Click(object s, RoutedEventArgs e)
    {
        if (!EnsureProAccess("Windows Services")) return;
        _isFreeModeActive = false;
        ApplyModeVisualState();
        ShowServicesPanel();
    }

    void NetworkMenuButton_Click(object s, RoutedEventArgs e)
    {
        if (!EnsureProAccess("Network")) return;
        _isFreeModeActive = false;
        ApplyModeVisualState();
        ShowNetworkPanel();
    }

    void GpuMenuButton_Click(object s, RoutedEventArgs e)
    {
        if (!EnsureProAccess("GPU Optimization")) return;
        _isFreeModeActive = false;
        ApplyModeVisualState();
        ShowGpuPanel();
    }

    void AdvancedMenuButton_Click(object s, RoutedEventArgs e)
    {
        if (!EnsureProAccess("Advanced Tweaks")) return;
        _isFreeModeActive = false;
        ApplyModeVisualState();
        ShowAdvancedPanel();
    }

    void SmartMenuButton_Click(object s, RoutedEventArgs e)
    {
        if (!EnsureProAccess("Smart Optimization")) return;
        _isFreeModeActive = false;
        ApplyModeVisualState();
        ShowSmartPanel();
    }

    void StorageMenuButton_Click(object s, RoutedEventArgs e)
    {
        if (!EnsureProAccess("Storage & SSD")) return;
        _isFreeModeActive = false;
        ApplyModeVisualState();
        ShowStoragePanel();
    }

    /// <summary>
    /// The plain profiles entry has no access check and keeps the current mode, while the Pro entry
    /// below passes the check and turns free mode off first; ShowOptimizationProfilesPanel then
    /// picks which menu button to highlight from that mode.
    /// </summary>
    void OptimizationProfilesMenuButton_Click(object s, RoutedEventArgs e)    => ShowOptimizationProfilesPanel();

    void ProOptimizationProfilesMenuButton_Click(object s, RoutedEventArgs e)
    {
        if (!EnsureProAccess("Safe Presets")) return;
        _isFreeModeActive = false;
        ApplyModeVisualState();
        ShowOptimizationProfilesPanel();
    }

    /// <summary>
    /// Results, restore and benchmark have no access check, and their Pro variants do exactly the
    /// same; the benchmark window opens modally with this window as its owner.
    /// </summary>
    void ResultsMenuButton_Click(object s, RoutedEventArgs e)                 => ShowResultsPanel();
    void RestoreMenuButton_Click(object s, RoutedEventArgs e)                 => ShowRestorePanel();
    void BenchmarkMenuButton_Click(object s, RoutedEventArgs e)               => new BenchmarkWindow { Owner = this }.ShowDialog();

    void ProResultsMenuButton_Click(object s, RoutedEventArgs e)   => ShowResultsPanel();
    void ProRestoreMenuButton_Click(object s, RoutedEventArgs e)   => ShowRestorePanel();
    void ProBenchmarkMenuButton_Click(object s, RoutedEventArgs e) => new BenchmarkWindow { Owner = this }.ShowDialog();

    // Panel show helpers
    void ShowDashboardPanel()           => ShowPanel("DashboardPanel",          "Dashboard",           "Overview of all optimization modules.",                "DashboardMenuButton",          false, false, false);
    /// <summary>
    /// All tool panels from here to the storage panel pass true, false, true: top action bar and
    /// bottom optimize button shown, preset button hidden.
    /// </summary>
    void ShowPerformanceMonitorPanel()  => ShowPanel("PerformanceMonitorPanel", "Performance Monitor", "Configure live monitoring and overlay metrics.",         "PerformanceMonitorMenuButton", true,  false, true);
    void ShowWindowsOptimizationPanel() => ShowPanel("WindowsOptimizationPanel","Windows Optimization","Lightweight Windows tuning.",                              "WindowsOptimizationMenuButton",true,  false, true);
    void ShowGamingModePanel()          => ShowPanel("GamingModePanel",         "Gaming Mode",         "Prepare the PC before launching a game.",               "GamingModeMenuButton",         true,  false, true);
    void ShowCpuTweaksPanel()           => ShowPanel("CpuTweaksPanel",          "CPU Tweaks",          "Manual advanced CPU options. Safe presets do not auto-select risky tweaks.", "CpuTweaksMenuButton", true, false, true);
    void ShowMouseInputPanel()          => ShowPanel("MouseInputPanel",         "Mouse and Input",     "Precision and raw-input options.",                      "MouseInputMenuButton",         true,  false, true);
    void ShowAutoBoostPanel()           => ShowPanel("AutoBoostPanel",          "Auto Boost",          "Automated preparation routines.",                       "AutoBoostMenuButton",          true,  false, true);
    void ShowCleanerPanel()             => ShowPanel("CleanerPanel",            "System Cleaner",      "Temporary files and cache cleanup.",                    "CleanerMenuButton",            true,  false, true);
    void ShowStartupManagerPanel()      => ShowPanel("StartupManagerPanel",     "Startup Manager",     "Reduce startup overhead.",                              "StartupManagerMenuButton",     true,  false, true);
    void ShowServicesPanel()            => ShowPanel("ServicesPanel",           "Windows Services",    "Review selected background services and tasks.",        "ServicesMenuButton",           true,  false, true);
    void ShowNetworkPanel()             => ShowPanel("NetworkPanel",            "Network",             "Safe network options only.",                            "NetworkMenuButton",            true,  false, true);
    void ShowGpuPanel()                 => ShowPanel("GpuPanel",                "GPU Optimization",    "GPU cleanup and display-mode tweaks.",                  "GpuMenuButton",                true,  false, true);
    void ShowAdvancedPanel()            => ShowPanel("AdvancedPanel",           "Advanced Tweaks",     "Manual advanced system tweaks.",                        "AdvancedMenuButton",           true,  false, true);
    void ShowSmartPanel()               => ShowPanel("SmartPanel",              "Smart Optimization",  "Generate recommendations from current system state.",   "SmartMenuButton",              true,  false, true);
    void ShowStoragePanel()             => ShowPanel("StoragePanel",            "Storage & SSD",       "Analyze volumes, verify TRIM and run ReTrim safely.",   "StorageMenuButton",            true,  false, true);

    /// <summary>
    /// Highlights the Pro profiles entry when free mode is off and Pro access exists, and the plain
    /// entry otherwise. Only the preset button is shown among the action areas, then the preset
    /// cards are restyled so selection and lock overlays are current.
    /// </summary>
    void ShowOptimizationProfilesPanel()
    {
        string menuName = (!_isFreeModeActive && _hasProAccess) ? "ProOptimizationProfilesMenuButton" : "OptimizationProfilesMenuButton";
        ShowPanel("OptimizationProfilesPanel", "Profiles", "Choose a safe preset profile.", menuName, false, true, false);
        UpdatePresetCardStyles();
    }

    /// <summary>
    /// Result cards are rebuilt only when at least one list is passed; from the menu both are null
    /// and the existing cards are left as they are. A single null list becomes empty, so passing
    /// applied with skipped null builds with an empty skipped list.
    /// </summary>
    void ShowResultsPanel(List<string>? applied = null, List<string>? skipped = null)
    {
        ShowPanel("ResultsPanel", "Results", "Outcome of the last optimization session.", "ResultsMenuButton", false, false, false);
        if (applied != null || skipped != null) BuildResultCards(applied ?? new(), skipped ?? new());
    }

    /// <summary>
    /// Unlike results, restore cards are rebuilt on every visit.
    /// </summary>
    void ShowRestorePanel()
    {
        ShowPanel("RestorePanel", "Restore / Undo", "Undo individual optimizations or fully reset defaults.", "RestoreMenuButton", false, false, false);
        BuildRestoreCards();
    }

    // ── SECTION CONTROLS ──────────────────────────────────────────────────
    void SelectCurrentSectionButton_Click(object s, RoutedEventArgs e) { var panel = GetVisiblePanel(); if (panel == null) return; int c = SetCBs(panel, true);  AddLog($"Selected all ({c} checkboxes)."); }
    /// <summary>
    /// Both section buttons act on the first visible panel in _panels order and do nothing when
    /// none is visible; the logged count covers only checkboxes that were visible and enabled.
    /// </summary>
    void ClearCurrentSectionButton_Click(object s, RoutedEventArgs e)  { var panel = GetVisiblePanel(); if (panel == null) return; int c = SetCBs(panel, false); AddLog($"Cleared ({c} checkboxes)."); }

    /// <summary>
    /// Returns the first panel in _panels order whose own Visibility is Visible; after ShowPanel
    /// only the shown panel qualifies among those listed.
    /// </summary>
    DependencyObject? GetVisiblePanel() => _panels.Select(n => this.N<FrameworkElement>(n)).FirstOrDefault(p => p != null && p.Visibility == Visibility.Visible);

    /// <summary>
    /// Sets every visible, enabled checkbox that FindLogical returns under root and returns how
    /// many were set; hidden or disabled ones keep their state. Only the checkbox's own Visibility
    /// is tested, not its parents'.
    /// </summary>
    int SetCBs(DependencyObject root, bool v)
    {
        var cbs = FindLogical<CheckBox>(root).Where(x => x.Visibility == Visibility.Visible && x.IsEnabled).ToList();
        foreach (var cb in cbs) cb.IsChecked = v;
        return cbs.Count;
    }

    /// <summary>
    /// Works on the whole window rather than one panel, unchecking visible enabled boxes, then
    /// recounts every badge.
    /// </summary>
    void ClearAllCheckBoxes()
    {
        foreach (var cb in FindLogical<CheckBox>(this).Where(x => x.Visibility == Visibility.Visible && x.IsEnabled)) cb.IsChecked = false;
        UpdateBadges();
    }

    /// <summary>
    /// For each panel, badge and text triple in _badgeMap, counts checked, enabled, visible
    /// checkboxes in that panel, shows the badge only when the count is above zero, and writes the
    /// count even when it is 0. A triple with any element not found is skipped. Example: three
    /// ticked boxes, one of them disabled, give a badge reading 2.
    /// </summary>
    void UpdateBadges()
    {
        foreach (var (panelName, badgeName, textName) in _badgeMap)
        {
            var panel = this.N<FrameworkElement>(panelName);
            var badge = BR(badgeName);
            var text  = TB(textName);
            if (panel == null || badge == null || text == null) continue;
            int count = FindLogical<CheckBox>(panel).Count(cb => cb.IsChecked == true && cb.IsEnabled && cb.Visibility == Visibility.Visible);
            badge.Visibility = count > 0 ? Visibility.Visible : Visibility.Collapsed;
            text.Text = count.ToString();
        }
    }

    // ── PRESETS ───────────────────────────────────────────────────────────
    bool IsProPreset(string name) => name == "Streaming / Multitasking" || name == "Competitive Gaming" || name == "FPS Max" || name == "Low Latency Input";

    /// <summary>
    /// Four of the six preset names are Pro presets per IsProPreset; the check happens inside
    /// SelectPreset.
    /// </summary>
    void CompetitiveGamingPresetButton_Click(object s, RoutedEventArgs e) => SelectPreset("Competitive Gaming");
    void BalancedPerformancePresetButton_Click(object s, RoutedEventArgs e) => SelectPreset("Balanced Performance");
    void EverydayPcPresetButton_Click(object s, RoutedEventArgs e) => SelectPreset("Everyday PC");
    void StreamingPresetButton_Click(object s, RoutedEventArgs e) => SelectPreset("Streaming / Multitasking");
    void FpsMaxPresetButton_Click(object s, RoutedEventArgs e) => SelectPreset("FPS Max");
    void LowLatencyPresetButton_Click(object s, RoutedEventArgs e) => SelectPreset("Low Latency Input");

    /// <summary>
    /// Emptying selectedPreset is what UpdatePresetCardStyles tests to unhighlight every card and
    /// hide ClearProfileButton; the checkbox clear spans the whole window.
    /// </summary>
    void ClearProfileButton_Click(object s, RoutedEventArgs e)
    {
        selectedPreset = string.Empty;
        ClearAllCheckBoxes();
        UpdatePresetCardStyles();
        ST("PresetStatusText", "No profile selected.");
        AddLog("Profile cleared.");
    }

    void SelectPreset(string name)
    {
        // A Pro preset without access returns before any state changes, so selectedPreset and the
        // checkboxes keep their previous values.
        if (IsProPreset(name) && !EnsureProAccess(name + " preset")) return;
        selectedPreset = name;
        // Clearing before ticking makes a preset replace the current selection rather than add to
        // it.
        ClearAllCheckBoxes();

        // A name matching no branch still sets selectedPreset and clears the boxes, but ticks
        // nothing and leaves PresetStatusText unchanged.
        if (name == "Competitive Gaming")
        {
            ApplyChecks(
                "DisableAnimationsCheck", "DisableBackgroundAppsCheck", "DisableWindowsTipsCheck", "DisableGameDvrCheck",
                "CloseBackgroundAppsCheck", "GamingPowerPlanCheck", "DisableMouseAccelerationCheck", "DisablePointerPrecisionCheck", "OptimizeMouseTimingCheck",
                "CleanTempFilesCheck", "CleanShaderCacheCheck", "CleanGpuCacheCheck", "FlushDnsCheck",
                "DisableFullscreenOptimizationsCheck", "DisableXboxGameBarCheck", "DisableAeroShakeCheck", "DisableAdvertisingIdCheck", "EnableGameModeCheck",
                "DisableCursorTrailsCheck", "FastDoubleClickCheck",
                "DisableSysMainStartupCheck", "DisableDeliveryOptimCheck", "ReviewStartupImpactCheck",
                "SmartGamingAdviceCheck", "SmartCpuAdviceCheck", "SmartGpuAdviceCheck");
            ST("PresetStatusText", "Selected: Competitive Gaming\n\nTier: SAFE PRESET\nApplies only safe / reversible gaming tweaks by default.\nNo risky network stack edits, no VBS disable, no Dynamic Tick, no DisablePagingExecutive.");
        }
        else if (name == "Balanced Performance")
        {
            // Balanced Performance and FPS Max are the presets that tick AnalyzeVolumeCheck; only
            // Balanced ticks CheckTrimStatusCheck.
            ApplyChecks(
                "DisableAnimationsCheck", "DisableBackgroundAppsCheck", "DisableWindowsTipsCheck", "DisableGameDvrCheck",
                "GamingPowerPlanCheck", "DisableMouseAccelerationCheck", "DisablePointerPrecisionCheck",
                "CleanTempFilesCheck", "CleanShaderCacheCheck", "ReviewStartupImpactCheck", "FlushDnsCheck",
                "DisableAeroShakeCheck", "EnableGameModeCheck", "DisableCursorTrailsCheck", "FastDoubleClickCheck",
                "SmartStartupAdviceCheck", "SmartRamAdviceCheck", "SmartCpuAdviceCheck", "CheckTrimStatusCheck", "AnalyzeVolumeCheck");
            ST("PresetStatusText", "Selected: Balanced Performance\n\nTier: SAFE PRESET\nBalanced daily-use preset with low-risk cleanup, audits and responsiveness tweaks.");
        }
        else if (name == "Everyday PC")
        {
            // Everyday PC is the only preset ticking CleanBrowserCacheCheck and
            // DisableNonEssentialStartupCheck.
            ApplyChecks(
                "DisableWindowsTipsCheck", "DisableGameDvrCheck", "CleanTempFilesCheck", "CleanBrowserCacheCheck",
                "CleanShaderCacheCheck", "DisableNonEssentialStartupCheck", "ReviewStartupImpactCheck",
                "SmartStartupAdviceCheck", "SmartRamAdviceCheck");
            ST("PresetStatusText", "Selected: Everyday PC\n\nTier: SAFE PRESET\nLight cleanup preset for browsing, work and everyday Windows use.");
        }
        else if (name == "Streaming / Multitasking")
        {
            // TcpAutotuningCheck is ticked only by this preset, FPS Max and Low Latency Input.
            ApplyChecks(
                "DisableAnimationsCheck", "DisableBackgroundAppsCheck", "DisableWindowsTipsCheck", "DisableGameDvrCheck",
                "GamingPowerPlanCheck", "CleanTempFilesCheck", "CleanShaderCacheCheck", "FlushDnsCheck",
                "SmartRamAdviceCheck", "SmartCpuAdviceCheck", "SmartGpuAdviceCheck", "SmartGamingAdviceCheck", "TcpAutotuningCheck");
            ST("PresetStatusText", "Selected: Streaming / Multitasking\n\nTier: SAFE PRESET\nKeeps monitoring active while reducing unnecessary overhead.");
        }
        else if (name == "FPS Max")
        {
            // FPS Max has the longest list and is the only preset ticking
            // Win32PrioritySeparationCheck, AggressiveBoostCheck, DisablePowerThrottlingCheck and
            // TrimSsdCheck; DisableCpuCoreParkingCheck is shared with Low Latency Input.
            ApplyChecks(
                "DisableAnimationsCheck", "DisableBackgroundAppsCheck", "DisableWindowsTipsCheck", "DisableGameDvrCheck",
                "CloseBackgroundAppsCheck",
                "GamingPowerPlanCheck", "DisableMouseAccelerationCheck", "DisablePointerPrecisionCheck",
                "OptimizeMouseTimingCheck", "DisableRawInputBufferingCheck", "FastDoubleClickCheck", "DisableCursorTrailsCheck",
                "CleanTempFilesCheck", "CleanShaderCacheCheck", "CleanGpuCacheCheck", "FlushDnsCheck",
                "TcpAutotuningCheck",
                "DisableFullscreenOptimizationsCheck", "DisableXboxGameBarCheck", "DisableAeroShakeCheck", "DisableAdvertisingIdCheck",
                "EnableGameModeCheck",
                "Win32PrioritySeparationCheck", "DisableCpuCoreParkingCheck", "AggressiveBoostCheck", "DisablePowerThrottlingCheck",
                "DisableSysMainStartupCheck", "DisableDeliveryOptimCheck", "ReviewStartupImpactCheck",
                "TrimSsdCheck", "AnalyzeVolumeCheck",
                "SmartGamingAdviceCheck", "SmartCpuAdviceCheck", "SmartGpuAdviceCheck");
            ST("PresetStatusText", "Selected: FPS Max\n\nTier: PRO SAFE PRESET\nMost aggressive safe configuration. Advanced risky tweaks stay manual.");
        }
        else if (name == "Low Latency Input")
        {
            // Low Latency Input ticks no temp or cache cleaning and no power plan, and is the only
            // preset with DisableClickLockCheck, DisableOverlaysGameCheck and EnableRssCheck.
            ApplyChecks(
                "DisableMouseAccelerationCheck", "DisablePointerPrecisionCheck",
                "OptimizeMouseTimingCheck", "DisableRawInputBufferingCheck", "FastDoubleClickCheck",
                "DisableCursorTrailsCheck", "DisableClickLockCheck", "DisableOverlaysGameCheck",
                "DisableCpuCoreParkingCheck", "TcpAutotuningCheck",
                "FlushDnsCheck", "EnableRssCheck");
            ST("PresetStatusText", "Selected: Low Latency Input\n\nTier: PRO SAFE PRESET\nFocuses on mouse/input responsiveness and safe network cleanup without blind NIC driver tweaks.");
        }

        // Runs after whichever branch was taken, including none, so the cards and log reflect the
        // new selectedPreset.
        UpdatePresetCardStyles();
        AddLog($"Profile selected: {name}");
    }

    /// <summary>
    /// Ticks the listed checkboxes by name in the order given; nothing is unticked here.
    /// </summary>
    void ApplyChecks(params string[] names) { foreach (var n in names) SC(n, true); }

    /// <summary>
    /// Highlights only the card whose preset name equals selectedPreset exactly; after a clear, the
    /// empty selectedPreset matches no card and ClearProfileButton is collapsed.
    /// </summary>
    void UpdatePresetCardStyles()
    {
        StyleCard("CompetitiveGamingPresetButton",    selectedPreset == "Competitive Gaming");
        StyleCard("BalancedPerformancePresetButton",  selectedPreset == "Balanced Performance");
        StyleCard("EverydayPcPresetButton",           selectedPreset == "Everyday PC");
        StyleCard("StreamingPresetButton",            selectedPreset == "Streaming / Multitasking");
        StyleCard("FpsMaxPresetButton",               selectedPreset == "FPS Max");
        StyleCard("LowLatencyPresetButton",           selectedPreset == "Low Latency Input");
        SV("ClearProfileButton", string.IsNullOrEmpty(selectedPreset) ? Visibility.Collapsed : Visibility.Visible);

        // Lock overlay on Pro presets when the user has no Pro access.
        SetPresetLockOverlayState("StreamingPresetLockOverlay",     !_hasProAccess);
        SetPresetLockOverlayState("CompetitivePresetLockOverlay",   !_hasProAccess);
        SetPresetLockOverlayState("FpsMaxPresetLockOverlay",        !_hasProAccess);
        SetPresetLockOverlayState("LowLatencyPresetLockOverlay",    !_hasProAccess);
    }

    /// <summary>
    /// Shows the overlay when locked is true and collapses it otherwise; an overlay that is not
    /// found is ignored. The caller passes only !_hasProAccess, so free mode alone does not lock
    /// the Pro preset cards.
    /// </summary>
    void SetPresetLockOverlayState(string overlayName, bool locked)
    {
        var overlay = BR(overlayName);
        if (overlay != null) overlay.Visibility = locked ? Visibility.Visible : Visibility.Collapsed;
    }
}
