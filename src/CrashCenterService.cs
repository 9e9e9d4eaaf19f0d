/*
 * Keeps a local history of crash records as an indented JSON file, and a small session-state file
 * that marks whether the app is running. Records enter by three paths: app exceptions and
 * unclean-shutdown notices go through AppendRecordAsync, and scans of the Windows Application and
 * System logs go through InsertRecordsAsync. Scans filter events by provider, event ID, level and
 * message keywords, then map each kept event to a title, summary and severity with the static
 * helpers lower in the file. Every load and save first calls EnsureStorageAsync, then holds
 * _storageLock for the file access itself; read-modify-write changes also hold _updateLock, which
 * is always taken before _storageLock. BuildSummaryAsync and ExportReportAsync only read the
 * records they are given and compute counts, a stability label and a text report.
 */
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using System.Text.RegularExpressions;

namespace GalvaZa;

/// <summary>
/// Each instance uses the same fixed folder under the user's local application data, and the locks
/// belong to the instance. Two instances therefore share the files but not the locks.
/// </summary>
public sealed class CrashCenterService
{
    /// <summary>
    /// The folder is fixed in the constructor and never changes, so all three paths stay valid for
    /// the instance's lifetime.
    /// </summary>
    private readonly string _storageDirectory;
    private readonly string _recordsPath;
    private readonly string _sessionStatePath;
    /// <summary>
    /// Guards one file read or one file write of either JSON file. It is held only for the file
    /// access, never across a whole read-modify-write.
    /// </summary>
    private readonly SemaphoreSlim _storageLock = new(1, 1);
    // Held from the read to the write of every change to the records, so two changes never save
    // over each other.
    private readonly SemaphoreSlim _updateLock = new(1, 1);
    /// <summary>
    /// The same options are used to read and to write both files, so the stored JSON is indented
    /// and the property names match in both directions.
    /// </summary>
    private readonly JsonSerializerOptions _jsonOptions = new()
    {
        WriteIndented = true
    };

    /// <summary>
    /// Only builds the paths and touches no disk, so constructing the service cannot fail on I/O;
    /// the folder and files are created lazily by EnsureStorageAsync.
    /// </summary>
    public CrashCenterService()
    {
        _storageDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "AlsaNo",
            "CrashCenter");

