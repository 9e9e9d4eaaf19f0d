/*
 * Tests PcCareStorage's JSON files inside the temporary profile. Maintenance history and
 * scheduled-cleaner settings are stored per scope string, and the last active scope is remembered
 * separately. The session's scope comes from UserSession.Email, trimmed and lower-cased, or is
 * "guest" when the email is empty. Files that cannot be parsed load as empty, while saves to them
 * throw and leave the file unchanged.
 */
using Xunit;

namespace GalvaZa.Tests;

public class PcCareStorageTests : TempProfile
{
    /// <summary>
    /// A fixed UTC day makes the timestamps built from it compare exactly.
    /// </summary>
    private static readonly DateTime Day = new(2025, 3, 1, 0, 0, 0, DateTimeKind.Utc);

    private static MaintenanceHistoryEntry At(int hour) => new() { TimestampUtc = Day.AddHours(hour) };

    /// <summary>
    /// The scheduled-cleaner file name, which some tests write into directly.
    /// </summary>
    private static string SchedulePath => Path.Combine(PcCareStorage.AppDataDirectory, "scheduled-cleaner.json");

    [Fact]
    public void History_IsKeptPerSignedInAccount()
    {
        UserSession.Email = "  Alice@Example.COM ";
        PcCareStorage.AppendHistoryForCurrentScope(At(9));
        UserSession.Email = string.Empty;
        PcCareStorage.AppendHistoryForCurrentScope(At(10));

        Assert.Equal(new[] { Day.AddHours(9) }, PcCareStorage.LoadHistory("alice@example.com").Select(x => x.TimestampUtc));
        Assert.Equal(new[] { Day.AddHours(10) }, PcCareStorage.LoadHistory("guest").Select(x => x.TimestampUtc));
    }

    [Fact]
    public void History_IsReturnedNewestFirst_AndDropsTheEarliestAppendedPastTheCap()
    {
        // With a cap of 2, the appends at hours 10, 12 and 11 drop hour 10, and loading returns 12
        // then 11.
        PcCareStorage.AppendHistory("a", At(10), maxEntries: 2);
        PcCareStorage.AppendHistory("a", At(12), maxEntries: 2);
        PcCareStorage.AppendHistory("a", At(11), maxEntries: 2);

        Assert.Equal(new[] { Day.AddHours(12), Day.AddHours(11) }, PcCareStorage.LoadHistory("a").Select(x => x.TimestampUtc));
    }

    [Fact]
    public void ClearHistory_EmptiesOnlyThatScope()
    {
        PcCareStorage.AppendHistory("a", At(1));
        PcCareStorage.AppendHistory("b", At(2));

        // Every scope shares one history file, so clearing "a" must leave the entries for "b" in
        // place.
        PcCareStorage.ClearHistory("a");

        Assert.Empty(PcCareStorage.LoadHistory("a"));
        Assert.Single(PcCareStorage.LoadHistory("b"));
    }

    [Fact]
    public void NullHistoryFile_ReadsAsEmpty_AndIsReplacedOnTheNextAppend()
    {
        // A JSON literal null deserializes to nothing, and it must load as an empty history rather
        // than fail.
        File.WriteAllText(Path.Combine(PcCareStorage.AppDataDirectory, "pc-care-history.json"), "null");

        Assert.Empty(PcCareStorage.LoadHistory("a"));
        PcCareStorage.AppendHistory("a", At(1));
        Assert.Single(PcCareStorage.LoadHistory("a"));
    }

