using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BRIVENO.SimAtlas.Infrastructure.cbfs;
using Serilog;

namespace BRIVENO.SimAtlas.Launcher.ViewModels;

/// <summary>
/// Driver screen: reports whether the virtual drive driver is installed and installs it from the
/// cbfs.cab shipped beside the executable.
/// </summary>
public partial class DriverCheckViewModel : ObservableObject
{
    [ObservableProperty]
    private bool _isDriverInstalled;

    [ObservableProperty]
    private bool _isInstalling;

    /// <summary>
    /// Invoked by each refresh that finds the driver installed.
    /// </summary>
    public Action? DriverInstalledAction { get; set; }

    public void RefreshDriverStatus()
    {
        IsDriverInstalled = CbfsHelpers.CheckDriverVersion() != 0;
        if (IsDriverInstalled)
        {
            DriverInstalledAction?.Invoke();
        }
    }

    [RelayCommand]
    private void InstallDriver()
    {
        IsInstalling = true;
        try
        {
            var result = CbfsHelpers.InstallDriver(Path.Combine(AppContext.BaseDirectory, "cbfs.cab"));
            if (result != 0)
            {
                Log.Error("Driver installation failed with code {Code}", result);
                System.Windows.MessageBox.Show($"The driver could not be installed (error {result}). Please check the logs for more details.",
                    "SimAtlas Launcher", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
            RefreshDriverStatus();
        }
        finally
        {
            IsInstalling = false;
        }
    }
}
