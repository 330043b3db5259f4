using System;
using System.Threading.Tasks;
using Microsoft.Win32;
using Windows.ApplicationModel;

namespace DynamicIsland.Services;

/// <summary>
/// Packaged builds use the manifest StartupTask. Unpackaged builds use the per-user Run key.
/// </summary>
public static class Autostart
{
    private const string TaskId = "AtollStartup";
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "DynamicIsland";

    /// <summary>
    /// Resolves the packaged StartupTask on a pool thread, so the activation never waits on the
    /// caller's synchronization context.
    /// </summary>
    private static StartupTask GetStartupTask() =>
        Task.Run(async () => await StartupTask.GetAsync(TaskId)).GetAwaiter().GetResult();

    public static bool IsEnabled
    {
        get
        {
            if (AppPackage.IsPackaged)
            {
                // Policy-enabled counts as enabled. Every other state reads as false.
                try { return GetStartupTask()?.State is StartupTaskState.Enabled or StartupTaskState.EnabledByPolicy; }
                catch { return false; }
            }
            using var key = Registry.CurrentUser.OpenSubKey(RunKey);
            var value = key?.GetValue(ValueName) as string;
            // Enabled only when the stored command matches this executable's quoted path. An entry
            // left by a moved exe reads as disabled.
            return value != null && string.Equals(value, Command, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Quoted so a path with spaces runs as one command.
    /// </summary>
    private static string Command => "\"" + Environment.ProcessPath + "\"";

    public static void Set(bool enabled)
    {
        if (AppPackage.IsPackaged)
        {
            var task = GetStartupTask();
            if (task == null) return;
            // Enabling goes through the shell's approval request — Windows shows its own
            // prompt; once declined, the state stays disabled until the user enables it in Settings.
            if (enabled) Task.Run(async () => await task.RequestEnableAsync()).GetAwaiter().GetResult();
            else task.Disable();
            return;
        }

        using var key = Registry.CurrentUser.CreateSubKey(RunKey);
        if (enabled) key.SetValue(ValueName, Command);
        else key.DeleteValue(ValueName, throwOnMissingValue: false);
    }
}
