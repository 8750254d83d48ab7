/*
 * Calls BootTask.Unregister, then AutoStart.Apply with enabled false, and always returns 0.
 */
namespace PowerLogViewer.Services;

/// <summary>
/// Removes the boot task and the auto-start entry at uninstall time.
/// </summary>
internal static class UninstallCleanup
{
    public static int Run()
    {
        BootTask.Unregister();
        AutoStart.Apply(enabled: false);
        return 0;
    }
}
