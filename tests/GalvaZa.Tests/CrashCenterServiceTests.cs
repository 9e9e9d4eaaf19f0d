/*
 * Tests CrashCenterService inside the empty temporary profile that TempProfile creates. Each step
 * builds a new service instance, so anything carried between steps has to go through files on
 * disk. The tests cover the unclean-session flag, the stability band chosen from record counts,
 * the layout of the text report, and an event scan on a machine that has no Windows event log.
 */
using Xunit;

namespace GalvaZa.Tests;

// Saving records is not tested here: System.Text.Json reads the signatures of all of
// CrashCenterRecord's properties, JsonIgnore'd brushes included, and PresentationCore cannot load
// on Linux, so SaveRecordsAsync throws and LoadRecordsAsync always returns an empty list here.
public class CrashCenterServiceTests : TempProfile
{
    [Fact]
    public async Task Session_IsUncleanAfterStart_UntilEnded()
    {
        // In a fresh profile no session has been marked yet, so the last session reads as clean.
        Assert.False(await new CrashCenterService().WasLastSessionUncleanAsync());

        // A start that is never followed by an end is what a crashed run leaves behind.
        await new CrashCenterService().MarkSessionStartedAsync();
        // The next launch is a new service reading the same state file.
        Assert.True(await new CrashCenterService().WasLastSessionUncleanAsync());

        // Ending the session clears the flag for the next launch.
        await new CrashCenterService().MarkSessionEndedAsync();
        Assert.False(await new CrashCenterService().WasLastSessionUncleanAsync());
    }

    /// <summary>
    /// The rows mark the edges of each band. Resolved criticals still count: one resolved critical
    /// already gives Needs Attention. Three resolved warnings with two open infos stay Stable, but
    /// four warnings or three open infos do not. Three criticals or six open infos give High Risk.
    /// </summary>
    [Theory]
    [InlineData(0, 0, 0, "Stable")]
    [InlineData(0, 3, 2, "Stable")]
    [InlineData(1, 0, 0, "Needs Attention")]
    [InlineData(0, 4, 0, "Needs Attention")]
    [InlineData(0, 0, 3, "Needs Attention")]
    [InlineData(2, 9, 5, "Needs Attention")]
    [InlineData(3, 0, 0, "High Risk")]
    [InlineData(0, 0, 6, "High Risk")]
    public async Task BuildSummary_PicksTheStabilityBand(int resolvedCritical, int resolvedWarnings, int openInfo, string expected)
    {
        // Only severity and resolved state vary here; every other field keeps its default value.
        var records = Records(CrashCenterSeverity.Critical, resolvedCritical, resolved: true)
            .Concat(Records(CrashCenterSeverity.Warning, resolvedWarnings, resolved: true))
            .Concat(Records(CrashCenterSeverity.Info, openInfo, resolved: false));

        var summary = await new CrashCenterService().BuildSummaryAsync(records);

        Assert.Equal(expected, summary.StabilityLabel);
    }

    [Fact]
    public async Task ExportReport_WritesTheCountsAndEachRecordNewestFirst()
    {
        // Expected counts for these three records: origins AlsaNo and SessionMonitor fall under
        // "AlsaNo/session" (2) and WindowsApplicationLog under "Windows logs" (1). Open is 2
        // because one record is resolved. Last 7 days is 2 because the 10-day-old note falls
        // outside.
        var now = DateTime.UtcNow;
        var records = new[]
        {
            new CrashCenterRecord { TimestampUtc = now.AddDays(-10), Severity = CrashCenterSeverity.Info, Origin = CrashCenterOrigin.SessionMonitor, Title = "Old session note", EventId = "SESSION-DIRTY" },
            new CrashCenterRecord { TimestampUtc = now, Severity = CrashCenterSeverity.Critical, Origin = CrashCenterOrigin.AlsaNo, Title = "AlsaNo crash detected", ExceptionType = "System.InvalidOperationException", Details = "boom at line 3" },
            new CrashCenterRecord { TimestampUtc = now.AddHours(-1), Severity = CrashCenterSeverity.Warning, Origin = CrashCenterOrigin.WindowsApplicationLog, Title = "Game.exe stopped", SourceName = "Application Error", IsResolved = true },
        };
        // TempProfile points XDG_DATA_HOME at the temporary folder, and nothing here creates
        // "exports", so the export is expected to create that folder itself.
        var target = Path.Combine(Environment.GetEnvironmentVariable("XDG_DATA_HOME")!, "exports", "report.txt");

        var written = await new CrashCenterService().ExportReportAsync(target, records);

        Assert.Equal(target, written);
        var lines = File.ReadAllLines(target);
        // Assert.Contains on the string array needs each expected text to equal one whole line of
        // the report.
        foreach (var expected in new[]
                 {
                     "Stability: Needs Attention", "Total records: 3", "Critical: 1", "Warnings: 1", "Info: 1",
                     "AlsaNo/session: 2", "Windows logs: 1", "Open records: 2", "Last 7 days: 2",
                     "Exception: System.InvalidOperationException", "boom at line 3",
                     "Source: Application Error", "Status: RESOLVED", "Event ID: SESSION-DIRTY",
                 })
        {
            Assert.Contains(expected, lines);
        }

        // The records are passed in unsorted, but the report must list them newest first: now,
        // then an hour ago, then ten days ago.
        var titles = lines.Where(l => l.StartsWith("Title: ")).ToArray();
        Assert.Equal(new[] { "Title: AlsaNo crash detected", "Title: Game.exe stopped", "Title: Old session note" }, titles);
    }

    [Fact]
    public async Task ScanRecentWindowsEvents_WithoutAnEventLog_ImportsNothing()
    {
        var service = new CrashCenterService();

        // With no Windows event log available, the scan imports nothing and still leaves an empty
        // JSON array in the records file.
        Assert.Equal(0, await service.ScanRecentWindowsEventsAsync());
        Assert.Equal("[]", File.ReadAllText(service.RecordsPath));
    }

    /// <summary>
    /// Gives count records of one severity and resolved state; a count of 0 yields an empty
    /// sequence.
    /// </summary>
    private static IEnumerable<CrashCenterRecord> Records(CrashCenterSeverity severity, int count, bool resolved) =>
        Enumerable.Range(0, count).Select(_ => new CrashCenterRecord { Severity = severity, IsResolved = resolved });
}
