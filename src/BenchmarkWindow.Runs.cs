/*
 * Runs the window's benchmark flows: the Free pack of four tests and the Pro suite of twelve,
 * either one test at a time or all in sequence. Every run first checks the shared _isRunning flag
 * and stops the continuous monitor. It then takes the lock overlay and disables buttons, and
 * releases both in a finally block. Free results are written into the card text blocks and read
 * back from them to build a BenchmarkSession. The session in place before the run becomes
 * _prevSession for a before/after comparison. Pro results go into the _lastResults cache and
 * per-test history, and the global score is the truncated average of the cached scores above zero.
 */
using System.Management;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace GalvaZa;

public partial class BenchmarkWindow : Window
{
    /// <summary>
    /// In Pro mode, the user must have Pro access and a selected Pro test key; in Free mode, a
    /// selected free test key is enough. If nothing is selected, the click does nothing apart from
    /// hiding the info bubble.
    /// </summary>
    private void RunSelectedButton_Click(object sender, RoutedEventArgs e)
    {
        if (InteractionBlockedByRun()) return;
        HideInfoBubble();

        if (_isProMode)
        {
            if (!_hasProAccess)
            {
                ShowProLockedBubble();
                return;
            }

            if (!string.IsNullOrWhiteSpace(_selectedTest))
                RunOneProTest(_selectedTest);
        }
        else
        {
            if (!string.IsNullOrWhiteSpace(_selectedFreeTest))
                RunFreeMode(_selectedFreeTest);
        }
    }

    /// <summary>
    /// In Free mode this passes null to RunFreeMode, and null means all four Free sections run in
    /// order.
    /// </summary>
    private void RunAllButton_Click(object s, RoutedEventArgs e)
    {
        if (InteractionBlockedByRun()) return;
        HideInfoBubble();

        if (_isProMode)
        {
            if (!_hasProAccess)
            {
                ShowProLockedBubble();
                return;
            }

            RunAllPro();
        }
        else
            RunFreeMode(null);
    }

