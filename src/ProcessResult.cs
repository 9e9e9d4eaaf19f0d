/*
 * Holds one process's identity and its CPU and RAM readings, and derives warning and critical
 * flags from fixed thresholds.
 */
namespace GalvaZa;

/// <summary>Holds CPU and RAM readings for a single process.</summary>
public class ProcessResult
{
    public string Name { get; set; } = string.Empty;
    public string FriendlyName { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public double CpuPct { get; set; }
    public double RamMb { get; set; }
    public int Pid { get; set; }
    /// <summary>
    /// Either metric alone is enough, so 3% CPU with 600 MB RAM is a warning but not critical.
    /// </summary>
    public bool IsWarning => CpuPct >= 5.0 || RamMb >= 500;
    public bool IsCritical => CpuPct >= 15.0 || RamMb >= 1500;
}
