using System;
using System.Collections.Generic;

namespace GalvaZa;

/// <summary>One PC care run in the per-account history.</summary>
public class MaintenanceHistoryEntry
{
    public DateTime TimestampUtc { get; set; } = DateTime.UtcNow;
}

/// <summary>The history file: entries per account scope.</summary>
public class MaintenanceHistoryStore
{
    public Dictionary<string, List<MaintenanceHistoryEntry>> Profiles { get; set; } = new();
}

/// <summary>The scheduled cleaner of one account scope.</summary>
public class ScheduledCleanerSettings
{
    public List<string>? SelectedTargetKeys { get; set; } = new();
    public DateTime LastSavedUtc { get; set; }
}

/// <summary>The schedule file: settings per account scope.</summary>
public class ScheduledCleanerStore
{
    public Dictionary<string, ScheduledCleanerSettings> Profiles { get; set; } = new();
}

public class ScheduledCleanerStoreEntry
{
    public string ScopeKey { get; set; } = string.Empty;
    public ScheduledCleanerSettings Settings { get; set; } = new();
}