    /// <summary>
    /// A null argument runs the cpu, ram, disk and resp sections in that order; otherwise only the
    /// section whose key matches runs. A key that matches none runs no section but still reaches
    /// the aggregate step. The method is async void, so every exception must be caught inside it.
    /// </summary>
    private async void RunFreeMode(string? only)
    {
        // The flag is checked and set before the first await, on the UI thread, so a second click
        // during a run returns here.
        if (_isRunning) return;
        StopContinuousMonitor();
        ResetContinuousMonitorUi();
        _isRunning = true;
        BeginBenchmarkLock(only == null ? "Running Free benchmark pack" : $"Running {GetFreeMeta(only).Title}", "AlsaNo is collecting measurements. Navigation and browsing are temporarily locked.");
        SetButtons(false);
        // The snapshot is taken before any section changes scores. UpdateFreeAggregateAndSummary
        // stores it as _prevSession only when a full report forms, so a partial run does not
        // rotate the sessions.
        var previousSessionSnapshot = _currentSession;

        // Only a full run hides the summary, because it is rebuilt once all four scores are
        // present; a single-test run leaves the current summary in place.
        if (only == null) FreeSummaryCard.Visibility = Visibility.Collapsed;

        try
        {
            // CPU
            if (only == null || only == "cpu")
            {
                BenchmarkStatusText.Text = "Testing CPU...";
                // Each progress call has two values: the first is for a full run, the second for a
                // single test. A lone CPU run therefore shows 18, then 42, and the aggregate step
                // follows.
                UpdateBenchmarkLock(only == null ? 10 : 18, "Testing CPU Performance", "Measuring multi-thread compute throughput.");
                StartLive("Mops", "CPU multi-thread");
                HighlightRunCard(CpuCard, true);
                // Task.Run keeps the measurement off the UI thread, and the code after await
                // resumes on the WPF dispatcher, so the controls below can be touched directly.
                var r = await Task.Run(FreeCpu);

                StopLive();
                HighlightRunCard(CpuCard, false);
                // The score lands in the text block as plain text, and GetScore later parses it
                // back, so the aggregate depends on this text staying an integer.
                SetFreeScore(CpuScoreText, CpuScoreBar, r.Score, "#82B1FF");
                SetFreeGrade(CpuGradeText, r.Score);
                CpuDetailsText.Text = r.Detail;
                CpuHintText.Text = r.Hint;
                UpdateBenchmarkLock(only == null ? 25 : 42, "CPU test completed", "Moving to the next measurement.");
            }

            // RAM
            if (only == null || only == "ram")
            {
                BenchmarkStatusText.Text = "Testing RAM...";
                UpdateBenchmarkLock(only == null ? 35 : 50, "Testing Memory Bandwidth", "Measuring read, write and copy throughput.");
                StartLive("MB/s", "RAM bandwidth");
                HighlightRunCard(RamCard, true);
                // Same pattern as the CPU section: live readout and card highlight on, measure
                // off-thread, then write score, grade, detail and hint.
                var r = await Task.Run(FreeRam);

                StopLive();
                HighlightRunCard(RamCard, false);
                SetFreeScore(RamScoreText, RamScoreBar, r.Score, "#FFAB40");
                SetFreeGrade(RamGradeText, r.Score);
                RamDetailsText.Text = r.Detail;
                RamHintText.Text = r.Hint;
                UpdateBenchmarkLock(only == null ? 50 : 68, "Memory test completed", "Preparing storage benchmark.");
            }

            // Disk
            if (only == null || only == "disk")
            {
                BenchmarkStatusText.Text = "Testing Disk...";
                UpdateBenchmarkLock(only == null ? 60 : 74, "Testing Storage Speed", "Running sequential storage passes.");
                StartLive("MB/s", "Disk sequential");
                HighlightRunCard(DiskCard, true);
                // Disk section, same sequence; its progress runs 60 to 75 in a full run and 74 to
                // 86 alone.
                var r = await Task.Run(FreeDisk);

                StopLive();
                HighlightRunCard(DiskCard, false);
                SetFreeScore(DiskScoreText, DiskScoreBar, r.Score, "#EA80FC");
                SetFreeGrade(DiskGradeText, r.Score);
                DiskDetailsText.Text = r.Detail;
                DiskHintText.Text = r.Hint;
                UpdateBenchmarkLock(only == null ? 75 : 86, "Storage test completed", "Preparing responsiveness benchmark.");
            }

            // Response
            if (only == null || only == "resp")
            {
                BenchmarkStatusText.Text = "Testing System...";
                UpdateBenchmarkLock(only == null ? 85 : 90, "Testing System Snappiness", "Checking scheduler and responsiveness behavior.");
                StartLive("ms", "OS responsiveness");
                HighlightRunCard(RespCard, true);
                // The responsiveness section finishes at 96 in a full run, which leaves room for
                // the aggregate step, and at 100 when it runs alone.
                var r = await Task.Run(FreeResp);

                StopLive();
                HighlightRunCard(RespCard, false);
                SetFreeScore(ResponsivenessScoreText, ResponsivenessScoreBar, r.Score, "#00E676");
                SetFreeGrade(RespGradeText, r.Score);
                ResponsivenessDetailsText.Text = r.Detail;
                RespHintText.Text = r.Hint;
                UpdateBenchmarkLock(only == null ? 96 : 100, "System responsiveness completed", "Finalising results and scores.");
            }

            // This runs after single-test runs too, so running the last missing card when the
            // other three already hold scores completes a full report.
            var hasFullReport = UpdateFreeAggregateAndSummary(true, previousSessionSnapshot);
            BenchmarkStatusText.Text = hasFullReport
                ? $"Done ✓  Full Free report ready  {DateTime.Now:HH:mm:ss}"
                : $"Done ✓  {DateTime.Now:HH:mm:ss}";
        }
        catch (Exception ex)
        {
            // A throw skips the remaining sections. StopLive is called here because the failing
            // section never reached its own StopLive.
            BenchmarkStatusText.Text = $"Error: {ex.Message}";
            StopLive();
        }
        finally
        {
            // The flag and lock are released whatever happened, so a failed run does not leave
            // navigation locked.
            _isRunning = false;
        EndBenchmarkLock();
            UpdateFreeCardSelection();
            SetButtons(true);
            ApplyBenchmarkTheme();
        }
    }

    /// <summary>
    /// Any text that does not parse as an integer yields 0. Zero, like any negative value, fails
    /// the greater-than-zero check for a full report.
    /// </summary>
    private int GetScore(TextBlock tb)
    {
        if (!int.TryParse(tb.Text, out int v)) return 0;
        return v;
    }

