/*
 * Holds one crash or event entry as plain settable properties, plus read-only display values
 * derived from them for a WPF view. Every derived property is marked JsonIgnore, so
 * System.Text.Json writes only the stored fields, and the labels and brushes are recomputed on
 * each read from Severity, Origin, IsResolved, EventId and TimestampUtc. Changing one of those
 * source properties raises no change notification, so a bound view shows the new label or colour
 * only when it reads the property again.
 */
using System;
using System.Diagnostics.Eventing.Reader;
using System.Text.Json;

namespace GalvaZa;

public sealed class CrashCenterRecord
{
    /// <summary>
    /// Each new instance gets a fresh 32-digit hex identifier with no hyphens. A deserialized value
    /// replaces it.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    /// <summary>
    /// Kept in UTC. LocalTimestamp converts it to local time only when it is read.
    /// </summary>
    public DateTime TimestampUtc { get; set; } = DateTime.UtcNow;
    public CrashCenterSeverity Severity { get; set; } = CrashCenterSeverity.Warning;
    public CrashCenterOrigin Origin { get; set; } = CrashCenterOrigin.Unknown;
    public string Title { get; set; } = string.Empty;
    public string Summary { get; set; } = string.Empty;
    public string Details { get; set; } = string.Empty;
    public string SourceName { get; set; } = string.Empty;
    public string EventId { get; set; } = string.Empty;
    public string ExceptionType { get; set; } = string.Empty;
    public string StackTrace { get; set; } = string.Empty;
    public bool IsTerminatingCrash { get; set; } = false;
    public bool IsResolved { get; set; } = false;

    [System.Text.Json.Serialization.JsonIgnore]
    public DateTime LocalTimestamp => TimestampUtc.ToLocalTime();

    /// <summary>
    /// Day first with a 24-hour clock. In a .NET custom format, '/' stands for the current
    /// culture's date separator, so it may not print as a slash.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string TimestampDisplay => LocalTimestamp.ToString("dd/MM/yyyy HH:mm:ss");

    [System.Text.Json.Serialization.JsonIgnore]
    public string SeverityText => Severity switch
    {
        CrashCenterSeverity.Critical => "CRITICAL",
        CrashCenterSeverity.Warning => "WARNING",
        _ => "INFO"
    };

    [System.Text.Json.Serialization.JsonIgnore]
    public string OriginText => Origin switch
    {
        CrashCenterOrigin.AlsaNo => "ALSANO",
        CrashCenterOrigin.WindowsApplicationLog => "WINDOWS",
        CrashCenterOrigin.SessionMonitor => "SESSION",
        _ => "UNKNOWN"
    };

    [System.Text.Json.Serialization.JsonIgnore]
    public string StatusText => IsResolved ? "RESOLVED" : "OPEN";

    [System.Text.Json.Serialization.JsonIgnore]
    public string EventIdDisplay => string.IsNullOrWhiteSpace(EventId) ? "N/A" : EventId;

    [System.Text.Json.Serialization.JsonIgnore]
    public System.Windows.Media.Brush SeverityBrush => Severity switch
    {
        CrashCenterSeverity.Critical => BrushFromHex("#FF6B6B"),
        CrashCenterSeverity.Warning => BrushFromHex("#FFC857"),
        _ => BrushFromHex("#5FA1FF")
    };

    [System.Text.Json.Serialization.JsonIgnore]
    public System.Windows.Media.Brush OriginBrush => Origin switch
    {
        CrashCenterOrigin.AlsaNo => BrushFromHex("#00E676"),
        CrashCenterOrigin.WindowsApplicationLog => BrushFromHex("#FFC857"),
        CrashCenterOrigin.SessionMonitor => BrushFromHex("#5FA1FF"),
        _ => BrushFromHex("#777777")
    };

    [System.Text.Json.Serialization.JsonIgnore]
    public System.Windows.Media.Brush StatusBrush => IsResolved ? BrushFromHex("#5FA1FF") : BrushFromHex("#00E676");

    [System.Text.Json.Serialization.JsonIgnore]
    public System.Windows.Media.Brush StatusBackground => IsResolved ? BrushFromHex("#08111A") : BrushFromHex("#07150C");

    [System.Text.Json.Serialization.JsonIgnore]
    public System.Windows.Media.Brush StatusBorderBrush => IsResolved ? BrushFromHex("#18314E") : BrushFromHex("#12351E");

    /// <summary>
    /// Builds a new BrushConverter and a new brush on every call, so each read of a brush property
    /// returns a fresh object. The cast holds because a hex colour string converts to a
    /// SolidColorBrush.
    /// </summary>
    private static System.Windows.Media.SolidColorBrush BrushFromHex(string hex)
    {
        var converter = new System.Windows.Media.BrushConverter();
        return (System.Windows.Media.SolidColorBrush)converter.ConvertFromString(hex)!;
    }
}
