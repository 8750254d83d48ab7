/*
 * Registers a Task Scheduler task that starts the program at boot with the start-up flag, so the
 * boot notice goes out even when nobody logs on. It runs schtasks: registering and removing ask
 * for elevation (one UAC prompt), querying does not. Register and Unregister return null on
 * success, otherwise the message the status line shows.
 */
using System.ComponentModel;
using System.Diagnostics;

namespace PowerLogViewer.Services;

/// <summary>开机计划任务：无人登录时开机也发送通知。</summary>
internal static class BootTask
{
    private const string TaskName = "PowerLogViewer.BootNotify";

    /// <summary>系统中是否已登记本程序的开机任务。</summary>
    public static bool IsRegistered()
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo("schtasks", $"/Query /TN \"{TaskName}\"")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            });
            if (process == null) return false;
            process.StandardOutput.ReadToEnd();
            process.StandardError.ReadToEnd();
            process.WaitForExit();
            return process.ExitCode == 0;
        }
        catch (Win32Exception)
        {
            return false;
        }
    }

    /// <summary>登记开机任务（以 SYSTEM 身份在开机时运行本程序）。</summary>
    public static string? Register()
    {
        var command = AutoStart.CommandLine.Replace("\"", "\\\"");
        return RunElevated($"/Create /TN \"{TaskName}\" /TR \"{command}\" /SC ONSTART /RU SYSTEM /RL HIGHEST /F", "登记");
    }

    /// <summary>注销开机任务；本来就没有登记时直接成功。</summary>
    public static string? Unregister()
    {
        if (!IsRegistered()) return null;
        return RunElevated($"/Delete /TN \"{TaskName}\" /F", "注销");
    }

    private static string? RunElevated(string arguments, string action)
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo("schtasks", arguments)
            {
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden,
            });
            if (process == null) return $"{action}开机通知任务失败：无法启动 schtasks";
            process.WaitForExit();
            return process.ExitCode == 0 ? null : $"{action}开机通知任务失败（schtasks 退出码 {process.ExitCode}）";
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            // ERROR_CANCELLED: the user declined the UAC prompt.
            return $"已取消管理员授权，开机通知任务未{action}";
        }
        catch (Win32Exception ex)
        {
            return $"{action}开机通知任务失败：{ex.Message}";
        }
    }
}
