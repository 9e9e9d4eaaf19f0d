/*
 * Drives the benchmark window's live feedback, its info bubble, its mode and test selection, and a
 * plan lookup in a PostgreSQL users table. The plan lookup resolves a connection string from
 * application properties or environment variables before it queries. All live-graph samples go
 * into a bounded queue guarded by _liveSync: PushLiveValue writes to it, and a 100 ms timer
 * formats the latest value and redraws both the free and pro canvases. The continuous monitor runs
 * an 800 ms timer that samples CPU, memory, process count and network traffic, and feeds the CPU
 * figure into that same queue. Selecting a test fills the bubble's fields, and the bubble's
 * primary button later reads those fields to run the test or open the upgrade window.
 */
using System.Net.NetworkInformation;
using System.Diagnostics;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using Path = System.IO.Path;

namespace GalvaZa;

public partial class BenchmarkWindow : Window
{
    // ══ BENCHMARK WINDOW ══



    private IEnumerable<string> GetSessionCandidatePaths()
    {
        // Three base folders are used: the roaming application data folder, the local application
        // data folder, and the directory of the running application.
        var appData        = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var localAppData   = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var processFolder  = AppContext.BaseDirectory;

        // Seven candidate paths are built, and paths that differ only in letter case collapse into
        // one through the case-insensitive Distinct.
        return new[]
        {
            Path.Combine(appData,      "AlsaNo", "session.json"),
            Path.Combine(appData,      "AlsaNo", "user.json"),
            Path.Combine(localAppData, "AlsaNo", "session.json"),
            Path.Combine(localAppData, "AlsaNo", "user.json"),
            Path.Combine(processFolder, "session.json"),
            Path.Combine(processFolder, "user.json"),
            Path.Combine(processFolder, "alsano_user.json")
        }.Distinct(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns the plan text for the email, or null when the email is blank, no connection string
    /// is found, no row matches, or any step throws, so callers cannot tell these cases apart.
    /// </summary>
    private async Task<string?> TryLoadPlanFromDatabaseAsync(string? email)
    {
        if (string.IsNullOrWhiteSpace(email)) return null;

        var connectionString = ResolveDbConnectionString();
        if (string.IsNullOrWhiteSpace(connectionString)) return null;

        try
        {
            // await using disposes the connection and the command asynchronously, even when
            // opening or querying throws.
            await using var conn = new Npgsql.NpgsqlConnection(connectionString);
            await conn.OpenAsync();

            // LOWER on both sides makes the match ignore letter case, COALESCE turns a NULL plan
            // column into "free", and LIMIT 1 keeps one row if an email appears more than once.
            await using var cmd = new Npgsql.NpgsqlCommand(@"
                SELECT COALESCE(plan, 'free')
                FROM users
                WHERE LOWER(email) = LOWER(@email)
                LIMIT 1;", conn);

            // The trimmed email goes in as a parameter, so it is never spliced into the SQL text.
            cmd.Parameters.AddWithValue("@email", email.Trim());
            var result = await cmd.ExecuteScalarAsync();
            // ExecuteScalarAsync gives the first column of the first row, or null when there is no
            // row, so the null-conditional call passes that null through.
            return result?.ToString();
        }
        catch (Exception ex)
        {
            // Connection, authentication and query errors all end here and look the same as "no
            // plan".
            return null;
        }
    }

    /// <summary>
    /// Application properties are searched first and environment variables second; the first
    /// non-blank string found wins and is returned trimmed.
    /// </summary>
    private string? ResolveDbConnectionString()
    {
        // 1) Application properties
        try
        {
            // Exceptions while reading application properties are swallowed, so the lookup falls
            // through to the environment variables.
            if (Application.Current?.Properties != null)
            {
                foreach (var key in new[] { "AlsaNo_DbConnectionString", "DbConnectionString", "DatabaseUrl", "DATABASE_URL" })
                {
                    // A key counts only when its value is a non-blank string; values of other
                    // types are skipped.
                    if (Application.Current.Properties.Contains(key) &&
                        Application.Current.Properties[key] is string cs &&
                        !string.IsNullOrWhiteSpace(cs))
                    {
                        return cs.Trim();
                    }
                }
            }
        }
        catch
        {
        }

        // 2) Environment variables
        foreach (var key in new[] { "ALSANO_DB_CONNECTION_STRING", "DATABASE_URL", "NEON_DATABASE_URL", "ALSANO_DATABASE_URL" })
        {
            // Environment keys are tried in array order, so an earlier key shadows later ones when
            // several are set.
            var cs = Environment.GetEnvironmentVariable(key);
            if (!string.IsNullOrWhiteSpace(cs)) return cs.Trim();
        }

        // A null result makes TryLoadPlanFromDatabaseAsync return null without opening a
        // connection.
        return null;
    }

    /// <summary>
    /// The locked, pro and target fields set here are the only state InfoBubblePrimaryButton_Click
    /// reads, so the visible text and these fields must be set together. A locked bubble turns the
    /// primary button into an unlock action with the gold style. FindResource throws if either
    /// style key is missing from the resources.
    /// </summary>
    private void ShowInfoBubble(string modeLabel, string state, string title, string shortText,
                                string explanation, bool locked, bool forPro, string? targetKey)
    {
        _infoBubbleLocked = locked;
        _infoBubbleForPro = forPro;
        _infoBubbleTargetKey = targetKey;

        InfoBubbleModeText.Text = modeLabel;
        InfoBubbleStateText.Text = state;
        InfoBubbleTitleText.Text = title;
        InfoBubbleShortText.Text = shortText;
        InfoBubbleMeasureText.Text = explanation;

        if (locked)
        {
            InfoBubblePrimaryButton.Content = "🔓  Unlock Pro";
            InfoBubblePrimaryButton.Style = (Style)FindResource("GoldActionBtn");
        }
        else
        {
            InfoBubblePrimaryButton.Content = "▶  Run Selected";
            InfoBubblePrimaryButton.Style = (Style)FindResource("ActionBtn");
        }

        InfoBubble.Visibility = Visibility.Visible;
    }

    private void ShowFreeBubble(string key)
    {
        // GetFreeMeta falls back to generic placeholder metadata for unknown keys, so the bubble
        // still opens with an empty description.
        var meta = GetFreeMeta(key);
        ShowInfoBubble(
            "FREE TEST",
            "selection preview",
            meta.Title,
            meta.ShortDesc,
            meta.Explanation,
            locked: false,
            forPro: false,
            targetKey: key
        );
    }

    private void ShowProBubble(string key)
    {
        // Without pro access no pro preview appears; the upgrade window opens instead.
        if (!_hasProAccess)
        {
            ShowProLockedBubble();
            return;
        }

        var meta = GetMeta(key);
        ShowInfoBubble(
            "PRO TEST",
            "selection preview",
            meta.Title,
            meta.ShortDesc,
            meta.Explanation,
            locked: false,
            forPro: true,
            targetKey: key
        );
    }

    private void ShowProLockedBubble()
    {
        // The bubble is hidden first, so it does not stay open behind the upgrade window and its
        // stored target key is cleared.
        HideInfoBubble();
        UpgradeToProWindow.ShowForFeature(
            this,
            "Benchmark Pro Pack",
            _currentPlan,
            _currentUserEmail,
            null,
            "AlsaNo Pro"
        );
    }

    /// <summary>
    /// Clearing the fields together with hiding the bubble means a stale key can never be run by a
    /// later primary-button click.
    /// </summary>
    private void HideInfoBubble()
    {
        InfoBubble.Visibility = Visibility.Collapsed;
        _infoBubbleLocked = false;
        _infoBubbleForPro = false;
        _infoBubbleTargetKey = null;
    }

    private void InfoBubbleCloseButton_Click(object sender, RoutedEventArgs e)
    {
        HideInfoBubble();
    }

    private void InfoBubblePrimaryButton_Click(object sender, RoutedEventArgs e)
    {
        // Clicks are ignored while a run is in progress.
        if (InteractionBlockedByRun()) return;

        if (_infoBubbleLocked)
        {
            UpgradeToProWindow.ShowForFeature(this, "Benchmark Pro Pack", _currentPlan, _currentUserEmail, null, "AlsaNo Pro");
            return;
        }

        // The key and mode are copied before HideInfoBubble because that call resets both fields.
        var key = _infoBubbleTargetKey;
        var runPro = _infoBubbleForPro;

        HideInfoBubble();

        // A pro key goes to RunOneProTest and a free key to RunFreeMode; a blank or null key just
        // leaves the bubble closed.
        if (runPro && !string.IsNullOrWhiteSpace(key))
        {
            RunOneProTest(key);
            return;
        }

        if (!runPro && !string.IsNullOrWhiteSpace(key))
        {
            RunFreeMode(key);
        }
    }

    private void OpenUpgradePage()
    {
        UpgradeToProWindow.ShowForFeature(this, "Benchmark Pro Pack", _currentPlan, _currentUserEmail, null, "AlsaNo Pro");
    }

    /// <summary>
    /// StopLive runs first so only one timer with one Tick handler is ever active. The buffer, unit
    /// and stopwatch are reset under _liveSync because PushLiveValue writes the same fields under
    /// that lock. Elapsed time counts from this call.
    /// </summary>
    private void StartLive(string unit, string phase)
    {
        StopLive();
        lock (_liveSync)
        {
            _liveData.Clear();
            _liveUnit = unit;
            _liveLatestValue = 0;
            _runStopwatch = System.Diagnostics.Stopwatch.StartNew();
        }
        SetLivePhase(phase);
        // Both status dots turn the primary accent color while live; StopLive sets them back to
        // the idle color.
        var livePrimary = AccentColor(AccentPrimaryHex);
        LiveDotBrush.Color = livePrimary;
        ProLiveDotBrush.Color = livePrimary;
        LiveElapsedText.Text = "0.0s";
        ProLiveElapsedText.Text = "0.0s";
        LiveValueText.Text = "--";
        ProLiveValueText.Text = "--";
        // The buffer is empty at this point, so these calls only clear the canvases, because
        // DrawLiveGraph returns with fewer than two samples.
        DrawLiveGraph(LiveGraphCanvas);
        DrawLiveGraph(ProLiveGraphCanvas);
        // Background priority and a 100 ms interval give roughly ten UI refreshes a second without
        // getting ahead of input handling.
        _liveTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(100) };
        _liveTimer.Tick += LiveTimer_Tick;
        _liveTimer.Start();
    }

    /// <summary>
    /// Safe to call when no timer exists; the dot colors are still reset. Removing the Tick handler
    /// stops the discarded timer from calling back into the window.
    /// </summary>
    private void StopLive()
    {
        if (_liveTimer != null)
        {
            _liveTimer.Stop();
            _liveTimer.Tick -= LiveTimer_Tick;
            _liveTimer = null;
        }
        var idle = AccentColor(AccentIdleDotHex);
        LiveDotBrush.Color = idle;
        ProLiveDotBrush.Color = idle;
    }

    /// <summary>
    /// All four phase labels are set together so the free and pro panels stay in step.
    /// </summary>
    private void SetLivePhase(string phase)
    {
        LiveStatusText.Text = phase;
        ProLiveStatusText.Text = phase;
        LivePhaseText.Text = phase;
        ProLivePhaseText.Text = phase;
    }

    /// <summary>
    /// The tick count is milliseconds / 120, with a minimum of one. For example, 600 ms gives 5
    /// ticks that push seedValue, seedValue+1 through seedValue+4 over about 600 ms, while 50 ms
    /// still gives one tick and waits 120 ms. The rising values make the graph move while nothing
    /// is being measured.
    /// </summary>
    private async Task ShowPhaseDelayAsync(string phase, int milliseconds, double seedValue = 0)
    {
        SetLivePhase(phase);
        int ticks = Math.Max(1, milliseconds / 120);
        for (int i = 0; i < ticks; i++)
        {
            PushLiveValue(seedValue + i);
            await Task.Delay(120);
        }
    }

    private void PushLiveValue(double value)
    {
        // NaN and infinite values are dropped, so the graph's Max and scaling always see finite
        // numbers.
        if (double.IsNaN(value) || double.IsInfinity(value)) return;
        lock (_liveSync)
        {
            _liveLatestValue = value;
            _liveData.Enqueue(value);
            // The queue is capped at LiveSamples by dropping the oldest entries, so once it is
            // full each push replaces the oldest sample.
            while (_liveData.Count > LiveSamples)
                _liveData.Dequeue();
        }
    }

    private void LiveTimer_Tick(object? sender, EventArgs e)
    {
        try
        {
            double latest;
            double elapsed;
            string unit;
            // The shared fields are copied under the lock, and the slower formatting and drawing
            // run outside it.
            lock (_liveSync)
            {
                latest = _liveLatestValue;
                elapsed = _runStopwatch?.Elapsed.TotalSeconds ?? 0;
                unit = _liveUnit;
            }
            // MB/s, IOPS and % show no decimals, Mops shows one decimal with "/s" added, and any
            // other unit shows one decimal followed by the unit; for example, 1234.56 with "MB/s"
            // becomes "1235 MB/s".
            string valueText = unit == "MB/s" ? $"{latest:F0} MB/s" :
                               unit == "Mops" ? $"{latest:F1} Mops/s" :
                               unit == "ms" ? $"{latest:F1} ms" :
                               unit == "IOPS" ? $"{latest:F0} IOPS" :
                               unit == "%" ? $"{latest:F0}%" :
                               $"{latest:F1} {unit}";
            LiveElapsedText.Text = $"{elapsed:F1}s";
            ProLiveElapsedText.Text = $"{elapsed:F1}s";
            LiveValueText.Text = valueText;
            ProLiveValueText.Text = valueText;
            DrawLiveGraph(LiveGraphCanvas);
            DrawLiveGraph(ProLiveGraphCanvas);
        }
        catch (Exception ex)
        {
        }
    }

    /// <summary>
    /// Rebuilds the whole canvas on each call from a snapshot of the buffer. With fewer than two
    /// samples, or before the canvas has a size, the canvas is left empty, and any drawing
    /// exception is swallowed.
    /// </summary>
    private void DrawLiveGraph(Canvas canvas)
    {
        try
        {
            canvas.Children.Clear();
            double[] values;
            lock (_liveSync) { values = _liveData.ToArray(); }
            if (values.Length < 2) return;
            double w = canvas.ActualWidth;
            double h = canvas.ActualHeight;
            if (w <= 0 || h <= 0) return;
            // The scale has 15% headroom above the largest sample; a non-positive maximum becomes
            // 1 to avoid dividing by zero or flipping the graph.
            double maxVal = values.Max() * 1.15;
            if (maxVal <= 0) maxVal = 1;
            // The width is split into LiveSamples slots, and startOffset right-aligns a partly
            // filled buffer so the newest sample always sits at the right edge. For example, if
            // LiveSamples were 60 and 10 samples were held, the first sample would be drawn at
            // slot 50.
            double step = w / Math.Max(1, LiveSamples - 1);
            int startOffset = LiveSamples - values.Length;
            // Faint grid lines are drawn at 25%, 50% and 75% of the height.
            for (int p = 25; p < 100; p += 25)
            {
                double y = h - p / 100.0 * h;
                canvas.Children.Add(new Line { X1 = 0, Y1 = y, X2 = w, Y2 = y,
                    Stroke = new SolidColorBrush(Color.FromArgb(20, 255, 255, 255)), StrokeThickness = 1 });
            }
            var pts = new PointCollection();
            var linePts = new PointCollection();
            for (int i = 0; i < values.Length; i++)
            {
                double x = (startOffset + i) * step;
                // Values use 92% of the height after the headroom scale, and negative results are
                // clamped to the top edge. For example, with h = 100 and a peak of 100 (maxVal
                // 115), a value of 50 gives y = 100 − 0.435 × 92 ≈ 60.
                double y2 = Math.Max(0, h - (values[i] / maxVal) * h * 0.92);
                pts.Add(new System.Windows.Point(x, y2));
                linePts.Add(new System.Windows.Point(x, y2));
            }
            // The fill polygon is closed by dropping from the last point and the first point to
            // the bottom edge.
            pts.Add(new System.Windows.Point(pts[pts.Count - 1].X, h));
            pts.Add(new System.Windows.Point(pts[0].X, h));
            canvas.Children.Add(new Polygon { Points = pts, Fill = new SolidColorBrush(
                Color.FromArgb(35, AccentColor(AccentPrimaryHex).R, AccentColor(AccentPrimaryHex).G, AccentColor(AccentPrimaryHex).B)),
                StrokeThickness = 0 });
            canvas.Children.Add(new Polyline { Points = linePts, Stroke = AccentBrush(AccentPrimaryHex),
                StrokeThickness = 2, StrokeLineJoin = PenLineJoin.Round,
                StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round });
            // The 7-pixel marker is offset by half its size so it is centred on the newest point.
            var lastPt = linePts[linePts.Count - 1];
            var dot = new Ellipse { Width = 7, Height = 7, Fill = AccentBrush(AccentPrimaryHex),
                Effect = new DropShadowEffect { Color = AccentColor(AccentPrimaryHex), BlurRadius = 6, ShadowDepth = 0, Opacity = 0.9 } };
            Canvas.SetLeft(dot, lastPt.X - 3.5);
            Canvas.SetTop(dot, lastPt.Y - 3.5);
            canvas.Children.Add(dot);
        }
        catch (Exception ex)
        {
        }
    }

    /// <summary>
    /// Redrawing on resize is needed because point positions depend on ActualWidth and
    /// ActualHeight.
    /// </summary>
    private void LiveGraph_SizeChanged(object s, SizeChangedEventArgs e) => DrawLiveGraph(LiveGraphCanvas);

    private void ProLiveGraph_SizeChanged(object s, SizeChangedEventArgs e) => DrawLiveGraph(ProLiveGraphCanvas);

    // ══ CONTINUOUS MONITOR ════════════════════════════════════════
    private void StartContinuousMonitor()
    {
        // Any earlier monitor is stopped first. The network interface is chosen once per start,
        // and the two Prime calls set baselines, so the first tick measures about 800 ms of
        // activity instead of totals since boot.
        StopContinuousMonitor();
        _continuousMonitorActive = true;
        _activeNetworkInterface = GetPreferredNetworkInterface();
        _prevNetworkSampleAt = DateTime.UtcNow;
        PrimeCpuUsageSnapshot();
        PrimeNetworkUsageSnapshot();

        ProContinuousStatsPanel.Visibility = Visibility.Visible;
        StopMonitorButton.Visibility = Visibility.Visible;
        StopMonitorButton.IsEnabled = true;
        HeaderStopMonitorButton.Visibility = Visibility.Visible;
        HeaderStopMonitorButton.IsEnabled = true;

        SeeAnalysisButton.Visibility = Visibility.Visible;
        // The analysis buttons are enabled only when earlier results exist to summarise.
        SeeAnalysisButton.IsEnabled = _lastResults.Count > 0;
        HeaderSeeAnalysisButton.Visibility = Visibility.Visible;
        HeaderSeeAnalysisButton.IsEnabled = _lastResults.Count > 0;

        ApplyBenchmarkTheme();
        // The live graph switches to percent units; each monitor tick pushes the CPU reading into
        // it.
        StartLive("%", "Continuous monitor");
        BenchmarkStatusText.Text = "Full report ready — continuous live monitor active";
        UpdateProProgress(100, "All tests completed — report open + live monitor running");

        _continuousMonitorTimer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(800)
        };
        _continuousMonitorTimer.Tick += ContinuousMonitorTimer_Tick;
        _continuousMonitorTimer.Start();
    }

    /// <summary>
    /// Only disables the stop buttons and leaves the panel visible, and it does not stop the live
    /// timer, so callers also call StopLive. ResetContinuousMonitorUi is the call that hides
    /// everything.
    /// </summary>
    private void StopContinuousMonitor()
    {
        if (_continuousMonitorTimer != null)
        {
            _continuousMonitorTimer.Stop();
            _continuousMonitorTimer.Tick -= ContinuousMonitorTimer_Tick;
            _continuousMonitorTimer = null;
        }
        _continuousMonitorActive = false;
        StopMonitorButton.IsEnabled = false;
        HeaderStopMonitorButton.IsEnabled = false;
        ApplyBenchmarkTheme();
    }

    private void ResetContinuousMonitorUi()
    {
        ContCpuValueText.Text = "--";
        ContCpuSubText.Text = "live monitor";
        ContRamValueText.Text = "--";
        ContRamSubText.Text = "live monitor";
        ContProcValueText.Text = "--";
        ContProcSubText.Text = "live monitor";
        ContNetValueText.Text = "--";
        ContNetSubText.Text = "live monitor";

        ProContinuousStatsPanel.Visibility = Visibility.Collapsed;
        StopMonitorButton.Visibility = Visibility.Collapsed;
        StopMonitorButton.IsEnabled = false;
        HeaderStopMonitorButton.Visibility = Visibility.Collapsed;
        HeaderStopMonitorButton.IsEnabled = false;

        SeeAnalysisButton.Visibility = Visibility.Collapsed;
        SeeAnalysisButton.IsEnabled = false;
        HeaderSeeAnalysisButton.Visibility = Visibility.Collapsed;
        HeaderSeeAnalysisButton.IsEnabled = false;

        ApplyBenchmarkTheme();
    }

    /// <summary>
    /// Every reading is taken before any label changes, and exceptions are swallowed so one failing
    /// reading does not escape the timer callback.
    /// </summary>
    private void ContinuousMonitorTimer_Tick(object? sender, EventArgs e)
    {
        try
        {
            double cpu = ReadCpuUsagePercent();
            var (usedGb, totalGb, memPercent) = ReadMemoryUsage();
            int processCount = SafeProcessCount();
            var (downloadMbps, uploadMbps) = ReadNetworkUsageMbps();

            ContCpuValueText.Text = $"{cpu:F0}%";
            // 80% or more reads as heavy and 45% or more as active, so exactly 45% shows "active
            // load".
            ContCpuSubText.Text = cpu >= 80 ? "heavy load" : cpu >= 45 ? "active load" : "light load";

            ContRamValueText.Text = $"{usedGb:F1} / {totalGb:F1} GB";
            ContRamSubText.Text = $"{memPercent:F0}% used";

            ContProcValueText.Text = processCount.ToString();
            // More than 220 processes reads as very busy and more than 150 as normal; exactly 150
            // counts as light.
            ContProcSubText.Text = processCount > 220 ? "very busy OS" : processCount > 150 ? "normal desktop load" : "light process load";

            ContNetValueText.Text = $"↓ {downloadMbps:F1} / ↑ {uploadMbps:F1}";
            ContNetSubText.Text = "Mbps";

            // The CPU sample goes into the shared buffer, and LiveTimer_Tick draws it on its own
            // schedule.
            PushLiveValue(cpu);
            SetLivePhase("Continuous monitor");
        }
        catch (Exception ex)
        {
        }
    }

    private void StopMonitorButton_Click(object sender, RoutedEventArgs e)
    {
        StopContinuousMonitor();
        StopLive();
        SetLivePhase("Continuous monitor stopped");
        BenchmarkStatusText.Text = "Continuous monitor stopped";
    }

    private void SeeAnalysisButton_Click(object sender, RoutedEventArgs e)
    {
        StopContinuousMonitor();
        StopLive();
        ShowProSummary();
    }

    /// <summary>
    /// Joins the two 32-bit halves of a FILETIME into one 64-bit count of 100-nanosecond units.
    /// </summary>
    private static ulong ToUInt64(FILETIME ft) => ((ulong)ft.dwHighDateTime << 32) | ft.dwLowDateTime;

    private void PrimeCpuUsageSnapshot()
    {
        // If GetSystemTimes fails, the previous baseline stays in place.
        if (!GetSystemTimes(out var idle, out var kernel, out var user)) return;
        _prevIdleTime = ToUInt64(idle);
        _prevKernelTime = ToUInt64(kernel);
        _prevUserTime = ToUInt64(user);
    }

    /// <summary>
    /// Works from the change since the previous call, and the new readings become the next
    /// baseline. Windows kernel time includes idle time, so busy = 1 − idle / (kernel + user). For
    /// example, idle 300, kernel 700 and user 300 give a total of 1000 and 70% busy. It returns 0
    /// when the call fails or no time has passed, and the result is clamped to 0–100.
    /// </summary>
    private double ReadCpuUsagePercent()
    {
        if (!GetSystemTimes(out var idle, out var kernel, out var user)) return 0;

        ulong idleNow = ToUInt64(idle);
        ulong kernelNow = ToUInt64(kernel);
        ulong userNow = ToUInt64(user);

        ulong idleDiff = idleNow - _prevIdleTime;
        ulong kernelDiff = kernelNow - _prevKernelTime;
        ulong userDiff = userNow - _prevUserTime;
        ulong totalDiff = kernelDiff + userDiff;

        _prevIdleTime = idleNow;
        _prevKernelTime = kernelNow;
        _prevUserTime = userNow;

        if (totalDiff == 0) return 0;
        double busy = (1.0 - (idleDiff / (double)totalDiff)) * 100.0;
        return Math.Clamp(busy, 0, 100);
    }

    private (double usedGb, double totalGb, double percent) ReadMemoryUsage()
    {
        var mem = new MEMORYSTATUSEX();
        if (!GlobalMemoryStatusEx(mem)) return (0, 0, 0);

        // Bytes are divided by 1024³ to get gigabytes; the percent comes from dwMemoryLoad as
        // reported by the system, not from used / total.
        double totalGb = mem.ullTotalPhys / 1024.0 / 1024.0 / 1024.0;
        double availGb = mem.ullAvailPhys / 1024.0 / 1024.0 / 1024.0;
        double usedGb = totalGb - availGb;
        return (usedGb, totalGb, mem.dwMemoryLoad);
    }

    /// <summary>
    /// Picks the fastest interface that is up and is neither loopback nor tunnel; returns null if
    /// there is none or if enumeration throws.
    /// </summary>
    private NetworkInterface? GetPreferredNetworkInterface()
    {
        try
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback && n.NetworkInterfaceType != NetworkInterfaceType.Tunnel)
                .OrderByDescending(n => n.Speed)
                .FirstOrDefault();
        }
        catch
        {
            return null;
        }
    }

    private void PrimeNetworkUsageSnapshot()
    {
        try
        {
            if (_activeNetworkInterface == null) return;
            var stats = _activeNetworkInterface.GetIPv4Statistics();
            _prevBytesReceived = stats.BytesReceived;
            _prevBytesSent = stats.BytesSent;
            _prevNetworkSampleAt = DateTime.UtcNow;
        }
        catch
        {
        }
    }

    /// <summary>
    /// Rate is bytes changed × 8 / 1,000,000 / seconds, with at least 0.25 s assumed. For example,
    /// 2,000,000 bytes received over 0.8 s gives 20 Mbps down. A counter that goes backwards gives
    /// a negative rate, which is clamped to 0, and the baseline moves forward on each successful
    /// call.
    /// </summary>
    private (double downloadMbps, double uploadMbps) ReadNetworkUsageMbps()
    {
        try
        {
            if (_activeNetworkInterface == null) return (0, 0);
            var stats = _activeNetworkInterface.GetIPv4Statistics();
            long receivedNow = stats.BytesReceived;
            long sentNow = stats.BytesSent;
            var now = DateTime.UtcNow;

            double seconds = Math.Max(0.25, (now - _prevNetworkSampleAt).TotalSeconds);
            double download = ((receivedNow - _prevBytesReceived) * 8.0) / 1000000.0 / seconds;
            double upload = ((sentNow - _prevBytesSent) * 8.0) / 1000000.0 / seconds;

            _prevBytesReceived = receivedNow;
            _prevBytesSent = sentNow;
            _prevNetworkSampleAt = now;

            return (Math.Max(0, download), Math.Max(0, upload));
        }
        catch
        {
            return (0, 0);
        }
    }

    /// <summary>
    /// Returns 0 when the process list cannot be read.
    /// </summary>
    private int SafeProcessCount()
    {
        try
        {
            return Process.GetProcesses().Length;
        }
        catch
        {
            return 0;
        }
    }

    // ══ MODE TABS ════════════════════════════════════════════════
    private void FreeModeTab_Click(object s, RoutedEventArgs e)
    {
        if (InteractionBlockedByRun()) return;
        SetMode(false);
    }

    private void ProModeTab_Click(object s, RoutedEventArgs e)
    {
        if (InteractionBlockedByRun()) return;

        // Without pro access the upgrade window opens and the view is forced back to free mode.
        if (!_hasProAccess)
        {
            ShowProLockedBubble();
            SetMode(false);
            return;
        }

        SetMode(true);
    }

    /// <summary>
    /// Access is checked again here, so no caller can switch to pro mode without it. Tag marks the
    /// active tab. Leaving pro mode hides the summary and shows the detail view again.
    /// </summary>
    private void SetMode(bool pro)
    {
        if (pro && !_hasProAccess)
            pro = false;

        _isProMode = pro;
        FreeModePanel.Visibility = pro ? Visibility.Collapsed  : Visibility.Visible;
        ProModePanel.Visibility  = pro ? Visibility.Visible     : Visibility.Collapsed;
        FreeNavPanel.Visibility  = pro ? Visibility.Collapsed  : Visibility.Visible;
        ProNavPanel.Visibility   = pro ? Visibility.Visible     : Visibility.Collapsed;
        FreeModeTab.Tag = pro ? null : "on";
        ProModeTab.Tag  = pro ? "on" : null;
        if (!pro)
        {
            _showingSummary = false;
            ProSummaryPanel.Visibility = Visibility.Collapsed;
            ProDetailBorder.Visibility = Visibility.Visible;
        }

        SetButtons(true);
        ApplyBenchmarkTheme();
    }

    // ══ FREE NAV ═════════════════════════════════════════════════
    private void FreeNavAll_Click(object s, RoutedEventArgs e)
    {
        if (InteractionBlockedByRun()) return;
        HideInfoBubble();
        // Clears any single-test selection and passes a null key to RunFreeMode straight away,
        // with no bubble step.
        _selectedFreeTest = null;
        SetFreeNavActive(FreeNavAll);
        UpdateFreeCardSelection();
        RunFreeMode(null);
    }

    private void FreeNavItem_Click(object s, RoutedEventArgs e)
    {
        if (InteractionBlockedByRun()) return;
        if (s is not Button btn) return;
        // Maps the clicked nav button to a test key; any other sender is ignored.
        string? key = btn == FreeNavCpu  ? "cpu"
                    : btn == FreeNavRam  ? "ram"
                    : btn == FreeNavDisk ? "disk"
                    : btn == FreeNavResp ? "resp"
                    : null;
        if (key == null) return;
        _selectedFreeTest = key;
        SetFreeNavActive(btn);
        UpdateFreeCardSelection();
        ShowFreeBubble(key);
        // Selecting only previews the test; the run starts from the bubble's primary button.
        LiveStatusText.Text = "Selected — click Run Selected to start";
        SetButtons(true);
    }

    private void FreeNavSummary_Click(object s, RoutedEventArgs e)
    {
        if (InteractionBlockedByRun()) return;
        HideInfoBubble();
        SetFreeNavActive(FreeNavSummary);
        FreeSummaryCard.Visibility = Visibility.Visible;
        FreeSummaryCard.BringIntoView();
    }

    private void FreeCard_Click(object s, MouseButtonEventArgs e)
    {
        // Card clicks are checked against _isRunning directly instead of InteractionBlockedByRun.
        if (_isRunning) return;
        string? key = s == CpuCard  ? "cpu"
                    : s == RamCard  ? "ram"
                    : s == DiskCard ? "disk"
                    : s == RespCard ? "resp"
                    : null;
        if (key == null) return;
        _selectedFreeTest = key;
        // Maps the card's key back to its nav button; the final fallback is reached only for
        // "resp".
        var btn = key == "cpu"  ? FreeNavCpu
                : key == "ram"  ? FreeNavRam
                : key == "disk" ? FreeNavDisk
                : FreeNavResp;
        SetFreeNavActive(btn);
        UpdateFreeCardSelection();
        ShowFreeBubble(key);
        LiveStatusText.Text = "Selected — click Run Selected to start";
        SetButtons(true);
    }

    /// <summary>
    /// Exactly one nav button carries the "active" tag after this call.
    /// </summary>
    private void SetFreeNavActive(Button btn)
    {
        foreach (var b in new[] { FreeNavAll, FreeNavCpu, FreeNavRam, FreeNavDisk, FreeNavResp, FreeNavSummary })
            b.Tag = null;
        btn.Tag = "active";
    }

    private void UpdateFreeCardSelection()
    {
        ApplyCardSelection(CpuCard,  _selectedFreeTest == "cpu");
        ApplyCardSelection(RamCard,  _selectedFreeTest == "ram");
        ApplyCardSelection(DiskCard, _selectedFreeTest == "disk");
        ApplyCardSelection(RespCard, _selectedFreeTest == "resp");
    }

    /// <summary>
    /// A selected card gets the primary accent border at 1.4 thickness; the others get a dark
    /// 1-pixel border.
    /// </summary>
    private void ApplyCardSelection(Border card, bool selected)
    {
        card.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(
            selected ? AccentPrimaryHex : "#111111"));
        card.BorderThickness = selected ? new Thickness(1.4) : new Thickness(1);
    }

    /// <summary>
    /// Unknown keys return placeholder metadata with empty descriptions and "--" impact.
    /// </summary>
    private TestMeta GetFreeMeta(string key) => key switch
    {
        "cpu" => new TestMeta
        {
            Category = "FREE",
            Title = "CPU Performance",
            ShortDesc = "Quick multi-threaded CPU check across all available cores.",
            Explanation = "This test calculates raw compute throughput across your processor threads. It is meant to estimate how well your CPU can handle game logic, background engine tasks and heavier scenes in modern games.",
            GamingImpact = "High"
        },

        "ram" => new TestMeta
        {
            Category = "FREE",
            Title = "Memory Bandwidth",
            ShortDesc = "Measures write, copy and read throughput in system memory.",
            Explanation = "This test calculates how quickly large chunks of data move through RAM. In practice, faster memory can help texture streaming, reduce some CPU stalls and improve overall system responsiveness.",
            GamingImpact = "High"
        },

        "disk" => new TestMeta
        {
            Category = "FREE",
            Title = "Storage Speed",
            ShortDesc = "Sequential storage benchmark using a temporary local file.",
            Explanation = "This test calculates sequential write and read speeds on your current storage. It mainly matters for loading times, asset unpacking and how quickly large data blocks can be read by games.",
            GamingImpact = "High"
        },

        "resp" => new TestMeta
        {
            Category = "FREE",
            Title = "System Snappiness",
            ShortDesc = "Mixed scheduler, allocation and responsiveness test.",
            Explanation = "This test calculates how reactive Windows feels under mixed CPU, allocation and sorting workloads. It gives a broad signal for desktop responsiveness and some light background interference.",
            GamingImpact = "Medium"
        },

        _ => new TestMeta
        {
            Category = "FREE",
            Title = "Free Test",
            ShortDesc = "",
            Explanation = "",
            GamingImpact = "--"
        }
    };


}
