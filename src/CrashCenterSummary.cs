/*
 * Holds counts of crash records by severity, origin, recency and open status, plus a label that
 * defaults to "Unknown".
 */
namespace GalvaZa;

public sealed class CrashCenterSummary
{
    public int TotalRecords { get; set; }
    public int CriticalRecords { get; set; }
    public int WarningRecords { get; set; }
    public int InfoRecords { get; set; }
    public int AlsaNoRecords { get; set; }
    public int WindowsRecords { get; set; }
    public int Last7DaysRecords { get; set; }
    public int OpenRecords { get; set; }
    public string StabilityLabel { get; set; } = "Unknown";
}
