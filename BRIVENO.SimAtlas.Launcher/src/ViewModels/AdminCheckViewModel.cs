using System.ComponentModel;
using System.Diagnostics;
using System.Security.Principal;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BRIVENO.SimAtlas.Launcher.Services;
using Serilog;

namespace BRIVENO.SimAtlas.Launcher.ViewModels;

/// <summary>
/// Admin screen: installing the driver needs administrator rights, so the launcher offers to
/// restart itself elevated.
/// </summary>
public partial class AdminCheckViewModel : ObservableObject
{
    public bool IsAdmin => new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);

    /// <summary>
    /// The elevated instance is told to wait for this one to exit, so it passes the single-instance
    /// check instead of handing over to it.
    /// </summary>
    [RelayCommand]
    private void RestartAsAdmin()
    {
        try
        {
            Process.Start(new ProcessStartInfo(Environment.ProcessPath!, StartupService.ElevatedRestartArgument)
            {
                UseShellExecute = true,
                Verb = "runas"
            });
            System.Windows.Application.Current.Shutdown();
        }
        catch (Win32Exception ex)
        {
            Log.Warning(ex, "Restart as administrator was cancelled or failed");
        }
    }
}
