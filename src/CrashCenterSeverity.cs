namespace GalvaZa;

public enum CrashCenterSeverity
{
    Info,
    Warning,
    Critical
}

public enum CrashCenterOrigin
{
    Unknown,
    AlsaNo,
    WindowsApplicationLog,
    SessionMonitor
}
