/*
 * Resets the Pro test detail panel, keeps a short per-test run history and rebuilds the summary
 * page from the latest results. UpdateSummaryContent reads _lastResults through GetLastScore,
 * groups the twelve test keys into five categories, and averages every score that exists into a
 * global score. From one ascending ranking it then rebuilds the category cards, the bottleneck
 * text and the numbered recommendations. A score of -1 marks a test with no result and is left out
 * of every average, ranking and colour. Run history lives in _proHistory keyed by test name, and
 * PushHistory must run before RefreshHistory for a new run to show.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Diagnostics.Eventing.Reader;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Ink;
using System.Net.Http.Json;
using Npgsql;
using Velopack;

namespace GalvaZa
{
    public partial class BenchmarkWindow : Window
    {
        // ===================== CLEAR / RESET =====================

        private void ClearMetrics()
        {
            // Six label/value pairs are blanked and made Visible again, so any metric hidden for
            // an earlier test reappears before the next test fills them in.
            foreach (var tb in new[]
            {
                ProMetric1Label, ProMetric1Value, ProMetric2Label, ProMetric2Value,
                ProMetric3Label, ProMetric3Value, ProMetric4Label, ProMetric4Value,
                ProMetric5Label, ProMetric5Value, ProMetric6Label, ProMetric6Value
            })
            { tb.Text = ""; tb.Visibility = System.Windows.Visibility.Visible; }
        }

        /// <summary>
        /// Puts the detail panel back to its placeholder state: prompt texts, dashes for score and
        /// grade, an empty bar, and cleared metrics.
        /// </summary>
        private void ClearProDetail()
        {
            ProTestCategoryText.Text    = "SELECT A TEST";
            ProTestTitleText.Text       = "Select a test from the left";
            ProTestDescText.Text        = "Each test measures a specific component relevant to gaming performance.";
            ProExplanationText.Text     = "Select a test from the left to see what it measures and why it matters for gaming.";
            ProAdviceText.Text          = "Select and run a test to get personalised advice.";
            ProGamingImpactText.Text    = "Gaming impact: --";
            ProScoreText.Text           = "--";
            ProGradeBadgeText.Text      = "--";
            ProScoreBar.Value           = 0;
            ProScorePercentText.Text    = "0 / 100";
            ClearMetrics();
        }

        // ===================== COMPARISON HISTORY =====================

        private void PushHistory(string name, ProTestResult r)
        {
            // The list for a test is created on its first run, so later calls can index it
            // directly.
            if (!_proHistory.ContainsKey(name))
                _proHistory[name] = new List<ProTestResult>();
            // Newest run goes to index 0, so index i + 1 is always the run before index i, which
            // RefreshHistory relies on for its delta.
            _proHistory[name].Insert(0, r);
            // Only one item is added per call, so removing index 3 keeps at most three runs; a
            // fourth push drops the oldest.
            if (_proHistory[name].Count > 3) _proHistory[name].RemoveAt(3);
        }

        private void RefreshHistory(string name)
        {
            // Slot order matches list order: the first row always shows the newest run.
            var entries = new[] {
                (ProHistory1Time, ProHistory1Score, ProHistory1Delta),
                (ProHistory2Time, ProHistory2Score, ProHistory2Delta),
                (ProHistory3Time, ProHistory3Score, ProHistory3Delta),
            };

            // runs stays null for a test never pushed, and every slot then falls through to the
            // dash branch.
            _proHistory.TryGetValue(name, out var runs);

            for (int i = 0; i < 3; i++)
            {
                var (timeTb, scoreTb, deltaTb) = entries[i];
                // Slots beyond the stored run count are blanked, so a test with one run shows one
                // filled row and two rows of dashes.
                if (runs != null && i < runs.Count)
                {
                    var run = runs[i];
                    timeTb.Text  = run.RunAt.ToString("HH:mm:ss");
                    scoreTb.Text = run.Score.ToString();
                    ColorTB(scoreTb, run.Score);

                    if (i + 1 < runs.Count)
                    {
                        // Each run is compared with the next older stored run. Example: scores
                        // [72, 65] give "+7 vs prev" in the accent colour on slot 0, while slot 1
                        // has nothing older and shows "first run".
                        int delta = run.Score - runs[i + 1].Score;
                        // A zero change counts as a gain and shows "+0 vs prev" in the accent
                        // colour; only negative deltas turn red.
                        deltaTb.Text      = (delta >= 0 ? "+" : "") + delta + " vs prev";
                        deltaTb.Foreground = new SolidColorBrush(
                            (Color)ColorConverter.ConvertFromString(delta >= 0 ? AccentPrimaryHex : "#FF4444"));
                    }
                    else { deltaTb.Text = "first run"; deltaTb.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#707070")); }
                }
                else
                {
                    timeTb.Text  = "--";
                    scoreTb.Text = "--";
                    deltaTb.Text = "--";
                    // The score colour is reset because ColorTB may have tinted this block during
                    // an earlier refresh.
                    scoreTb.Foreground = Brushes.White;
                    deltaTb.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#707070"));
                }
            }
        }

        /// <summary>
        /// Blanks all three history rows on screen but leaves _proHistory intact, so a later
        /// RefreshHistory can show the runs again.
        /// </summary>
        private void ClearHistoryUI()
        {
            foreach (var tb in new[] { ProHistory1Time, ProHistory2Time, ProHistory3Time })
                tb.Text = "--";
            foreach (var tb in new[] { ProHistory1Score, ProHistory2Score, ProHistory3Score })
            { tb.Text = "--"; tb.Foreground = Brushes.White; }
            foreach (var tb in new[] { ProHistory1Delta, ProHistory2Delta, ProHistory3Delta })
            { tb.Text = "--"; tb.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#707070")); }
        }

        // ===================== SUMMARY =====================

        private void UpdateSummaryContent()
        {
            // _lastResults holds one entry per test key that has a result, so an empty map means
            // nothing has run.
            bool anyRun = _lastResults.Count > 0;
            // The date shown is the latest RunAt across all tests, not the time of any single
            // test.
            SumDateText.Text = anyRun
                ? "Last updated: " + _lastResults.Values.Max(r => r.RunAt).ToString("dd MMM yyyy  HH:mm:ss")
                : "No benchmark run yet — click Run All to start all 12 tests";

            // Each category carries a display name, a one-letter icon, an accent hex and its tests
            // as key, short name and last score, with -1 for tests that have no result.
            var categories = new List<(string Cat, string Icon, string Accent, List<(string Key, string Name, int Score)> Tests)>
            {
                ("CPU", "C", "#82B1FF", new List<(string, string, int)>
                {
                    ("NavCpuSingle", "Single-Core", GetLastScore("NavCpuSingle")),
                    ("NavCpuMulti",  "Multi-Core",  GetLastScore("NavCpuMulti")),
                    ("NavCpuInstr",  "Instr. Mix",  GetLastScore("NavCpuInstr"))}),
                ("MEMORY", "R", "#FFAB40", new List<(string, string, int)>
                {
                    ("NavRamBandwidth", "Bandwidth", GetLastScore("NavRamBandwidth")),
                    ("NavRamLatency",   "Latency",   GetLastScore("NavRamLatency"))}),
                ("STORAGE", "D", "#EA80FC", new List<(string, string, int)>
                {
                    ("NavDiskSeq",    "Sequential", GetLastScore("NavDiskSeq")),
                    ("NavDiskRandom", "Random 4K",  GetLastScore("NavDiskRandom"))}),
                ("SYSTEM", "S", "#00E676", new List<(string, string, int)>
                {
                    ("NavTimerRes",  "Timer Res.",  GetLastScore("NavTimerRes")),
                    ("NavDpcLatency", "DPC Jitter", GetLastScore("NavDpcLatency")),
                    ("NavSysResp",   "Snappiness",  GetLastScore("NavSysResp"))}),
                ("HARDWARE", "H", "#40C4FF", new List<(string, string, int)>
                {
                    ("NavGpu",        "GPU Audit",       GetLastScore("NavGpu")),
                    ("NavNetwork",    "Network Latency", GetLastScore("NavNetwork"))}),
            };

            // Global score
            var allScores = categories.SelectMany(c => c.Tests).Where(t => t.Score >= 0).Select(t => t.Score).ToList();
            // The average is unweighted across tests and truncated. Example: 80, 75, 70 and 72
            // average 74.25, shown as 74. Categories with three tests therefore count for more
            // than those with two. The value is -1 when no test has a score.
            int global    = allScores.Any() ? (int)allScores.Average() : -1;
            if (global >= 0)
            {
                SumGlobalScore.Text   = global.ToString();
                SumGlobalGrade.Text   = $"{global} / 100  —  {GetGrade(global)}  {GetTierName(global)}";
                ColorTB(SumGlobalScore, global);
                SumVerdictText.Text   = BuildFreeVerdict(global);
                SetSumVerdictColor(global);
                // The window header score is updated only on this branch, so with no results it
                // keeps whatever it showed before.
                UpdateGlobalScore(global);
            }
            else
            {
                SumGlobalScore.Text       = "--";
                SumGlobalGrade.Text       = "/ 100";
                SumGlobalScore.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#00E676"));
                SumVerdictText.Text       = "Run all Pro tests to get your complete gaming verdict.";
            }

            // Score bars
            SumScoreGrid.Children.Clear();
            // Cards are rebuilt from scratch on every call; the Clear above stops them from piling
            // up.
            foreach (var (cat, icon, accent, tests) in categories)
                SumScoreGrid.Children.Add(BuildCategoryRow(cat, icon, accent, tests));

            // Bottleneck
            var ranked = categories.SelectMany(c => c.Tests).Where(t => t.Score >= 0).OrderBy(t => t.Score).ToList();
            // ranked is sorted ascending by score, so First is the weakest test; on a tie the
            // earlier test in category order wins, because OrderBy keeps input order for equal
            // keys.
            if (ranked.Any())
            {
                SumBottleneckName.Text = $"{ranked.First().Name} ({ranked.First().Score} / 100)";
                SumBottleneckText.Text = GetBottleneckAdvice(ranked.First().Key, ranked.First().Score);
            }
            else { SumBottleneckName.Text = "Run tests to identify your bottleneck"; SumBottleneckText.Text = "--"; }

            // Recommendations
            SumRecsPanel.Children.Clear();
            // Recommendations come from the same ascending list, so the first one always matches
            // the bottleneck shown above when that test scores under 75.
            var recs = BuildRecommendations(ranked);
            // Rows are numbered from 1 for the badge text.
            for (int i = 0; i < recs.Count; i++)
                SumRecsPanel.Children.Add(BuildRecRow(i + 1, recs[i]));
        }

        /// <summary>
        /// Returns -1 for a key with no stored result, the marker every caller checks with Score
        /// &gt;= 0.
        /// </summary>
        private int GetLastScore(string key) =>
            _lastResults.TryGetValue(key, out var r) ? r.Score : -1;

        private void SetSumVerdictColor(int score)
        {
            // Three bands: 75 and above green, 50 to 74 amber, below 50 red. Example: 74 gets the
            // amber background, border and text.
            string bg     = score >= 75 ? "#0A1A0F" : score >= 50 ? "#1A1200" : "#1A0808";
            string border = score >= 75 ? "#1A3A25" : score >= 50 ? "#3A2A00" : "#3A1414";
            string text   = score >= 75 ? "#00E676" : score >= 50 ? "#FFA726" : "#FF6B6B";
            SumVerdictBorder.Background  = new SolidColorBrush((Color)ColorConverter.ConvertFromString(bg));
            SumVerdictBorder.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(border));
            SumVerdictText.Foreground    = new SolidColorBrush((Color)ColorConverter.ConvertFromString(text));
        }

        /// <summary>
        /// Returns an empty string when the test has no result. Network and RAM latency get their
        /// own lines built from fixed metric slots; every other test shows its first metric as
        /// "label: value", but only when both parts are non-blank.
        /// </summary>
        private string GetSummaryMetricDetail(string key)
        {
            if (!_lastResults.TryGetValue(key, out var r)) return "";
            return key switch
            {
                "NavNetwork"    => $"Ping {r.M1V} ms • Jitter {r.M4V} ms • Loss {r.M5V}",
                "NavRamLatency" => $"DRAM {r.M3V} ns • {r.M4V}",
                _ => !string.IsNullOrWhiteSpace(r.M1L) && !string.IsNullOrWhiteSpace(r.M1V)
                    ? $"{r.M1L}: {r.M1V}"
                    : ""
            };
        }

        /// <summary>
        /// Builds one category card: a header with icon, name and category average, then one
        /// equal-width cell per test.
        /// </summary>
        private UIElement BuildCategoryRow(string catName, string icon, string accent,
            List<(string Key, string Name, int Score)> tests)
        {
            // Only tests with a score enter the average. Example: Single-Core 90, Multi-Core -1
            // and Instr. Mix 70 give 80. With no scored test it is -1, and the header shows "not
            // run".
            int avg  = tests.Any(t => t.Score >= 0) ? (int)tests.Where(t => t.Score >= 0).Average(t => t.Score) : -1;
            var acClr = (Color)ColorConverter.ConvertFromString(accent);

            var outer = new Border
            {
                Background      = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#040404")),
                BorderBrush     = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#141414")),
                BorderThickness = new Thickness(1),
                CornerRadius    = new CornerRadius(10),
                Padding         = new Thickness(14, 10, 14, 10),
                Margin          = new Thickness(0, 0, 0, 6)
            };

            var outerSp = new StackPanel();

            // ── Category header row ──
            var catGrid = new Grid { Margin = new Thickness(0, 0, 0, 8) };
            // Auto, star, auto columns: the star column takes all remaining width, pushing the
            // score to the right edge.
            catGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            catGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            catGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var iconBorder = new Border
            {
                Width           = 26, Height = 26, CornerRadius = new CornerRadius(6),
                Background      = new SolidColorBrush(Color.FromArgb(30, acClr.R, acClr.G, acClr.B))
            };
            iconBorder.Child = new TextBlock { Text = icon, FontSize = 12, FontWeight = FontWeights.Black,
                Foreground = new SolidColorBrush(acClr), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(iconBorder, 0);

            var catNameTb = new TextBlock { Text = catName, Foreground = Brushes.White, FontSize = 12,
                FontWeight = FontWeights.Black, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };
            Grid.SetColumn(catNameTb, 1);

            UIElement rightContent;
            // Score and grade share GetGradeColor, so they always use the same colour.
            if (avg >= 0)
            {
                var sp = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
                sp.Children.Add(new TextBlock { Text = avg.ToString(), FontSize = 20,
                    FontWeight = FontWeights.Black, Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(GetGradeColor(avg))) });
                sp.Children.Add(new TextBlock { Text = "  " + GetGrade(avg), FontSize = 13, FontWeight = FontWeights.Black,
                    Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(GetGradeColor(avg))), VerticalAlignment = VerticalAlignment.Center });
                rightContent = sp;
            }
            else { rightContent = new TextBlock { Text = "-- (not run)", Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#5A5A5A")), FontSize = 12, VerticalAlignment = VerticalAlignment.Center }; }
            Grid.SetColumn(rightContent, 2);

            catGrid.Children.Add(iconBorder);
            catGrid.Children.Add(catNameTb);
            catGrid.Children.Add(rightContent);
            outerSp.Children.Add(catGrid);

            // ── Tests row: UniformGrid splits the full card width equally among children ──
            var testsColumns = new System.Windows.Controls.Primitives.UniformGrid
            {
                Columns = tests.Count
            };

            for (int i = 0; i < tests.Count; i++)
            {
                var tst      = tests[i];
                bool hasScore = tst.Score >= 0;
                // Unrun tests use a fixed grey instead of a grade colour.
                string tc    = hasScore ? GetGradeColor(tst.Score) : "#5A5A5A";

                var cell = new Border
                {
                    Background      = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#080808")),
                    CornerRadius    = new CornerRadius(8),
                    Padding         = new Thickness(10, 8, 10, 8),
                    Margin          = new Thickness(0, 0, i < tests.Count - 1 ? 6 : 0, 0)
                };

                var col = new StackPanel();
                col.Children.Add(new TextBlock { Text = tst.Name,
                    Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#707070")), FontSize = 10 });
                col.Children.Add(new TextBlock { Text = hasScore ? tst.Score.ToString() : "--",
                    Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(tc)),
                    FontSize = 22, FontWeight = FontWeights.Black });
                col.Children.Add(new TextBlock { Text = hasScore ? GetGrade(tst.Score) + "  " + GetTierName(tst.Score) : "Not run",
                    Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hasScore ? tc : "#4A4A4A")), FontSize = 10 });
                // The detail line is looked up only for scored tests, and it is added only when
                // the lookup returns text.
                string summaryDetail = hasScore ? GetSummaryMetricDetail(tst.Key) : "";
                if (!string.IsNullOrWhiteSpace(summaryDetail))
                    col.Children.Add(new TextBlock
                    {
                        Text = summaryDetail,
                        Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#8A8A8A")),
                        FontSize = 9,
                        TextWrapping = TextWrapping.Wrap,
                        Margin = new Thickness(0, 4, 0, 0)
                    });
                cell.Child = col;
                testsColumns.Children.Add(cell);
            }

            outerSp.Children.Add(testsColumns);
            outer.Child = outerSp;
            return outer;
        }

        /// <summary>
        /// The 22 by 22 badge with corner radius 11 renders as a circle holding the row number.
        /// </summary>
        private UIElement BuildRecRow(int num, string text)
        {
            var row = new Border { Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#080808")),
                CornerRadius = new CornerRadius(8), Padding = new Thickness(12,8,12,8), Margin = new Thickness(0,0,0,5) };
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var numBadge = new Border { Width = 22, Height = 22, CornerRadius = new CornerRadius(11),
                Background = AccentBrush(AccentPanelHoverHex) };
            numBadge.Child = new TextBlock { Text = num.ToString(), FontSize = 10, FontWeight = FontWeights.Black,
                Foreground = AccentBrush(AccentPrimaryHex), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };

            var tb = new TextBlock { Text = text, Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#8A8A8A")),
                FontSize = 12, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(10, 0, 0, 0) };

            Grid.SetColumn(numBadge, 0); Grid.SetColumn(tb, 1);
            grid.Children.Add(numBadge); grid.Children.Add(tb);
            row.Child = grid;
            return row;
        }

        private System.Collections.Generic.List<string> BuildRecommendations(
            System.Collections.Generic.List<(string Key, string Name, int Score)> ranked)
        {
            var recs = new System.Collections.Generic.List<string>();
            // With no scored tests, the list holds a single prompt to run the tests.
            if (!ranked.Any()) { recs.Add("Run all Pro tests first to get personalised recommendations."); return recs; }

            // At most three tests under 75 are advised on, weakest first. Example: scores 40, 60,
            // 70, 74 and 80 yield advice for 40, 60 and 70 only.
            foreach (var t in ranked.Where(t => t.Score < 75).Take(3))
                recs.Add(GetBottleneckAdvice(t.Key, t.Score));

            // An empty list here means every scored test reached 75 or more, so one all-clear line
            // is shown instead.
            if (!recs.Any())
                recs.Add("✓ All tested components are performing well. Keep drivers updated and monitor temps.");
            return recs;
        }

        // ===================== HELPERS =====================

        private void UpdateGlobalScore(int score)
        {
            // Mirrors the global score into the window header as number, grade and tier.
            GlobalScoreText.Text      = score.ToString();
            ColorTB(GlobalScoreText, score);
            GlobalGradeText.Text      = GetGrade(score);
            GlobalGradeText.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(GetGradeColor(score)));
            GlobalTierText.Text       = GetTierName(score);
        }

        /// <summary>
        /// Recolours only the foreground; the caller sets the text.
        /// </summary>
        private static void ColorTB(TextBlock tb, int score) =>
            tb.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(GetGradeColor(score)));

        private static void SetFreeScore(TextBlock tb, ProgressBar bar, int score, string defaultHex)
        {
            // A negative score means no result: the text shows dashes, the bar is emptied and the
            // given default colour replaces any grade colour.
            if (score < 0) { tb.Text = "--"; bar.Value = 0; tb.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(defaultHex)); return; }
            tb.Text = score.ToString(); bar.Value = score; ColorTB(tb, score);
        }

        private static void SetFreeGrade(TextBlock g, int score)
        {
            // For a negative score only the text is reset; the foreground keeps its previous
            // colour.
            if (score < 0) { g.Text = "--"; return; }
            g.Text      = GetGrade(score);
            g.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(GetGradeColor(score)));
        }
    }
}
