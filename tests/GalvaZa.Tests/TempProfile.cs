using Xunit;

// PcCareStorage and UserSession are static and the AppData folders come from process-wide
// environment variables, so no two tests may run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GalvaZa.Tests;

/// <summary>
/// Gives each test its own empty AppData folders. On Linux .NET takes ApplicationData from
/// XDG_CONFIG_HOME and LocalApplicationData from XDG_DATA_HOME, reading them on every call, and
/// returns "" for a folder that does not exist, so both are created here. The real user profile
/// is never touched.
/// </summary>
public abstract class TempProfile : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "alsano-tests-" + Guid.NewGuid().ToString("N"));

    protected TempProfile()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(_dir, "config")).FullName);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(_dir, "data")).FullName);
        ResetSession();
    }

    public void Dispose()
    {
        ResetSession();
        Directory.Delete(_dir, recursive: true);
    }

    private static void ResetSession()
    {
        UserSession.Email = string.Empty;
        UserSession.Plan = string.Empty;
        UserSession.Token = string.Empty;
    }
}
