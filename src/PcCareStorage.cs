/*
 * Keeps maintenance history and scheduled-cleaner settings in two indented JSON files under the
 * roaming application-data folder. Each file holds a dictionary of profiles keyed by scope. The
 * scope key is the trimmed, lower-cased session email, or "guest" when none is available, and each
 * ForCurrentScope wrapper resolves it before calling its keyed counterpart. Every update reads the
 * whole store, changes one profile and rewrites the file, so the other profiles are carried
 * through unchanged. A separate text file records the last active scope.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace GalvaZa;

/// <summary>
/// Persists PC care history and schedule settings per logged-in account.
/// Guests share a separate local profile so nothing leaks between accounts on the same PC.
/// </summary>
public static class PcCareStorage
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>
    /// The folder is created on every access, so later reads and writes never meet a missing
    /// directory.
    /// </summary>
    public static string AppDataDirectory
    {
        get
        {
            var dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "AlsaNo");
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    private static string HistoryPath => Path.Combine(AppDataDirectory, "pc-care-history.json");
    private static string SchedulePath => Path.Combine(AppDataDirectory, "scheduled-cleaner.json");
    private static string LastScopePath => Path.Combine(AppDataDirectory, "last-active-scope.txt");

    public static void SaveLastActiveScope(string scopeKey)
    {
        // A null key makes Trim throw, and the catch swallows it along with any write error, so
        // the previous file stays as it was.
        try { File.WriteAllText(LastScopePath, scopeKey.Trim()); }
        catch { /* ignore */ }
    }

    public static string LoadLastActiveScope()
    {
        try
        {
            if (File.Exists(LastScopePath))
            {
                var stored = File.ReadAllText(LastScopePath).Trim();
                // An empty or whitespace-only file falls through to ResolveScopeKey, as does a
                // missing or unreadable one.
                if (!string.IsNullOrWhiteSpace(stored)) return stored;
            }
        }
        catch { /* ignore */ }

        return ResolveScopeKey();
    }

    /// <summary>Stable key for the current session email, or "guest" when logged out.</summary>
    public static string ResolveScopeKey()
    {
        try
        {
            // Trimming and lower-casing make emails that differ only in letter case or surrounding
            // spaces share one profile.
            if (!string.IsNullOrWhiteSpace(UserSession.Email))
                return UserSession.Email.Trim().ToLowerInvariant();
        }
        catch { /* ignore */ }

        return "guest";
    }

    public static List<MaintenanceHistoryEntry> LoadHistoryForCurrentScope() =>
        LoadHistory(ResolveScopeKey());

    public static List<MaintenanceHistoryEntry> LoadHistory(string scopeKey)
    {
        var store = ReadHistoryStore();
        if (!store.Profiles.TryGetValue(scopeKey, out var entries))
            return new List<MaintenanceHistoryEntry>();

        // The result is sorted newest first whatever order the file holds, in a new list.
        return entries
            .OrderByDescending(x => x.TimestampUtc)
            .ToList();
    }

    public static void AppendHistoryForCurrentScope(MaintenanceHistoryEntry entry, int maxEntries = 150) =>
        AppendHistory(ResolveScopeKey(), entry, maxEntries);

    public static void AppendHistory(string scopeKey, MaintenanceHistoryEntry entry, int maxEntries = 150)
    {
        // Reading for update lets a corrupt or unreadable file throw here, rather than yielding an
        // empty store that would overwrite every other profile.
        var store = ReadHistoryStore(forUpdate: true);
        if (!store.Profiles.TryGetValue(scopeKey, out var entries))
        {
            entries = new List<MaintenanceHistoryEntry>();
            store.Profiles[scopeKey] = entries;
        }

        // The newest entry goes to the front, so the cap trims from the end: with the default cap
        // of 150 and 150 stored, the insert gives 151, and RemoveRange(150, 1) drops the last one.
        entries.Insert(0, entry);
        if (entries.Count > maxEntries)
            entries.RemoveRange(maxEntries, entries.Count - maxEntries);

        WriteJson(HistoryPath, store);
    }

    public static void ClearHistoryForCurrentScope() =>
        ClearHistory(ResolveScopeKey());

    public static void ClearHistory(string scopeKey)
    {
        var store = ReadHistoryStore();
        // On a read failure the store comes back empty, Remove returns false and the file is left
        // untouched.
        if (store.Profiles.Remove(scopeKey))
            WriteJson(HistoryPath, store);
    }

    public static ScheduledCleanerSettings LoadScheduledCleanerSettingsForCurrentScope() =>
        LoadScheduledCleanerSettings(ResolveScopeKey());

    public static ScheduledCleanerSettings LoadScheduledCleanerSettings(string scopeKey)
    {
        var store = ReadScheduleStore();
        if (store.Profiles.TryGetValue(scopeKey, out var settings))
        {
            settings.SelectedTargetKeys ??= new List<string>();
            return settings;
        }

        // A missing profile yields default settings, which are not saved.
        return new ScheduledCleanerSettings();
    }

    /// <summary>All saved schedules.</summary>
    public static List<ScheduledCleanerStoreEntry> LoadAllScheduledCleanerEntries() =>
        ReadScheduleStore().Profiles
            .Select(x => new ScheduledCleanerStoreEntry { ScopeKey = x.Key, Settings = x.Value })
            .OrderBy(x => x.ScopeKey, StringComparer.OrdinalIgnoreCase)
            .ToList();

    public static void SaveScheduledCleanerSettingsForCurrentScope(ScheduledCleanerSettings settings) =>
        SaveScheduledCleanerSettings(ResolveScopeKey(), settings);

    public static void SaveScheduledCleanerSettings(string scopeKey, ScheduledCleanerSettings settings)
    {
        settings.SelectedTargetKeys ??= new List<string>();
        // The caller's object is changed in place, and every save stamps the current UTC time.
        settings.LastSavedUtc = DateTime.UtcNow;

        var store = ReadScheduleStore(forUpdate: true);
        store.Profiles[scopeKey] = settings;
        WriteJson(SchedulePath, store);
    }

    public static void DeleteScheduledCleanerSettingsForCurrentScope() =>
        DeleteScheduledCleanerSettings(ResolveScopeKey());

    public static void DeleteScheduledCleanerSettings(string scopeKey)
    {
        var store = ReadScheduleStore();
        if (store.Profiles.Remove(scopeKey))
            WriteJson(SchedulePath, store);
    }

    /// <summary>
    /// A read for an update lets a read or parse failure reach the caller, so the empty fallback
    /// is never written over a file that holds other profiles.
    /// </summary>
    private static MaintenanceHistoryStore ReadHistoryStore(bool forUpdate = false)
    {
        try
        {
            if (!File.Exists(HistoryPath))
                return new MaintenanceHistoryStore();

            var json = File.ReadAllText(HistoryPath);
            if (string.IsNullOrWhiteSpace(json))
                return new MaintenanceHistoryStore();

            // A JSON null literal deserializes to null and becomes an empty store.
            return JsonSerializer.Deserialize<MaintenanceHistoryStore>(json, JsonOptions)
                   ?? new MaintenanceHistoryStore();
        }
        catch when (!forUpdate)
        {
            return new MaintenanceHistoryStore();
        }
    }

    private static ScheduledCleanerStore ReadScheduleStore(bool forUpdate = false)
    {
        try
        {
            if (!File.Exists(SchedulePath))
                return new ScheduledCleanerStore();

            var json = File.ReadAllText(SchedulePath);
            if (string.IsNullOrWhiteSpace(json))
                return new ScheduledCleanerStore();

            var store = JsonSerializer.Deserialize<ScheduledCleanerStore>(json, JsonOptions)
                        ?? new ScheduledCleanerStore();

            // Normalised here so every loaded profile, including those from
            // LoadAllScheduledCleanerEntries, has a non-null list. A null profile holds no
            // settings, so it is dropped like a missing one.
            foreach (var key in store.Profiles.Keys.ToList())
            {
                // The keys are copied to a list first, so removing entries does not disturb the
                // loop.
                if (store.Profiles[key] is { } profile) profile.SelectedTargetKeys ??= new List<string>();
                else store.Profiles.Remove(key);
            }

            return store;
        }
        catch when (!forUpdate)
        {
            return new ScheduledCleanerStore();
        }
    }

    private static void WriteJson<T>(string path, T payload)
    {
        // The whole store is serialized each time, not just the changed profile.
        var json = JsonSerializer.Serialize(payload, JsonOptions);
        // Unlike the display reads, write errors are not caught and reach the caller.
        File.WriteAllText(path, json);
    }
}