    [Fact]
    public void UnreadableFiles_ReadAsEmpty_ButSavesLeaveThemAsTheyWere()
    {
        var historyPath = Path.Combine(PcCareStorage.AppDataDirectory, "pc-care-history.json");
        File.WriteAllText(historyPath, "{ not json");
        File.WriteAllText(SchedulePath, "{ not json");

        Assert.Empty(PcCareStorage.LoadHistory("a"));
        Assert.Empty(PcCareStorage.LoadAllScheduledCleanerEntries());
        // The appends and saves throw instead of overwriting the malformed files, which the two
        // checks below confirm.
        Assert.ThrowsAny<Exception>(() => PcCareStorage.AppendHistory("a", At(1)));
        Assert.ThrowsAny<Exception>(() => PcCareStorage.SaveScheduledCleanerSettings("a", new ScheduledCleanerSettings()));
        Assert.Equal("{ not json", File.ReadAllText(historyPath));
        Assert.Equal("{ not json", File.ReadAllText(SchedulePath));
    }

    [Fact]
    public void Schedules_AreSavedLoadedAndDeletedPerScope_AndListedByScope()
    {
        // Captured before saving so that the LastSavedUtc stamped by the save can be bounded.
        var before = DateTime.UtcNow;
        PcCareStorage.SaveScheduledCleanerSettings("Charlie", new ScheduledCleanerSettings { SelectedTargetKeys = new() { "temp", "browser" } });
        PcCareStorage.SaveScheduledCleanerSettings("beta", new ScheduledCleanerSettings { SelectedTargetKeys = null });
        PcCareStorage.SaveScheduledCleanerSettings("Alpha", new ScheduledCleanerSettings());

        var charlie = PcCareStorage.LoadScheduledCleanerSettings("Charlie");
        Assert.Equal(new[] { "temp", "browser" }, charlie.SelectedTargetKeys);
        Assert.InRange(charlie.LastSavedUtc, before, DateTime.UtcNow);
        // The scopes come back in case-insensitive order; ordinal order would place "beta" after
        // "Charlie".
        Assert.Equal(new[] { "Alpha", "beta", "Charlie" }, PcCareStorage.LoadAllScheduledCleanerEntries().Select(x => x.ScopeKey));

        PcCareStorage.DeleteScheduledCleanerSettings("beta");

        // A deleted scope loads as default settings, with LastSavedUtc left unset.
        Assert.Equal(default, PcCareStorage.LoadScheduledCleanerSettings("beta").LastSavedUtc);
        Assert.Equal(new[] { "Alpha", "Charlie" }, PcCareStorage.LoadAllScheduledCleanerEntries().Select(x => x.ScopeKey));
    }

    [Fact]
    public void Schedule_WrittenWithNullTargetKeysOrANullProfile_LoadsAndKeepsItsOtherScopes()
    {
        // Null target keys load as an empty list, and the null "gone" profile never shows up in
        // the listing, before or after another scope is saved.
        File.WriteAllText(SchedulePath, """{ "Profiles": { "guest": { "SelectedTargetKeys": null }, "gone": null } }""");

        Assert.Empty(PcCareStorage.LoadScheduledCleanerSettings("guest").SelectedTargetKeys!);
        Assert.Empty(PcCareStorage.LoadAllScheduledCleanerEntries().Single().Settings.SelectedTargetKeys!);

        PcCareStorage.SaveScheduledCleanerSettings("alice", new ScheduledCleanerSettings());
        Assert.Equal(new[] { "alice", "guest" }, PcCareStorage.LoadAllScheduledCleanerEntries().Select(x => x.ScopeKey));
    }

    [Fact]
    public void LastActiveScope_IsTheSavedOne_ElseTheSessionScope()
    {
        // With no saved scope and no email, the session scope "guest" is used.
        Assert.Equal("guest", PcCareStorage.LoadLastActiveScope());

        UserSession.Email = " Bob@Example.com ";
        Assert.Equal("bob@example.com", PcCareStorage.LoadLastActiveScope());

        // The saved scope is trimmed, including the trailing newline.
        PcCareStorage.SaveLastActiveScope("  carol@example.com \n");
        Assert.Equal("carol@example.com", PcCareStorage.LoadLastActiveScope());

        // A whitespace-only save does not count as a scope, so the session's scope is used again.
        PcCareStorage.SaveLastActiveScope("   ");
        Assert.Equal("bob@example.com", PcCareStorage.LoadLastActiveScope());
    }
}