        _recordsPath = Path.Combine(_storageDirectory, "crash_records.json");
        _sessionStatePath = Path.Combine(_storageDirectory, "session_state.json");
    }

    public string StorageDirectory => _storageDirectory;

    public string RecordsPath => _recordsPath;

    /// <summary>
    /// Creates whatever is missing and leaves existing files as they are. A records file starts as
    /// an empty JSON array, and a session file starts with the default state, where IsSessionActive
    /// is false.
    /// </summary>
    public async Task EnsureStorageAsync()
    {
        if (!Directory.Exists(_storageDirectory))
        {
            Directory.CreateDirectory(_storageDirectory);
        }

        // Writing "[]" rather than an empty file lets the first load deserialize to an empty list
        // instead of throwing.
        if (!File.Exists(_recordsPath))
        {
            await File.WriteAllTextAsync(_recordsPath, "[]", Encoding.UTF8);
        }

        // Because the default state has IsSessionActive false, the very first start is never
        // reported as an unclean shutdown.
        if (!File.Exists(_sessionStatePath))
        {
            var defaultState = new CrashCenterSessionState();
            var jsonState = JsonSerializer.Serialize(defaultState, _jsonOptions);
            await File.WriteAllTextAsync(_sessionStatePath, jsonState, Encoding.UTF8);
        }
    }

    /// <summary>
    /// The storage setup runs before the lock is taken, because SemaphoreSlim isn't reentrant and
    /// the same setup runs inside every save path. A load for an update lets a read or parse
    /// failure reach the caller, so an empty list is never saved over records it could not read.
    /// </summary>
    public async Task<List<CrashCenterRecord>> LoadRecordsAsync(bool forUpdate = false)
    {
        await EnsureStorageAsync();

        await _storageLock.WaitAsync();
        try
        {
            var json = await File.ReadAllTextAsync(_recordsPath, Encoding.UTF8);
            // A file holding the JSON literal null deserializes to null and is treated as an empty
            // list.
            var records = JsonSerializer.Deserialize<List<CrashCenterRecord>>(json, _jsonOptions) ?? new List<CrashCenterRecord>();
            // Records always come back newest first, whatever order the file holds them in.
            return records.OrderByDescending(x => x.TimestampUtc).ToList();
        }
        catch when (!forUpdate)
        {
            return new List<CrashCenterRecord>();
        }
        finally
        {
            _storageLock.Release();
        }
    }

    /// <summary>
    /// The caller's list is not reordered, because sorting and trimming build a new list. The write
    /// replaces the whole file.
    /// </summary>
    public async Task SaveRecordsAsync(List<CrashCenterRecord> records)
    {
        await EnsureStorageAsync();

        await _storageLock.WaitAsync();
        try
        {
            // Only the newest 500 survive. For example, saving 510 records drops the 10 oldest,
            // and a record older than all 500 others is dropped at the moment it is saved.
            var ordered = records.OrderByDescending(x => x.TimestampUtc).Take(500).ToList();
            var json = JsonSerializer.Serialize(ordered, _jsonOptions);
            await File.WriteAllTextAsync(_recordsPath, json, Encoding.UTF8);
        }
        finally
        {
            _storageLock.Release();
        }
    }

    /// <summary>
    /// The read and the write run under the update lock, so two appends running at the same time
    /// each keep the other's record.
    /// </summary>
    public async Task AppendRecordAsync(CrashCenterRecord record)
    {
        await _updateLock.WaitAsync();
        try
        {
            var records = await LoadRecordsAsync(forUpdate: true);

            // A record counts as a duplicate when title, summary and source match without regard
            // to case and the timestamps are at most 15 seconds apart. For example, the same crash
            // logged at 12:00:00 and 12:00:14 is stored once, but one logged at 12:00:16 is stored
            // again.
            var duplicate = records.Any(existing =>
                string.Equals(existing.Title, record.Title, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(existing.Summary, record.Summary, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(existing.SourceName, record.SourceName, StringComparison.OrdinalIgnoreCase) &&
                Math.Abs((existing.TimestampUtc - record.TimestampUtc).TotalSeconds) <= 15);

            if (duplicate)
            {
                return;
            }

            // The record goes to the front, but SaveRecordsAsync sorts by timestamp anyway, so the
            // insert position does not decide where it ends up.
            records.Insert(0, record);
            await SaveRecordsAsync(records);
        }
        finally
        {
            _updateLock.Release();
        }
    }

    /// <summary>
    /// Every unhandled exception becomes a Critical, unresolved record. A null exception still
    /// produces a record, using the fallback texts, and a null source name becomes
    /// "UnhandledException".
    /// </summary>
    public async Task LogUnhandledExceptionAsync(Exception exception, string sourceName, bool isTerminating)
    {
        var record = new CrashCenterRecord
        {
            TimestampUtc = DateTime.UtcNow,
            Severity = CrashCenterSeverity.Critical,
            Origin = CrashCenterOrigin.AlsaNo,
            Title = "AlsaNo crash detected",
            Summary = exception?.Message ?? "Unhandled exception captured.",
            Details = exception?.ToString() ?? "No exception details available.",
            SourceName = sourceName ?? "UnhandledException",
            EventId = "APP-CRASH",
            ExceptionType = exception?.GetType().FullName ?? "UnknownException",
            StackTrace = exception?.StackTrace ?? string.Empty,
            IsTerminatingCrash = isTerminating,
            IsResolved = false
        };

        await AppendRecordAsync(record);
    }

    /// <summary>
    /// Records that the previous run was still flagged active. Its fixed title, summary and source
    /// mean a second call within 15 seconds is dropped as a duplicate by AppendRecordAsync.
    /// </summary>
    public async Task LogDirtyShutdownAsync()
    {
        var record = new CrashCenterRecord
        {
            TimestampUtc = DateTime.UtcNow,
            Severity = CrashCenterSeverity.Warning,
            Origin = CrashCenterOrigin.SessionMonitor,
            Title = "Previous session ended unexpectedly",
            Summary = "AlsaNo did not close cleanly during the previous session.",
            Details = "The session state marker was still marked as active when the app started again.",
            SourceName = "SessionState",
            EventId = "SESSION-DIRTY",
            ExceptionType = string.Empty,
            StackTrace = string.Empty,
            IsTerminatingCrash = false,
            IsResolved = false
        };

        await AppendRecordAsync(record);
    }

    /// <summary>
    /// This must run before MarkSessionStartedAsync, because that call sets the same flag to true
    /// and would make every later check read as unclean. An unreadable session file reads as a
    /// default state, so it reports a clean last session.
    /// </summary>
    public async Task<bool> WasLastSessionUncleanAsync()
    {
        var state = await LoadSessionStateAsync();
        return state.IsSessionActive;
    }

    /// <summary>
    /// Sets the marker that MarkSessionEndedAsync clears. If the process dies between the two
    /// calls, the next WasLastSessionUncleanAsync returns true.
    /// </summary>
    public async Task MarkSessionStartedAsync()
    {
        var state = await LoadSessionStateAsync();
        state.IsSessionActive = true;
        state.LastStartedUtc = DateTime.UtcNow;
        await SaveSessionStateAsync(state);
    }

    /// <summary>
    /// Loads, changes and saves the state as two separately locked steps, keeping the start
    /// timestamp while it clears the active flag.
    /// </summary>
    public async Task MarkSessionEndedAsync()
    {
        var state = await LoadSessionStateAsync();
        state.IsSessionActive = false;
        state.LastEndedUtc = DateTime.UtcNow;
        await SaveSessionStateAsync(state);
    }

    /// <summary>
    /// Works only on the records passed in, not on the file. A null argument gives all zero counts
    /// and the label "Stable".
    /// </summary>
    public async Task<CrashCenterSummary> BuildSummaryAsync(IEnumerable<CrashCenterRecord> records)
    {
        var list = records?.ToList() ?? new List<CrashCenterRecord>();
        // There is nothing to await here; this keeps the method asynchronous so callers can await
        // it.
        await Task.CompletedTask;

        var critical = list.Count(x => x.Severity == CrashCenterSeverity.Critical);
        var warnings = list.Count(x => x.Severity == CrashCenterSeverity.Warning);
        var info = list.Count(x => x.Severity == CrashCenterSeverity.Info);
        // The app's own crash records and the session monitor's records are counted together in
        // one total.
        var alsaNoCount = list.Count(x => x.Origin == CrashCenterOrigin.AlsaNo || x.Origin == CrashCenterOrigin.SessionMonitor);
        var windowsCount = list.Count(x => x.Origin == CrashCenterOrigin.WindowsApplicationLog);
        // Compares stored UTC timestamps with the current UTC time, so the seven-day window does
        // not depend on the local time zone.
        var last7Days = list.Count(x => x.TimestampUtc >= DateTime.UtcNow.AddDays(-7));
        var openRecords = list.Count(x => !x.IsResolved);

        // The "High Risk" test runs first and wins over the others. For example, 2 critical and 2
        // open records give "Needs Attention" because critical is at least 1, while 0 critical, 3
        // warnings and 2 open give "Stable".
        var stability = "Stable";
        if (critical >= 3 || openRecords >= 6)
        {
            stability = "High Risk";
        }
        else if (critical >= 1 || warnings >= 4 || openRecords >= 3)
        {
            stability = "Needs Attention";
        }

        return new CrashCenterSummary
        {
            TotalRecords = list.Count,
            CriticalRecords = critical,
            WarningRecords = warnings,
            InfoRecords = info,
            AlsaNoRecords = alsaNoCount,
            WindowsRecords = windowsCount,
            Last7DaysRecords = last7Days,
            OpenRecords = openRecords,
            StabilityLabel = stability
        };
    }

    /// <summary>
    /// Returns how many new records were saved. Failures in reading the log or in saving make it
    /// return 0 rather than throw.
    /// </summary>
    public async Task<int> ScanRecentWindowsEventsAsync(int lookbackHours = 72, int maxRecords = 80)
    {
        // The lookback is made positive with Math.Abs, so -72 behaves like 72. The bound is local
        // time because TimeCreated is compared with it directly.
        var minTime = DateTime.Now.AddHours(-Math.Abs(lookbackHours));
        var imported = 0;

        try
        {
            var existingRecords = await LoadRecordsAsync();
            var pendingRecords = new List<CrashCenterRecord>();

            // Reading in reverse returns the newest events first. That ordering is what lets the
            // loop stop at the first event older than minTime.
            var query = new EventLogQuery("Application", PathType.LogName)
            {
                ReverseDirection = true
            };

            using var reader = new EventLogReader(query);

            // maxRecords limits the records kept, not the events read. Events that are filtered
            // out or skipped as duplicates do not count toward it.
            while (imported < maxRecords)
            {
                using var eventRecord = reader.ReadEvent();
                if (eventRecord == null)
                {
                    break;
                }

                var created = eventRecord.TimeCreated;
                if (created == null)
                {
                    continue;
                }

                // Because events arrive newest first, every later event is older still, so the
                // loop ends here instead of skipping ahead.
                if (created.Value < minTime)
                {
                    break;
                }

                var provider = eventRecord.ProviderName ?? string.Empty;
                var id = eventRecord.Id;
                var level = GetLevelText(eventRecord);
                var message = BuildEventMessage(eventRecord);

                if (!IsImportantApplicationEvent(provider, id, level, message))
                {
                    continue;
                }

                var mapped = new CrashCenterRecord
                {
                    TimestampUtc = created.Value.ToUniversalTime(),
                    Severity = MapApplicationSeverity(provider, id, level, message),
                    Origin = CrashCenterOrigin.WindowsApplicationLog,
                    Title = BuildApplicationTitle(provider, id, message),
                    Summary = BuildApplicationSummary(provider, id, message),
                    Details = string.IsNullOrWhiteSpace(message) ? "No Windows Application log description was available for this event." : message,
                    SourceName = string.IsNullOrWhiteSpace(provider) ? "Windows Application Log" : provider,
                    EventId = id.ToString(),
                    ExceptionType = ExtractExceptionType(message),
                    StackTrace = string.Empty,
                    IsTerminatingCrash = IsTerminatingApplicationEvent(provider, id, message),
                    IsResolved = false
                };

                // Checking pendingRecords as well catches the same event read twice within one
                // scan, before anything is saved.
                if (IsDuplicate(existingRecords, pendingRecords, mapped))
                {
                    continue;
                }

                pendingRecords.Add(mapped);
                imported++;
            }

            // Everything found in one scan is saved with a single write, after the whole read is
            // done, not once per event. It is added to the records as they are now, not to the
            // list read before the scan, so a record appended meanwhile is kept.
            if (pendingRecords.Count > 0)
            {
                await InsertRecordsAsync(pendingRecords);
            }
        }
        catch
        {
            // Nothing was saved, so nothing counts as imported.
            imported = 0;
        }

        return imported;
    }

    /// <summary>
    /// Works like ScanRecentWindowsEventsAsync against the System log, with a default lookback of
    /// 168 hours, system-specific filters and mappings, and every kept event flagged as a
    /// terminating crash.
    /// </summary>
    public async Task<int> ScanRecentSystemEventsAsync(int lookbackHours = 168, int maxRecords = 80)
    {
        var minTime = DateTime.Now.AddHours(-Math.Abs(lookbackHours));
        var imported = 0;

        try
        {
            var existingRecords = await LoadRecordsAsync();
            var pendingRecords = new List<CrashCenterRecord>();

            var query = new EventLogQuery("System", PathType.LogName)
            {
                ReverseDirection = true
            };

            using var reader = new EventLogReader(query);

            while (imported < maxRecords)
            {
                using var eventRecord = reader.ReadEvent();
                if (eventRecord == null)
                {
                    break;
                }

                var created = eventRecord.TimeCreated;
                if (created == null)
                {
                    continue;
                }

                if (created.Value < minTime)
                {
                    break;
                }

                var provider = eventRecord.ProviderName ?? string.Empty;
                var id = eventRecord.Id;
                var message = BuildEventMessage(eventRecord);

                if (!IsImportantSystemEvent(provider, id, message))
                {
                    continue;
                }

                // Severity, title, summary and exception hint all come from the same
                // provider-and-ID rules as IsImportantSystemEvent, so any new event kind needs a
                // matching case in each helper.
                var mapped = new CrashCenterRecord
                {
                    TimestampUtc = created.Value.ToUniversalTime(),
                    Severity = MapSystemSeverity(provider, id, message),
                    Origin = CrashCenterOrigin.WindowsApplicationLog,
                    Title = BuildSystemTitle(provider, id, message),
                    Summary = BuildSystemSummary(provider, id, message),
                    Details = string.IsNullOrWhiteSpace(message) ? "No Windows System log description was available for this event." : message,
                    SourceName = string.IsNullOrWhiteSpace(provider) ? "Windows System Log" : provider,
                    EventId = id.ToString(),
                    ExceptionType = BuildSystemExceptionHint(provider, id, message),
                    StackTrace = string.Empty,
                    IsTerminatingCrash = true,
                    IsResolved = false
                };

                if (IsDuplicate(existingRecords, pendingRecords, mapped))
                {
                    continue;
                }

                pendingRecords.Add(mapped);
                imported++;
            }

            if (pendingRecords.Count > 0)
            {
                await InsertRecordsAsync(pendingRecords);
            }
        }
        catch
        {
            imported = 0;
        }

        return imported;
    }

    /// <summary>
    /// Sorts the given records newest first and overwrites the target file with a plain-text
    /// report. It returns the path it was given.
    /// </summary>
    public async Task<string> ExportReportAsync(string targetFilePath, IEnumerable<CrashCenterRecord> records)
    {
        var list = records?.OrderByDescending(x => x.TimestampUtc).ToList() ?? new List<CrashCenterRecord>();
        var summary = await BuildSummaryAsync(list);

        var sb = new StringBuilder();
        sb.AppendLine("ALSANO - CRASH CENTER REPORT");
        sb.AppendLine(new string('=', 38));
        // The generation time is local time in day/month/year form. Record times come from each
        // record's own display property.
        sb.AppendLine("Generated: " + DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss"));
        sb.AppendLine("Storage: " + StorageDirectory);
        sb.AppendLine();
        sb.AppendLine("SUMMARY");
        sb.AppendLine("-------");
        sb.AppendLine("Stability: " + summary.StabilityLabel);
        sb.AppendLine("Total records: " + summary.TotalRecords);
        sb.AppendLine("Critical: " + summary.CriticalRecords);
        sb.AppendLine("Warnings: " + summary.WarningRecords);
        sb.AppendLine("Info: " + summary.InfoRecords);
        sb.AppendLine("AlsaNo/session: " + summary.AlsaNoRecords);
        sb.AppendLine("Windows logs: " + summary.WindowsRecords);
        sb.AppendLine("Open records: " + summary.OpenRecords);
        sb.AppendLine("Last 7 days: " + summary.Last7DaysRecords);
        sb.AppendLine();
        sb.AppendLine("RECORDS");
        sb.AppendLine("-------");

        foreach (var record in list)
        {
            sb.AppendLine("Time: " + record.TimestampDisplay);
            sb.AppendLine("Severity: " + record.SeverityText);
            sb.AppendLine("Origin: " + record.OriginText);
            sb.AppendLine("Status: " + record.StatusText);
            sb.AppendLine("Source: " + (string.IsNullOrWhiteSpace(record.SourceName) ? "N/A" : record.SourceName));
            sb.AppendLine("Event ID: " + record.EventIdDisplay);
            sb.AppendLine("Title: " + record.Title);
            sb.AppendLine("Summary: " + record.Summary);

            if (!string.IsNullOrWhiteSpace(record.ExceptionType))
            {
                sb.AppendLine("Exception: " + record.ExceptionType);
            }

            if (!string.IsNullOrWhiteSpace(record.Details))
            {
                sb.AppendLine("Details:");
                sb.AppendLine(record.Details);
            }

            sb.AppendLine(new string('-', 70));
        }

        // A bare file name has no directory part, so nothing is created for it and the file is
        // written relative to the current directory.
        var folder = Path.GetDirectoryName(targetFilePath);
        if (!string.IsNullOrWhiteSpace(folder) && !Directory.Exists(folder))
        {
            Directory.CreateDirectory(folder);
        }

        await File.WriteAllTextAsync(targetFilePath, sb.ToString(), Encoding.UTF8);
        return targetFilePath;
    }

    /// <summary>
    /// Adds the scanned records to the file as it is now, under the update lock. It does not check
    /// them again against records that arrived after the scan began.
    /// </summary>
    private async Task InsertRecordsAsync(List<CrashCenterRecord> added)
    {
        await _updateLock.WaitAsync();
        try
        {
            var records = await LoadRecordsAsync(forUpdate: true);
            // Order does not matter here, because SaveRecordsAsync sorts and trims to 500
            // afterwards.
            records.InsertRange(0, added);
            await SaveRecordsAsync(records);
        }
        finally
        {
            _updateLock.Release();
        }
    }

    /// <summary>
    /// Overwrites the file with an empty array, taking only the storage lock.
    /// </summary>
    public async Task DeleteAllRecordsAsync()
    {
        await SaveRecordsAsync(new List<CrashCenterRecord>());
    }

    /// <summary>
    /// Any read or parse failure gives a default state rather than an exception.
    /// </summary>
    private async Task<CrashCenterSessionState> LoadSessionStateAsync()
    {
        await EnsureStorageAsync();

        await _storageLock.WaitAsync();
        try
        {
            var json = await File.ReadAllTextAsync(_sessionStatePath, Encoding.UTF8);
            return JsonSerializer.Deserialize<CrashCenterSessionState>(json, _jsonOptions) ?? new CrashCenterSessionState();
        }
        catch
        {
            return new CrashCenterSessionState();
        }
        finally
        {
            _storageLock.Release();
        }
    }

    private async Task SaveSessionStateAsync(CrashCenterSessionState state)
    {
        await EnsureStorageAsync();

        await _storageLock.WaitAsync();
        try
        {
            var json = JsonSerializer.Serialize(state, _jsonOptions);
            await File.WriteAllTextAsync(_sessionStatePath, json, Encoding.UTF8);
        }
        finally
        {
            _storageLock.Release();
        }
    }

    /// <summary>
    /// Scan duplicates match on event ID, source and title without regard to case, within 45
    /// seconds. Summary is left out of the match, unlike AppendRecordAsync.
    /// </summary>
    private static bool IsDuplicate(List<CrashCenterRecord> existingRecords, List<CrashCenterRecord> pendingRecords, CrashCenterRecord mapped)
    {
        bool ExistsIn(IEnumerable<CrashCenterRecord> source)
        {
            return source.Any(x =>
                string.Equals(x.EventId, mapped.EventId, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(x.SourceName, mapped.SourceName, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(x.Title, mapped.Title, StringComparison.OrdinalIgnoreCase) &&
                Math.Abs((x.TimestampUtc - mapped.TimestampUtc).TotalSeconds) <= 45);
        }

        // A match in either the saved records or this scan's pending list counts as a duplicate.
        return ExistsIn(existingRecords) || ExistsIn(pendingRecords);
    }

    /// <summary>
    /// Lets an event through if it matches a known provider and event ID pair, or if it is an error
    /// whose message contains a crash keyword. Provider tests are substring matches, so for example
    /// a provider named "Microsoft-Windows-Application Error" also matches "Application Error".
    /// </summary>
    private static bool IsImportantApplicationEvent(string provider, int eventId, string level, string message)
    {
        if (ContainsAny(provider, "Application Error") && (eventId == 1000 || eventId == 1001))
        {
            return true;
        }

        if (ContainsAny(provider, "Application Hang") && eventId == 1002)
        {
            return true;
        }

        if (ContainsAny(provider, ".NET Runtime") && eventId == 1026)
        {
            return true;
        }

        if (ContainsAny(provider, "Windows Error Reporting") && eventId == 1001)
        {
            return true;
        }

        // The level test is a substring match, so any level text containing "error" qualifies.
        if (ContainsAny(provider, "AppModel-Runtime") && level.IndexOf("error", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return true;
        }

        // This catch-all rule applies to any provider, but only together with an error level and
        // one of the listed keywords.
        if ((level.IndexOf("error", StringComparison.OrdinalIgnoreCase) >= 0) &&
            ContainsAny(message, "crash", "faulting", "exception", "hung", "stopped interacting", "unhandled", "terminated"))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Unlike the application filter, the final keyword rule here needs no particular level or
    /// provider.
    /// </summary>
    private static bool IsImportantSystemEvent(string provider, int eventId, string message)
    {
        if (ContainsAny(provider, "Kernel-Power") && eventId == 41)
        {
            return true;
        }

        if (ContainsAny(provider, "EventLog") && eventId == 6008)
        {
            return true;
        }

        if (ContainsAny(provider, "BugCheck", "WER-SystemErrorReporting") && eventId == 1001)
        {
            return true;
        }

        // Only the listed WHEA-Logger IDs pass; any other ID from that provider falls through to
        // the message keywords.
        if (ContainsAny(provider, "WHEA-Logger") && (eventId == 1 || eventId == 17 || eventId == 18 || eventId == 19 || eventId == 20 || eventId == 46))
        {
            return true;
        }

        if (ContainsAny(provider, "volmgr") && eventId == 161)
        {
            return true;
        }

        if (ContainsAny(message, "bugcheck", "blue screen", "hardware error", "unexpected shutdown"))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Hangs are checked first, so a hang from a crash-related provider still maps to Warning. Any
    /// event with ID 1002 counts as a hang, whatever its provider.
    /// </summary>
    private static CrashCenterSeverity MapApplicationSeverity(string provider, int eventId, string level, string message)
    {
        if (ContainsAny(provider, "Application Hang") || eventId == 1002)
        {
            return CrashCenterSeverity.Warning;
        }

        if (ContainsAny(provider, ".NET Runtime", "Application Error", "Windows Error Reporting"))
        {
            return CrashCenterSeverity.Critical;
        }

        // Reached only for providers not listed above, which means events admitted by the
        // AppModel-Runtime rule or the keyword rule.
        if (ContainsAny(message, "fatal", "unhandled", "faulting"))
        {
            return CrashCenterSeverity.Critical;
        }

        return level.IndexOf("warning", StringComparison.OrdinalIgnoreCase) >= 0
            ? CrashCenterSeverity.Warning
            : CrashCenterSeverity.Warning;
    }

    /// <summary>
    /// Two narrow cases map to Warning; every other System event kept by the filter maps to
    /// Critical.
    /// </summary>
    private static CrashCenterSeverity MapSystemSeverity(string provider, int eventId, string message)
    {
        if (ContainsAny(provider, "WHEA-Logger") && (eventId == 17 || eventId == 19))
        {
            return CrashCenterSeverity.Warning;
        }

        if (ContainsAny(provider, "volmgr") && eventId == 161)
        {
            return CrashCenterSeverity.Warning;
        }

        return CrashCenterSeverity.Critical;
    }

    /// <summary>
    /// The hang check runs first, so a hang whose message mentions "crash" or "terminated" is still
    /// reported as not terminating.
    /// </summary>
    private static bool IsTerminatingApplicationEvent(string provider, int eventId, string message)
    {
        if (ContainsAny(provider, "Application Hang") || eventId == 1002)
        {
            return false;
        }

        return ContainsAny(provider, "Application Error", ".NET Runtime", "Windows Error Reporting") ||
               ContainsAny(message, "faulting", "crash", "terminated", "unhandled");
    }

    /// <summary>
    /// The checks run top to bottom and the first match wins. For example, an Application Error
    /// event with ID 1001 gets "Application fault reported", and any event with ID 1002 from
    /// another provider gets the hang title.
    /// </summary>
    private static string BuildApplicationTitle(string provider, int eventId, string message)
    {
        if (ContainsAny(provider, "Application Error") && eventId == 1000)
        {
            return "Application crash detected";
        }

        if (ContainsAny(provider, "Application Error") && eventId == 1001)
        {
            return "Application fault reported";
        }

        if (ContainsAny(provider, "Application Hang") || eventId == 1002)
        {
            return "Application hang detected";
        }

        if (ContainsAny(provider, ".NET Runtime") && eventId == 1026)
        {
            return ".NET unhandled exception detected";
        }

        if (ContainsAny(provider, "Windows Error Reporting") && eventId == 1001)
        {
            return "Windows error report captured";
        }

        if (ContainsAny(message, "stopped interacting"))
        {
            return "Application stopped responding";
        }

        return "Windows application event detected";
    }

    /// <summary>
    /// Prefers what it can extract from the message: application and module names, then the
    /// application name alone, then an exception line, then the flattened message, then a fixed
    /// text.
    /// </summary>
    private static string BuildApplicationSummary(string provider, int eventId, string message)
    {
        var fault = ExtractFaultingApplicationName(message);
        var module = ExtractFaultingModuleName(message);
        var exception = ExtractExceptionType(message);

        // For example, an application "app.exe" and a module "lib.dll" give "app.exe failed in
        // module lib.dll.".
        if (!string.IsNullOrWhiteSpace(fault) && !string.IsNullOrWhiteSpace(module))
        {
            return fault + " failed in module " + module + ".";
        }

        if (!string.IsNullOrWhiteSpace(fault))
        {
            if (ContainsAny(provider, "Application Hang") || eventId == 1002)
            {
                return fault + " stopped responding.";
            }

            return fault + " crashed according to the Windows Application log.";
        }

        if (!string.IsNullOrWhiteSpace(exception))
        {
            return exception;
        }

        if (!string.IsNullOrWhiteSpace(message))
        {
            var text = ToSingleLine(message);
            // Capped at 180 characters: a 200-character message keeps its first 177 characters
            // plus "...".
            return text.Length <= 180 ? text : text.Substring(0, 177) + "...";
        }

        return "Crash-related event imported from the Windows Application log.";
    }

    /// <summary>
    /// Every WHEA-Logger event gets the hardware title whatever its ID, while the other providers
    /// need their specific ID.
    /// </summary>
    private static string BuildSystemTitle(string provider, int eventId, string message)
    {
        if (ContainsAny(provider, "BugCheck", "WER-SystemErrorReporting") && eventId == 1001)
        {
            return "Blue screen (BSOD) detected";
        }

        if (ContainsAny(provider, "Kernel-Power") && eventId == 41)
        {
            return "Unexpected restart or freeze detected";
        }

        if (ContainsAny(provider, "EventLog") && eventId == 6008)
        {
            return "Unexpected shutdown detected";
        }

        if (ContainsAny(provider, "WHEA-Logger"))
        {
            return "Hardware error reported by Windows";
        }

        if (ContainsAny(provider, "volmgr") && eventId == 161)
        {
            return "Crash dump generation issue detected";
        }

        return "Windows system crash event detected";
    }

    /// <summary>
    /// For a bugcheck event the summary is the extracted stop-code line when one is found,
    /// otherwise a fixed sentence. Events matched only by keyword fall through to the flattened
    /// message, capped at 180 characters.
    /// </summary>
    private static string BuildSystemSummary(string provider, int eventId, string message)
    {
        if (ContainsAny(provider, "BugCheck", "WER-SystemErrorReporting") && eventId == 1001)
        {
            var bugCheck = ExtractStopCode(message);
            if (!string.IsNullOrWhiteSpace(bugCheck))
            {
                return bugCheck;
            }

            return "Windows recorded a blue screen crash.";
        }

        if (ContainsAny(provider, "Kernel-Power") && eventId == 41)
        {
            return "The system rebooted without a clean shutdown. Possible freeze, BSOD, hard reset or power loss.";
        }

        if (ContainsAny(provider, "EventLog") && eventId == 6008)
        {
            return "Windows detected that the previous shutdown was unexpected.";
        }

        if (ContainsAny(provider, "WHEA-Logger"))
        {
            return "Windows reported a hardware-level issue. Check CPU, RAM, motherboard, BIOS and thermals.";
        }

        if (ContainsAny(provider, "volmgr") && eventId == 161)
        {
            return "Windows could not create or write the crash dump correctly.";
        }

        var text = ToSingleLine(message);
        if (text.Length > 180)
        {
            text = text.Substring(0, 177) + "...";
        }

        return string.IsNullOrWhiteSpace(text) ? "Important event imported from the Windows System log." : text;
    }

    /// <summary>
    /// The stop-code text is empty when no pattern matches, so a bugcheck record can carry an empty
    /// exception type.
    /// </summary>
    private static string BuildSystemExceptionHint(string provider, int eventId, string message)
    {
        if (ContainsAny(provider, "BugCheck", "WER-SystemErrorReporting") && eventId == 1001)
        {
            return ExtractStopCode(message);
        }

        if (ContainsAny(provider, "WHEA-Logger"))
        {
            return "Hardware error";
        }

        return string.Empty;
    }

    /// <summary>
    /// Tries three sources in order: the provider's formatted description, a text built from the
    /// event XML, and then the raw property values. Failures in each step are swallowed so that the
    /// next source is tried, and an empty string is returned when all three give nothing.
    /// </summary>
    private static string BuildEventMessage(EventRecord record)
    {
        var formatted = string.Empty;

        try
        {
            formatted = record.FormatDescription() ?? string.Empty;
        }
        catch
        {
        }

        // Normalizing also turns a whitespace-only description into an empty string, so it falls
        // through to the XML path.
        formatted = NormalizeMessage(formatted);
        if (!string.IsNullOrWhiteSpace(formatted))
        {
            return formatted;
        }

        var xml = string.Empty;

        try
        {
            xml = record.ToXml() ?? string.Empty;
        }
        catch
        {
        }

        var built = BuildMessageFromXml(xml);
        if (!string.IsNullOrWhiteSpace(built))
        {
            return built;
        }

        try
        {
            if (record.Properties != null && record.Properties.Count > 0)
            {
                // The entries are numbered from 1 in property order. They are never empty, because
                // each one carries its "Property n:" label even when the value is null.
                var values = record.Properties
                    .Select((x, i) => $"Property {i + 1}: {x?.Value}")
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .ToList();

                if (values.Count > 0)
                {
                    return string.Join(Environment.NewLine, values);
                }
            }
        }
        catch
        {
        }

        return string.Empty;
    }

    /// <summary>
    /// Builds "Provider", "Event ID" and "Level" lines from the event XML, followed by up to 20
    /// data lines. Any parse error gives an empty string.
    /// </summary>
    private static string BuildMessageFromXml(string xml)
    {
        if (string.IsNullOrWhiteSpace(xml))
        {
            return string.Empty;
        }

        try
        {
            var doc = XDocument.Parse(xml);
            // Event XML puts its elements in the root's namespace, so each element name is
            // qualified with it; unqualified names would find nothing.
            var ns = doc.Root?.Name.Namespace ?? XNamespace.None;

            var providerName = doc
                .Descendants(ns + "Provider")
                .Attributes("Name")
                .Select(x => x.Value)
                .FirstOrDefault();

            var eventId = doc
                .Descendants(ns + "EventID")
                .Select(x => x.Value)
                .FirstOrDefault();

            var levelText = doc
                .Descendants(ns + "Level")
                .Select(x => x.Value)
                .FirstOrDefault();

            var dataValues = doc
                .Descendants(ns + "Data")
                .Select(x =>
                {
                    // Named data items become "Name: value" and unnamed ones just the value. Empty
                    // items are then dropped, but a named item with an empty value is kept as
                    // "Name: ".
                    var name = x.Attribute("Name")?.Value ?? string.Empty;
                    var value = (x.Value ?? string.Empty).Trim();
                    return string.IsNullOrWhiteSpace(name) ? value : $"{name}: {value}";
                })
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .ToList();

            var sb = new StringBuilder();

            if (!string.IsNullOrWhiteSpace(providerName))
            {
                sb.AppendLine("Provider: " + providerName);
            }

            if (!string.IsNullOrWhiteSpace(eventId))
            {
                sb.AppendLine("Event ID: " + eventId);
            }

            if (!string.IsNullOrWhiteSpace(levelText))
            {
                sb.AppendLine("Level: " + levelText);
            }

            // Only the first 20 data items are written, which bounds the size of the message.
            foreach (var item in dataValues.Take(20))
            {
                sb.AppendLine(item);
            }

            return NormalizeMessage(sb.ToString());
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// The display name is used when present, and the numeric level is the fallback. A level
    /// outside 1 to 5, including 0, gives an empty string, which the "error" checks then never
    /// match.
    /// </summary>
    private static string GetLevelText(EventRecord record)
    {
        if (!string.IsNullOrWhiteSpace(record.LevelDisplayName))
        {
            return record.LevelDisplayName;
        }

        return record.Level switch
        {
            0x01 => "Critical",
            0x02 => "Error",
            0x03 => "Warning",
            0x04 => "Information",
            0x05 => "Verbose",
            _ => string.Empty
        };
    }

    private static string ExtractFaultingApplicationName(string message)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return string.Empty;
        }

        // Pattern order matters: "Application Name:" would also match inside "Faulting application
        // name:" and capture the rest of the line. Trying the first pattern first stops at the
        // comma, so "Faulting application name: app.exe, version: 1.0" gives "app.exe".
        var patterns = new[]
        {
            @"Faulting application name:\s*([^,\r\n]+)",
            @"Application Name:\s*([^\r\n]+)",
            @"AppName:\s*([^\r\n]+)"
        };

        foreach (var pattern in patterns)
        {
            var match = Regex.Match(message, pattern, RegexOptions.IgnoreCase);
            if (match.Success)
            {
                return match.Groups[1].Value.Trim();
            }
        }

        return string.Empty;
    }

    private static string ExtractFaultingModuleName(string message)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return string.Empty;
        }

        // As with the application name, the faulting pattern must come first, because "Module
        // Name:" also matches inside "Faulting module name:".
        var patterns = new[]
        {
            @"Faulting module name:\s*([^,\r\n]+)",
            @"Module Name:\s*([^\r\n]+)"
        };

        foreach (var pattern in patterns)
        {
            var match = Regex.Match(message, pattern, RegexOptions.IgnoreCase);
            if (match.Success)
            {
                return match.Groups[1].Value.Trim();
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Returns "Stop code: " followed by the first value matched, or an empty string. For example,
    /// "BugcheckCode = 80" gives "Stop code: 80".
    /// </summary>
    private static string ExtractStopCode(string message)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return string.Empty;
        }

        // The patterns run from most specific to least. The last one is a bare hexadecimal number
        // of 8 to 16 digits with no capture group, so any such number in the message can be used.
        var patterns = new[]
        {
            @"The bugcheck was:\s*(0x[0-9A-Fa-f]+)",
            @"BugcheckCode\s*[:=]\s*(0x[0-9A-Fa-f]+|\d+)",
            @"BugCheckCode\s*[:=]\s*(0x[0-9A-Fa-f]+|\d+)",
            @"stop code[:\s]+([A-Z0-9_]+)",
            @"0x[0-9A-Fa-f]{8,16}"
        };

        foreach (var pattern in patterns)
        {
            var match = Regex.Match(message, pattern, RegexOptions.IgnoreCase);
            if (match.Success)
            {
                // Without a capture group, Groups holds only the whole match, so the whole matched
                // text is used.
                var value = match.Groups.Count > 1 ? match.Groups[1].Value : match.Value;
                value = value.Trim();
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return "Stop code: " + value;
                }
            }
        }

        return string.Empty;
    }

    private static string ExtractExceptionType(string message)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return string.Empty;
        }

        // The generic "Exception:" pattern comes last, because it also matches the end of
        // "Unhandled exception:" and would otherwise win.
        var patterns = new[]
        {
            @"Exception code:\s*([^\r\n]+)",
            @"Exception type:\s*([^\r\n]+)",
            @"Unhandled exception:\s*([^\r\n]+)",
            @"Exception:\s*([^\r\n]+)"
        };

        foreach (var pattern in patterns)
        {
            var match = Regex.Match(message, pattern, RegexOptions.IgnoreCase);
            if (match.Success)
            {
                return match.Groups[1].Value.Trim();
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Trims the message and turns CRLF line breaks into the platform newline. A null or
    /// whitespace-only message becomes an empty string.
    /// </summary>
    private static string NormalizeMessage(string message)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return string.Empty;
        }

        return message.Trim().Replace("\r\n", Environment.NewLine);
    }

    /// <summary>
    /// Line breaks become spaces, and runs of spaces shrink to one. For example, "a\r\n  b" becomes
    /// "a    b", which shrinks to "a b".
    /// </summary>
    private static string ToSingleLine(string input)
    {
        if (string.IsNullOrWhiteSpace(input))
        {
            return string.Empty;
        }

        var text = input.Replace("\r", " ").Replace("\n", " ");
        // Each pass halves runs of spaces, so the loop repeats until no double space is left.
        while (text.Contains("  "))
        {
            text = text.Replace("  ", " ");
        }

        return text.Trim();
    }

    /// <summary>
    /// A case-insensitive substring test that returns true on the first token found; a null input
    /// is treated as empty.
    /// </summary>
    private static bool ContainsAny(string? input, params string[] tokens)
    {
        if (input == null)
        {
            input = string.Empty;
        }

        foreach (var token in tokens)
        {
            if (input.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Serialized to the session file. This class reads only IsSessionActive; the two timestamps
    /// are written on start and end.
    /// </summary>
    private sealed class CrashCenterSessionState
    {
        /// <summary>
        /// True from MarkSessionStartedAsync until MarkSessionEndedAsync, so a true value at
        /// startup means the previous run never reached the end call.
        /// </summary>
        public bool IsSessionActive { get; set; }

        public DateTime? LastStartedUtc { get; set; }

        public DateTime? LastEndedUtc { get; set; }
    }
}