    /// <summary>
    /// A highlighted card gets the accent brush and a 1.6 border; an unhighlighted one gets a dark
    /// 1-unit border.
    /// </summary>
    private void HighlightRunCard(Border card, bool on)
    {
        card.BorderBrush = on
            ? AccentBrush(AccentPrimaryHex)
            : new SolidColorBrush((Color)ColorConverter.ConvertFromString("#111111"));
        card.BorderThickness = on ? new Thickness(1.6) : new Thickness(1);
    }

    /// <summary>
    /// OrderBy is stable, so tied scores resolve to the first pair in CPU, RAM, Disk, System order.
    /// For example, cpu 60, ram 55, disk 55 and resp 80 names RAM as the weakest (55/100).
    /// </summary>
    private void ShowFreeSummaryCard(int global, int cpu, int ram, int disk, int resp)
    {
        FreeSummaryCard.Visibility = Visibility.Visible;
        FreeSumGrade.Text = GetGrade(global);
        FreeSumGrade.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(GetGradeColor(global)));
        FreeSumTier.Text = GetTierName(global);
        FreeSumVerdict.Text = BuildFreeVerdict(global);

        var pairs = new[] { ("CPU", cpu), ("RAM", ram), ("Disk", disk), ("System", resp) };
        var weak = pairs.OrderBy(x => x.Item2).First();
        FreeSumWeakest.Text = $"{weak.Item1} ({weak.Item2}/100)";
        FreeSumTopFix.Text = BuildTopFix(weak.Item1, weak.Item2);
    }

    /// <summary>
    /// Returns false and changes nothing unless all four cards parse to positive scores. The global
    /// score uses integer division: 81+70+65+77 = 293, and 293/4 = 73.
    /// </summary>
    private bool UpdateFreeAggregateAndSummary(bool navigateToSummary, BenchmarkSession? previousSessionSnapshot)
    {
        int cpu = GetScore(CpuScoreText);
        int ram = GetScore(RamScoreText);
        int disk = GetScore(DiskScoreText);
        int resp = GetScore(ResponsivenessScoreText);

        bool hasFullReport = cpu > 0 && ram > 0 && disk > 0 && resp > 0;
        if (!hasFullReport) return false;

        int global = (cpu + ram + disk + resp) / 4;
        UpdateGlobalScore(global);

        // _prevSession changes only here, on a full report, so the comparison always pairs two
        // complete sessions.
        _prevSession = previousSessionSnapshot;

        _currentSession = new BenchmarkSession
        {
            CpuScore = cpu,
            RamScore = ram,
            DiskScore = disk,
            RespScore = resp,
            GlobalScore = global,
            CpuDetail = CpuDetailsText.Text,
            RamDetail = RamDetailsText.Text,
            DiskDetail = DiskDetailsText.Text,
            RespDetail = ResponsivenessDetailsText.Text,
            CpuHint = CpuHintText.Text,
            RamHint = RamHintText.Text,
            DiskHint = DiskHintText.Text,
            RespHint = RespHintText.Text,
            RunAt = DateTime.Now
        };

        ShowFreeSummaryCard(global, cpu, ram, disk, resp);

        // The first full report has no earlier session, so the notes text keeps its prior content.
        if (_prevSession is not null)
            ShowComparison();

        if (navigateToSummary)
        {
            SetFreeNavActive(FreeNavSummary);
            // Background priority runs after pending layout and render work, so BringIntoView acts
            // on the card once it has been made visible and measured.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                FreeSummaryCard.Visibility = Visibility.Visible;
                FreeSummaryCard.BringIntoView();
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        return true;
    }

    /// <summary>
    /// Thresholds are checked from the top down. A global score of 73 fails 90 and 75 and matches
    /// 60, giving the "Solid system" verdict.
    /// </summary>
    private static string BuildFreeVerdict(int g)
        => g >= 90 ? "Your PC is a beast. Any game, any settings — it'll handle it."
         : g >= 75 ? "Excellent performance. Most games run great. A few tweaks could squeeze even more FPS."
         : g >= 60 ? "Solid system. Good for the majority of games. Targeted upgrades would help."
         : g >= 45 ? "Average. Games run fine but you're leaving FPS on the table."
         : g >= 30 ? "Below average. You may feel stutter in demanding games — focus on your weakest component first."
         :            "Your PC needs attention. Optimizations and possibly a hardware upgrade will dramatically improve gaming.";

    /// <summary>
    /// A score of 75 or more gives the same advice whatever the component is. Below that, the
    /// advice follows the weakest name, and the last arm covers any name other than the four
    /// ShowFreeSummaryCard passes.
    /// </summary>
    private static string BuildTopFix(string weakest, int score)
        => score >= 75 ? "Already strong — keep drivers updated and monitor temperatures."
         : weakest == "CPU"    ? "Set your Windows power plan to High Performance."
         : weakest == "RAM"    ? "Enable XMP/EXPO in BIOS — it's the biggest free RAM boost."
         : weakest == "Disk"   ? "Move games to an SSD/NVMe if you're still on a slow drive."
         : weakest == "System" ? "Close background apps and apply your AlsaNo gaming profile."
         :                       "Apply your AlsaNo gaming profile for a quick overall gain.";

    /// <summary>
    /// Each delta is current minus previous. A global score of 62 followed by 70 gives dg = 8,
    /// which selects the rising emoji; 0 selects the flat arrow.
    /// </summary>
    private void ShowComparison()
    {
        if (_prevSession is null || _currentSession is null) return;
        int dg = _currentSession.GlobalScore - _prevSession.GlobalScore;
        string em = dg > 0 ? "📈" : dg < 0 ? "📉" : "➡";
        BenchmarkNotesText.Text =
            $"{em} Before / After  (previous: {_prevSession.RunAt:HH:mm:ss})\n\n" +
            $"Global : {_prevSession.GlobalScore} → {_currentSession.GlobalScore} ({FormatSignedDelta(dg)})\n" +
            $"CPU    : {_prevSession.CpuScore} → {_currentSession.CpuScore} ({FormatSignedDelta(_currentSession.CpuScore - _prevSession.CpuScore)})\n" +
            $"RAM    : {_prevSession.RamScore} → {_currentSession.RamScore} ({FormatSignedDelta(_currentSession.RamScore - _prevSession.RamScore)})\n" +
            $"Disk   : {_prevSession.DiskScore} → {_currentSession.DiskScore} ({FormatSignedDelta(_currentSession.DiskScore - _prevSession.DiskScore)})\n" +
            $"System : {_prevSession.RespScore} → {_currentSession.RespScore} ({FormatSignedDelta(_currentSession.RespScore - _prevSession.RespScore)})";
    }

    /// <summary>
    /// State is cleared before the UI is rebuilt, so UpdateFreeCardSelection and
    /// UpdateSummaryContent see no sessions, results, history or selection. The summary content is
    /// refreshed only when the Pro summary view is open.
    /// </summary>
    private void ClearResultsButton_Click(object s, RoutedEventArgs e)
    {
        if (InteractionBlockedByRun()) return;
        HideInfoBubble();
        StopContinuousMonitor();
        StopLive();
        ResetContinuousMonitorUi();
        _prevSession = null; _currentSession = null;
        _proHistory.Clear(); _lastResults.Clear();
        _selectedTest = null;
        _selectedFreeTest = null;

        GlobalScoreText.Text = "--";
        GlobalGradeText.Text = "--";
        GlobalTierText.Text = "--";

        ResetFreeUI();
        ClearProDetail();
        ClearHistoryUI();
        UpdateFreeCardSelection();
        FreeSummaryCard.Visibility = Visibility.Collapsed;

        BenchmarkStatusText.Text = "Ready";
        BenchmarkNotesText.Text = "Select a card to inspect what it measures, then click Run Selected. Use Run All to benchmark the full Free pack and compare before/after AlsaNo optimizations.";
        UpdateProProgress(0, "Idle");

        if (_showingSummary) UpdateSummaryContent();
        SetButtons(true);
        ApplyBenchmarkTheme();
    }

    /// <summary>
    /// Every Free card gets -1 as its score, with the same colours RunFreeMode uses, and its
    /// details, hints and grades are reset to placeholders.
    /// </summary>
    private void ResetFreeUI()
    {
        SetFreeScore(CpuScoreText,              CpuScoreBar,              -1, "#82B1FF");
        SetFreeScore(RamScoreText,              RamScoreBar,              -1, "#FFAB40");
        SetFreeScore(DiskScoreText,             DiskScoreBar,             -1, "#EA80FC");
        SetFreeScore(ResponsivenessScoreText,   ResponsivenessScoreBar,   -1, "#00E676");
        CpuDetailsText.Text = RamDetailsText.Text = DiskDetailsText.Text = ResponsivenessDetailsText.Text = "--";
        CpuHintText.Text    = RamHintText.Text    = DiskHintText.Text    = RespHintText.Text = "";
        CpuGradeText.Text   = RamGradeText.Text   = DiskGradeText.Text   = RespGradeText.Text = "--";
    }

    /// <summary>
    /// Both Pro nav shortcuts apply the same run-lock and access checks as the main buttons before
    /// acting.
    /// </summary>
    private void ProNavAll_Click(object s, RoutedEventArgs e) { if (InteractionBlockedByRun()) return; if (!_hasProAccess) { ShowProLockedBubble(); return; } RunAllPro(); }
    private void ProNavSummary_Click(object s, RoutedEventArgs e) { if (InteractionBlockedByRun()) return; if (!_hasProAccess) { ShowProLockedBubble(); return; } ShowProSummary(); }

    /// <summary>
    /// This handler is shared by the Pro nav buttons, and the sender's Name is used as the test
    /// key.
    /// </summary>
    private void NavButton_Click(object sender, RoutedEventArgs e)
    {
        if (InteractionBlockedByRun()) return;
        if (!_hasProAccess)
        {
            ShowProLockedBubble();
            return;
        }

        if (sender is Button btn) SelectProTest(btn);
    }

    /// <summary>
    /// The button's Name becomes the key for GetMeta, _lastResults, history and the info bubble. A
    /// "active" Tag marks the current button, and every other nav Tag is cleared first.
    /// </summary>
    private void SelectProTest(Button btn)
    {
        _showingSummary = false;
        ProDetailBorder.Visibility = Visibility.Visible;
        ProSummaryPanel.Visibility = Visibility.Collapsed;

        foreach (var b in GetNavButtons()) b.Tag = null;
        ProNavSummary.Tag = null;
        btn.Tag = "active";

        _selectedTest = btn.Name;
        // The run button is enabled only when nothing is running.
        RunProTestButton.IsEnabled = !_isRunning;
        LoadTestMeta(_selectedTest);

        // The cached result is applied after LoadTestMeta, because LoadTestMeta resets the score
        // area only when no cached result exists.
        if (_lastResults.TryGetValue(_selectedTest, out var cached))
            ApplyProResult(cached);

        RefreshHistory(_selectedTest);
        ShowProBubble(_selectedTest);
        SetButtons(true);
    }

    /// <summary>
    /// The twelve button names are the test keys, and they must match the names in GetLiveUnit and
    /// RunAllPro's list.
    /// </summary>
    private IEnumerable<Button> GetNavButtons() => new[]
    {
        NavCpuSingle, NavCpuMulti, NavCpuInstr,
        NavRamBandwidth, NavRamLatency,
        NavDiskSeq, NavDiskRandom,
        NavTimerRes, NavDpcLatency, NavSysResp,
        NavGpu, NavNetwork
    };

    private IEnumerable<Button> GetFreeNavButtons() => new[]
    {
        FreeNavAll, FreeNavCpu, FreeNavRam, FreeNavDisk,
        FreeNavResp, FreeNavSummary
    };

    /// <summary>
    /// Clearing _selectedTest makes RunProTestButton_Click do nothing while the summary is shown.
    /// </summary>
    private void ShowProSummary()
    {
        _showingSummary = true;
        _selectedTest = null;
        foreach (var b in GetNavButtons()) b.Tag = null;
        ProNavSummary.Tag = "active";
        RunProTestButton.IsEnabled = false;

        ProDetailBorder.Visibility = Visibility.Collapsed;
        ProSummaryPanel.Visibility = Visibility.Visible;

        ApplyBenchmarkTheme();
        UpdateSummaryContent();
        SetButtons(true);
    }

    /// <summary>
    /// Descriptive texts always come from the metadata. The score, grade, bar and metrics are reset
    /// to placeholders only when no cached result exists, so a cached score is not wiped before the
    /// caller reapplies it.
    /// </summary>
    private void LoadTestMeta(string name)
    {
        var m = GetMeta(name);
        ProTestCategoryText.Text = m.Category;
        ProTestTitleText.Text    = m.Title;
        ProTestDescText.Text     = m.ShortDesc;
        ProExplanationText.Text  = m.Explanation;
        ProGamingImpactText.Text = "Gaming impact: " + m.GamingImpact;
        if (!_lastResults.ContainsKey(name))
        {
            ProAdviceText.Text = "Hit \"Run Test\" to get your personalised score and advice.";
            ProScoreText.Text = "--";
            ProGradeBadgeText.Text = "--";
            ProScoreText.Foreground = AccentBrush(AccentPrimaryHex);
            ProScoreBar.Value = 0;
            ProScorePercentText.Text = "0 / 100";
            ClearMetrics();
        }
    }

    private void RunProTestButton_Click(object s, RoutedEventArgs e)
    {
        if (_selectedTest is not null) RunOneProTest(_selectedTest);
    }

    /// <summary>
    /// The progress shown goes 0, 20, 45, 80 and 100, with staged delays around the measurement.
    /// ExecProTest runs on the thread pool, and the result is then cached, shown and pushed to
    /// history.
    /// </summary>
    private async void RunOneProTest(string name)
    {
        if (_isRunning) return;
        if (!_hasProAccess)
        {
            ShowProLockedBubble();
            return;
        }
        StopContinuousMonitor();
        ResetContinuousMonitorUi();

        _isRunning = true;
        BeginBenchmarkLock($"Running {GetMeta(name).Title}", "Advanced Pro measurements are in progress. Navigation and report browsing are temporarily locked.");
        SetButtons(false);
        HideInfoBubble();

        UpdateProProgress(0, "Preparing " + GetMeta(name).Title);
        BenchmarkStatusText.Text = $"Running {GetMeta(name).Title}...";
        ProScoreText.Text = "...";
        ProDetailBorder.Visibility = Visibility.Visible;
        ProSummaryPanel.Visibility = Visibility.Collapsed;
        _showingSummary = false;

        try
        {
            StartLive(GetLiveUnit(name), GetMeta(name).Title);

            await ShowPhaseDelayAsync("Preparing environment", 350, 1);
            UpdateProProgress(20, "Warm-up");

            await ShowPhaseDelayAsync("Warm-up pass", 450, 2);
            UpdateProProgress(45, "Measuring");

            var r = await Task.Run(() => ExecProTest(name));

            UpdateProProgress(80, "Scoring");
            await ShowPhaseDelayAsync("Scoring and grading", 320, r.Score);

            // Caching before averaging lets the new score count. The global score averages every
            // cached score above zero: cached scores 70, 85 and 0 average to 77.5, and the int
            // cast makes it 77.
            _lastResults[name] = r;
            ApplyProResult(r);
            PushHistory(name, r);
            RefreshHistory(name);

            var scores = _lastResults.Values
                .Where(x => x.Score > 0)
                .Select(x => x.Score)
                .ToList();

            if (scores.Any())
                UpdateGlobalScore((int)scores.Average());

            UpdateProProgress(100, "Done");
            BenchmarkStatusText.Text = $"{GetMeta(name).Title} — done  {DateTime.Now:HH:mm:ss}";
        }
        catch (Exception ex)
        {
            // On failure nothing is cached, so any earlier result for this test stays in
            // _lastResults.
            BenchmarkStatusText.Text = $"Error: {ex.Message}";
        }
        finally
        {
            StopLive();
            _isRunning = false;
        EndBenchmarkLock();
            SetButtons(true);
            ApplyBenchmarkTheme();
        }
    }

    /// <summary>
    /// Unknown keys, NavGpu included, fall back to "%".
    /// </summary>
    private string GetLiveUnit(string name)
        => name switch
        {
            "NavCpuSingle" or "NavCpuMulti" or "NavCpuInstr" => "Mops",
            "NavRamBandwidth" => "MB/s",
            "NavRamLatency" => "ms",
            "NavDiskSeq" => "MB/s",
            "NavDiskRandom" => "IOPS",
            "NavTimerRes" => "ms",
            "NavDpcLatency" => "ms",
            "NavSysResp" => "ms",
            "NavNetwork" => "ms",
            _ => "%"
        };

    /// <summary>
    /// The twelve keys run in this order, which differs from the nav order, and each one gets an
    /// equal slice of the progress bar. A test that throws is counted as failed and the loop goes
    /// on; only scores above zero enter the global average.
    /// </summary>
    private async void RunAllPro()
    {
        if (_isRunning) return;
        if (!_hasProAccess)
        {
            ShowProLockedBubble();
            return;
        }
        StopContinuousMonitor();
        ResetContinuousMonitorUi();

        _isRunning = true;
        BeginBenchmarkLock("Running full Pro benchmark pack", "AlsaNo is executing the full advanced suite. Navigation is temporarily locked.");
        SetButtons(false);
        HideInfoBubble();

        string[] all =
        {
            "NavCpuMulti", "NavCpuSingle", "NavCpuInstr",
            "NavRamBandwidth", "NavRamLatency",
            "NavDiskSeq", "NavDiskRandom", "NavSysResp",
            "NavTimerRes", "NavDpcLatency", "NavGpu", "NavNetwork"
        };

        int total = 0, count = 0, failed = 0;

        try
        {
            ProDetailBorder.Visibility = Visibility.Visible;
            ProSummaryPanel.Visibility = Visibility.Collapsed;
            _showingSummary = false;

            for (int index = 0; index < all.Length; index++)
            {
                var name = all[index];
                var title = GetMeta(name).Title;
                // For index 3 of 12, the start is round(25) = 25 and the end is round(33.33) = 33.
                // The slice starts are 0, 8, 17, 25, 33, 42, 50, 58, 67, 75, 83 and 92.
                int startProgress = (int)Math.Round(index * 100.0 / all.Length);
                int endProgress = (int)Math.Round((index + 1) * 100.0 / all.Length);

                BenchmarkStatusText.Text = $"Running {title}  ({index + 1}/{all.Length})";

                foreach (var b in GetNavButtons()) b.Tag = null;
                // If no button has this name, _selectedTest keeps its earlier value and the result
                // below is not shown in the detail pane.
                var btn = GetNavButtonByName(name);
                if (btn is not null)
                {
                    btn.Tag = "active";
                    _selectedTest = name;
                }

                LoadTestMeta(name);
                UpdateProProgress(startProgress, "Preparing " + title);
                StartLive(GetLiveUnit(name), title);

                await ShowPhaseDelayAsync("Preparing environment", 250, index + 1);
                // The warm-up value stays inside the slice. A slice is about 8 points, so endProgress
                // - 20 falls below its start, and Max keeps the bar from moving back.
                UpdateProProgress(Math.Max(startProgress, Math.Min(endProgress - 20, startProgress + 10)), "Warm-up: " + title);

                await ShowPhaseDelayAsync("Warm-up pass", 350, index + 2);
                // Slices are 8 or 9 points wide, so end minus 8 wins and the measuring value sits
                // at the slice start or one above it. For index 1, min(17-8, 8+20) = 9.
                UpdateProProgress(Math.Min(endProgress - 8, startProgress + 20), "Measuring: " + title);

                try
                {
                    var r = await Task.Run(() => ExecProTest(name));

                    _lastResults[name] = r;
                    PushHistory(name, r);

                    // _selectedTest is set to the current test each iteration, so normally each
                    // result appears in the detail pane as it finishes.
                    if (name == _selectedTest)
                    {
                        ApplyProResult(r);
                        RefreshHistory(name);
                    }

                    // Zero scores are left out of both total and count, so they don't drag the
                    // average down.
                    if (r.Score > 0)
                    {
                        total += r.Score;
                        count++;
                    }

                    // The scoring value is at least one point past the slice start. For index 3,
                    // max(26, 31) = 31.
                    UpdateProProgress(Math.Max(startProgress + 1, endProgress - 2), "Scoring: " + title);
                    await ShowPhaseDelayAsync("Scoring and grading", 220, r.Score);
                }
                catch
                {
                    // Counted for the status line, then on to the next test.
                    failed++;
                }
                finally
                {
                    StopLive();
                }
            }

            // Integer division truncates, and the global score is left unchanged when no test
            // scored.
            if (count > 0)
                UpdateGlobalScore(total / count);

            if (_selectedTest is not null)
                RefreshHistory(_selectedTest);

            // Auto-open summary at the end
            ShowProSummary();

            BenchmarkStatusText.Text = $"All {all.Length} tests done ✓  Full report ready  {DateTime.Now:HH:mm:ss}";
            UpdateProProgress(100, "All tests completed — full report opened");
            // The continuous monitor restarts only if at least one test produced a score above
            // zero.
            if (count > 0)
                StartContinuousMonitor();
            // A test that threw has no result in the report, so the status says so last.
            if (failed > 0)
                BenchmarkStatusText.Text = $"{all.Length - failed} of {all.Length} tests done  ·  {failed} failed  {DateTime.Now:HH:mm:ss}";
        }
        finally
        {
            _isRunning = false;
        EndBenchmarkLock();
            SetButtons(true);
            ApplyBenchmarkTheme();
        }
    }

    /// <summary>
    /// The percentage is clamped to the range 0 to 100. The lock overlay mirrors it only during a
    /// Pro-mode run; Free runs update the lock themselves.
    /// </summary>
    private void UpdateProProgress(double percent, string text)
    {
        double p = Math.Max(0, Math.Min(100, percent));
        ProOverallProgressBar.Value = p;
        ProOverallProgressText.Text = text;

        if (_isRunning && _isProMode)
        {
            UpdateBenchmarkLock(
                p,
                text,
                "Advanced Pro measurements are in progress. Navigation is temporarily locked.");
        }
    }

    /// <summary>
    /// A linear search by control Name that returns null when no nav button matches.
    /// </summary>
    private Button? GetNavButtonByName(string name) => GetNavButtons().FirstOrDefault(b => b.Name == name);

    /// <summary>
    /// This fills the score, bar, grade and tier, and the six metric rows, then colours the advice
    /// box by score band.
    /// </summary>
    private void ApplyProResult(ProTestResult r)
    {
        ProScoreText.Text = r.Score.ToString();
        ProScoreBar.Value = r.Score;
        ProScorePercentText.Text = $"{r.Score} / 100";
        ProGradeBadgeText.Text = GetGrade(r.Score) + "  " + GetTierName(r.Score);
        ColorTB(ProScoreText, r.Score);
        ProGradeBadgeText.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(GetGradeColor(r.Score)));

        SetMetric(ProMetric1Label, ProMetric1Value, r.M1L, r.M1V);
        SetMetric(ProMetric2Label, ProMetric2Value, r.M2L, r.M2V);
        SetMetric(ProMetric3Label, ProMetric3Value, r.M3L, r.M3V);
        SetMetric(ProMetric4Label, ProMetric4Value, r.M4L, r.M4V);
        SetMetric(ProMetric5Label, ProMetric5Value, r.M5L, r.M5V);
        SetMetric(ProMetric6Label, ProMetric6Value, r.M6L, r.M6V);

        ProGamingImpactText.Text = "Gaming impact: " + r.GamingImpact;
        ProAdviceText.Text = r.Advice;

        // Three colour bands apply: 75 and above, 50 to 74, and below 50. They match the
        // thresholds used in SetSumVerdictColor's colour choices.
        string bg = r.Score >= 75 ? "#0A1A0F" : r.Score >= 50 ? "#1A1200" : "#1A0808";
        string border = r.Score >= 75 ? "#1A3A25" : r.Score >= 50 ? "#3A2400" : "#3A1414";
        string ac = r.Score >= 75 ? "#00E676" : r.Score >= 50 ? "#FFA726" : "#FF4444";

        ProAdviceBorder.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(bg));
        ProAdviceBorder.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(border));
        ProGamingImpactText.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(ac));
    }

    /// <summary>
    /// A null, empty or whitespace label collapses both the label and its value. A present label
    /// with a null value shows "--".
    /// </summary>
    private void SetMetric(TextBlock lbl, TextBlock val, string l, string v)
    {
        bool hasLabel = !string.IsNullOrWhiteSpace(l);
        lbl.Text = hasLabel ? l : "";
        val.Text = hasLabel ? (v ?? "--") : "";
        lbl.Visibility = val.Visibility = hasLabel ? Visibility.Visible : Visibility.Collapsed;
    }
}
