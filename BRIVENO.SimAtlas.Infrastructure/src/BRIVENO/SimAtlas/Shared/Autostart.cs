using System.Diagnostics;
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace BRIVENO.SimAtlas.Shared;

/// <summary>
/// Start with Windows through the current user's Run key. Task Manager can switch an entry off
/// in the StartupApproved key without removing it.
/// </summary>
[SupportedOSPlatform("windows")]
public static class Autostart
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ApprovedKey = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run";

    public static bool IsEnabled(string name)
    {
        using var run = Registry.CurrentUser.OpenSubKey(RunKey);
        return run?.GetValue(name) != null && !IsDisabledInTaskManager(name);
    }

    /// <summary>
    /// An odd first byte in the StartupApproved entry marks it as switched off.
    /// </summary>
    public static bool IsDisabledInTaskManager(string name)
    {
        using var approved = Registry.CurrentUser.OpenSubKey(ApprovedKey);
        return approved?.GetValue(name) is byte[] { Length: > 0 } state && (state[0] & 1) == 1;
    }

    /// <summary>
    /// With no path, the running executable starts; an earlier Task Manager switch-off is cleared.
    /// </summary>
    public static void Enable(string name, string? exePath, string args)
    {
        exePath ??= Environment.ProcessPath ?? Process.GetCurrentProcess().MainModule!.FileName;
        using (var run = Registry.CurrentUser.CreateSubKey(RunKey))
        {
            run.SetValue(name, $"\"{exePath}\" {args}".TrimEnd());
        }
        using var approved = Registry.CurrentUser.CreateSubKey(ApprovedKey);
        approved.SetValue(name, new byte[] { 2, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0 }, RegistryValueKind.Binary);
    }

    public static void Disable(string name)
    {
        using (var run = Registry.CurrentUser.OpenSubKey(RunKey, writable: true))
        {
            run?.DeleteValue(name, throwOnMissingValue: false);
        }
        using var approved = Registry.CurrentUser.OpenSubKey(ApprovedKey, writable: true);
        approved?.DeleteValue(name, throwOnMissingValue: false);
    }
}
