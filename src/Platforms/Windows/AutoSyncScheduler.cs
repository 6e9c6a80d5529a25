using System.Diagnostics;

namespace Mirelin.Maui.Platforms.Windows;

/// <summary>
/// Registers the headless "--auto-sync" launch of this app with the Windows task scheduler, so
/// pending changes are synced every 30 minutes even while the app is closed. /F replaces the task
/// left by an earlier launch, so the task always points at the current executable.
/// </summary>
public static class AutoSyncScheduler
{
    private const string TaskName = "MirelinAutoSync";
    private const int IntervalMinutes = 30;

    public static void Schedule()
    {
        var executable = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(executable))
            return;

        try
        {
            // Not waited for: the launch never depends on the scheduler.
            using var process = Process.Start(new ProcessStartInfo
            {
                FileName = "schtasks",
                Arguments = $"/Create /F /SC MINUTE /MO {IntervalMinutes} /TN \"{TaskName}\" /TR \"\\\"{executable}\\\" --auto-sync\"",
                UseShellExecute = false,
                CreateNoWindow = true
            });
        }
        catch
        {
            // Without schtasks there is no periodic sync, but the app still starts.
        }
    }
}
