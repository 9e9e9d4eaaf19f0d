using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace GalvaZa;

public partial class App : Application
{
    private readonly CrashCenterService _crashCenter = new();

    protected override void OnStartup(StartupEventArgs e)
    {
        DispatcherUnhandledException += App_DispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

        // The unclean check has to come before the session is marked as started again.
        // The service's awaits are waited for on a pool thread: resuming on the blocked
        // dispatcher would never happen.
        RunCrashCenter(async () =>
        {
            if (await _crashCenter.WasLastSessionUncleanAsync())
                await _crashCenter.LogDirtyShutdownAsync();
            await _crashCenter.MarkSessionStartedAsync();
        });

        base.OnStartup(e);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        RunCrashCenter(() => _crashCenter.MarkSessionEndedAsync());
        base.OnExit(e);
    }

    private void App_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        RunCrashCenter(() => _crashCenter.LogUnhandledExceptionAsync(e.Exception, "UnhandledException", true));
    }

    private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        if (e.ExceptionObject is Exception exception)
            RunCrashCenter(() => _crashCenter.LogUnhandledExceptionAsync(exception, "UnhandledException", e.IsTerminating));
    }

    private static void RunCrashCenter(Func<Task> work)
    {
        try { Task.Run(work).GetAwaiter().GetResult(); }
        catch { }
    }
}
