/*
 * Drives the first-run settings screen. The constructor reads the current autostart state. Load
 * fills in detected community folders and proposes a cache folder on the drive of the last folder
 * it found. The browse commands let the user replace any path. SaveButton validates the input,
 * applies autostart, stores changed paths and the cache path, then raises SetupSaved. Load must
 * run before SaveButton, because the saved-path comparison uses the defaults that Load records.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BRIVENO.SimAtlas.Application.Services;
using BRIVENO.SimAtlas.Domain.Models;
using BRIVENO.SimAtlas.Shared;
using Serilog;

namespace BRIVENO.SimAtlas.Launcher.ViewModels;

/// <summary>
/// ViewModel for the initial setup of the SimAtlas Launcher. This View should only been shown once, when the Launcher is started for the first time.
/// </summary>
public partial class InitialSetupViewModel : ObservableObject
{
    private IUserSettingsService _userSettingsService;
    private ISimulatorEnviromentService _simulatorEnviromentService;

    /// <summary>
    /// Raised only at the end of a successful SaveButton, after settings are saved. Validation
    /// failures and a cancelled confirmation return before it.
    /// </summary>
    public event Action SetupSaved;

    [ObservableProperty]
    private bool _autoStartWindows;

    /// <summary>
    /// Set once in the constructor and not changed anywhere in this class.
    /// </summary>
    [ObservableProperty]
    private bool _autoStartWindowsManuallyDisabled;

    [ObservableProperty]
    private string _cachePath = "";

    [ObservableProperty]
    private bool _msfs2020Enabled;

    [ObservableProperty]
    private string _msfs2020CommunityFolderPath = string.Empty;

    [ObservableProperty]
    private bool _msfs2024Enabled;

    [ObservableProperty]
    private string _msfs2024CommunityFolderPath = string.Empty;

    [ObservableProperty]
    private bool _IsSetupComplete = false;

    [ObservableProperty]
    private bool _LowSpace = false;

    [ObservableProperty]
    private int _GbAvail = 0;

    /// <summary>
    /// Hold the detected paths, or empty if none was found. SaveButton writes a community folder
    /// only when the bound path differs from these. For example, if MSFS2020 was not found and the
    /// user browses to D:\X, the path differs from "" and is stored.
    /// </summary>
    private string DefaultMsfs2020CommunityPath = string.Empty;
    private string DefaultMsfs2024CommunityPath = string.Empty;

    /// <summary>
    /// Root drive for the proposed cache folder. Each detected folder in Load overwrites it, so
    /// MSFS2024 wins when both are found.
    /// </summary>
    string defaultDrive = "C:\\";

    /// <summary>
    /// Stays true until BrowseCachePath picks a different folder. OnCachePathChanged checks free
    /// space only while it is true.
    /// </summary>
    bool defaultCachePath = true;

    public InitialSetupViewModel(IUserSettingsService userSettingsService, ISimulatorEnviromentService simulatorEnviromentService)
    {
        _userSettingsService = userSettingsService;
        _simulatorEnviromentService = simulatorEnviromentService;

        // SaveButton compares this checkbox value against a fresh IsEnabled read. Autostart is
        // therefore changed only when the user toggles it.
        AutoStartWindows = Autostart.IsEnabled(AppConstants.LauncherName);
        AutoStartWindowsManuallyDisabled = Autostart.IsDisabledInTaskManager(AppConstants.LauncherName);


    }

    /// <summary>
    /// Returns false when no settings exist or the stored cache path is blank, and true otherwise.
    /// </summary>
    public bool AlreadyConfigured()
    {
        if (!_userSettingsService.Exists())
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(_userSettingsService.Current.CachePath))
        {
            return false;
        }
        return true;
    }

    public void Load()
    {

        // Settings are loaded first, because SaveButton later edits and saves this Current object.
        _userSettingsService.Load();

        try
        {
            // A missing folder surfaces as DirectoryNotFoundException. In that case the enabled
            // flag stays false and the default stays empty. Any other exception type propagates
            // out of Load.
            DefaultMsfs2020CommunityPath = _simulatorEnviromentService.GetCommunityFolderPath(SimulatorVersion.MSFS2020);

            Msfs2020CommunityFolderPath = DefaultMsfs2020CommunityPath;
            Msfs2020Enabled = true;

            // For a path like D:\Games\Community, this gives D:\. The fallback keeps C:\ if no
            // root comes back.
            defaultDrive = Path.GetPathRoot(DefaultMsfs2020CommunityPath) ?? "C:\\";
        }
        catch (DirectoryNotFoundException ex)
        {
            Log.Information("MSFS2020 community folder not found: {Message}", ex.Message);
            Msfs2020CommunityFolderPath = string.Empty;
        }

        try
        {
            DefaultMsfs2024CommunityPath = _simulatorEnviromentService.GetCommunityFolderPath(SimulatorVersion.MSFS2024);

            Msfs2024CommunityFolderPath = DefaultMsfs2024CommunityPath;
            Msfs2024Enabled = true;
            defaultDrive = Path.GetPathRoot(DefaultMsfs2024CommunityPath) ?? "C:\\";
        }
        catch (DirectoryNotFoundException ex)
        {
            Log.Information("MSFS2024 community folder not found: {Message}", ex.Message);
            Msfs2024CommunityFolderPath = string.Empty;
        }

        // With defaultDrive D:\, this proposes D:\ followed by the application name folder.
        // Assigning it triggers OnCachePathChanged, so the proposal is checked for free space.
        CachePath = Path.Combine(defaultDrive, AppConstants.ApplicationName);
    }

    // --- Browse commands ---

    [RelayCommand]
    private void BrowseMSFS2020CommunityPath()
    {
        using var folderDialog = new FolderBrowserDialog
        {
            Description = "Select MSFS2020 Community Folder Directory",
            UseDescriptionForTitle = true,
            ShowNewFolderButton = false ,
            Multiselect = false,

        };

        var result = folderDialog.ShowDialog();

        // Cancelling the dialog leaves the previous path unchanged.
        if (result == DialogResult.OK) Msfs2020CommunityFolderPath = folderDialog.SelectedPath;
    }

    [RelayCommand]
    private void BrowseMSFS2024CommunityPath()
    {
        using var folderDialog = new FolderBrowserDialog
        {
            Description = "Select MSFS2024 Community Folder Directory",
            UseDescriptionForTitle = true,
            ShowNewFolderButton = false,
            Multiselect = false,

        };

        var result = folderDialog.ShowDialog();

        if (result == DialogResult.OK) Msfs2024CommunityFolderPath = folderDialog.SelectedPath;
    }

    [RelayCommand]
    private void BrowseCachePath()
    {
        using var folderDialog = new FolderBrowserDialog
        {
            Description = "Select SimAtlas Data Folder Directory",
            UseDescriptionForTitle = true,
            ShowNewFolderButton = true,
            Multiselect = false,
        };
        var result = folderDialog.ShowDialog();
        // An empty selection is ignored. Choosing the folder already shown keeps defaultCachePath
        // true, so space checks still apply.
        if (result == DialogResult.OK && !string.IsNullOrEmpty(folderDialog.SelectedPath))
        {
            if (CachePath != folderDialog.SelectedPath)
            {
                // Setting CachePath runs OnCachePathChanged while defaultCachePath is still true.
                // The newly chosen folder is therefore checked once before the flag is cleared.
                CachePath = folderDialog.SelectedPath; // Update the CachePath with the selected path
                defaultCachePath = false;
            }
        }
    }

    [RelayCommand]
    private void SaveButton()
    {
        // Checks run in this order: a simulator is enabled, at least one path is non-blank, and
        // the cache path is non-blank. Each failure shows a warning and returns without saving.
        if (Msfs2020Enabled == false && Msfs2024Enabled == false)
        {
            System.Windows.MessageBox.Show("Please enable at least one simulator, MSFS2020 or MSFS2024", "Validation Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }

        if (string.IsNullOrWhiteSpace(Msfs2020CommunityFolderPath) && string.IsNullOrWhiteSpace(Msfs2024CommunityFolderPath))
        {
            Log.Warning("Attempted to save settings without specifying any community folder paths");
            System.Windows.MessageBox.Show("Please specify at least one community folder path (MSFS2020 or MSFS2024).", "Validation Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }

        if (string.IsNullOrWhiteSpace(CachePath))
        {
            Log.Warning("Attempt to save without any CachePath");
            System.Windows.MessageBox.Show("Please specify a folder where SimAtlas can store it's files. ", "Validation Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }

        DirectoryInfo CachePathDir = new DirectoryInfo(CachePath);

        // An existing folder with any entries asks for confirmation, and Cancel aborts the whole
        // save. A folder that does not exist skips the prompt and is created further down.
        if (CachePathDir.Exists && CachePathDir.EnumerateFileSystemInfos().Any())
        {
            if (System.Windows.MessageBox.Show("The selected SimAtlas Data folder is not empty. Are you sure?", "Confirm folder", System.Windows.MessageBoxButton.OKCancel, System.Windows.MessageBoxImage.Warning) == System.Windows.MessageBoxResult.Cancel)
            {
                return;
            }

        }

        try
        {
            // Autostart is touched only when the checkbox differs from the current state. A
            // failure is logged and shown, but the save still continues.
            if (AutoStartWindows != Autostart.IsEnabled(AppConstants.LauncherName))
            {
                if (AutoStartWindows == true)
                {
                    Log.Information("Enabling autostart for SimAtlas Launcher");
                    Autostart.Enable(AppConstants.LauncherName, null, "--autostart");
                }
                else
                {
                    Log.Information("Disabling autostart for SimAtlas Launcher");
                    Autostart.Disable(AppConstants.LauncherName);
                }
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error while setting autostart for SimAtlas Launcher");
            System.Windows.MessageBox.Show("An error occurred while trying to set the autostart option. Please check the logs for more details.", "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
         }

        // An unchanged detected path is not written, and neither is an empty path when nothing was
        // detected.
        if (Msfs2020CommunityFolderPath != DefaultMsfs2020CommunityPath)
        {
            _userSettingsService.Current.CommunityFolders[SimulatorVersion.MSFS2020] = Msfs2020CommunityFolderPath;
        }

        if (Msfs2024CommunityFolderPath != DefaultMsfs2024CommunityPath)
        {
            _userSettingsService.Current.CommunityFolders[SimulatorVersion.MSFS2024] = Msfs2024CommunityFolderPath;
        }

        // This does nothing if the folder already exists. An invalid path throws here, which is
        // not caught, so the settings are not saved.
        Directory.CreateDirectory(CachePath);


        _userSettingsService.Current.CachePath = CachePath;
        _userSettingsService.Save(_userSettingsService.Current);

        SetupSaved?.Invoke();
    }

    partial void OnCachePathChanged(string value)
    {
        // Only the proposed default path is checked for space. Once the user browses to a folder
        // of their own, defaultCachePath stays false and no later path is checked. A network share
        // has no drive letter that DriveInfo takes, so its space is not checked either.
        if (defaultCachePath && !string.IsNullOrEmpty(value) && !value.StartsWith(@"\\"))
        {
            DriveInfo driveInfo = new DriveInfo(Path.GetPathRoot(value));
            // When the drive is not ready, LowSpace and GbAvail keep their previous values.
            if (driveInfo.IsReady)
            {
                // Integer division truncates. For example, 49.9 GiB free becomes 49, which sets
                // LowSpace, and 50.0 GiB becomes 50, which clears it.
                long availableGb = driveInfo.AvailableFreeSpace / (1024 * 1024 * 1024);
                // Both are set from the free space each time, so the warning and the figure
                // always describe the same drive.
                LowSpace = availableGb < 50;
                GbAvail = (int)availableGb;

            }
        }
    }
}
