/*
 * Decides which screen the launcher shows before the core application may start: an administrator
 * prompt, a driver installer, the initial setup form, or none when everything is ready. StartSetup
 * checks driver installation and, only when the driver is missing, administrator rights.
 * JumpToInitialSetup rechecks the driver, then either shows the setup form or hides the window and
 * calls LaunchCoreApplication. The host supplies ShowWindow, HideWindow and LaunchCoreApplication
 * as callbacks, and this view model only swaps CurrentView and invokes them. Most steps catch and
 * log their own errors, falling back to the more cautious screen or an error box instead of
 * throwing.
 */
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using BRIVENO.SimAtlas.Application.Services;
using BRIVENO.SimAtlas.Launcher.Views;
using Serilog;

namespace BRIVENO.SimAtlas.Launcher.ViewModels;

public partial class LauncherViewModel : ObservableObject
{
    private readonly IUserSettingsService _userSettingsService;
    private readonly ISimulatorEnviromentService _simulatorEnviromentService;

    // Commands and actions for flow control
    public Action? LaunchCoreApplication { get; set; }
    /// <summary>
    /// The host's callbacks. ShowWindow and HideWindow are always invoked with ?., so an unset one
    /// is skipped silently, while JumpToInitialSetup checks LaunchCoreApplication and tells the
    /// user when it is missing.
    /// </summary>
    public Action? ShowWindow { get; set; }
    public Action? HideWindow { get; set; }
    
    // Views
    [ObservableProperty]
    private UserControl? currentView;


    // PERFORMANCE OPTIMIZATION: Lazy view models and views
    // ViewModels and views are now created on-demand instead of eagerly at startup
    // This avoids creating unnecessary resources when mutex acquisition fails
    private DriverCheckViewModel? _driverCheckVM;
    /// <summary>
    /// The admin view model and both views stay null until a branch needs them; the driver view
    /// model is created on the first driver status read in StartSetup.
    /// </summary>
    private DriverCheckView? _driverCheckView;
    private AdminCheckViewModel? _adminCheckVM;
    private AdminCheckView? _adminCheckView;
    /// <summary>
    /// Built in the constructor together with the SetupSaved subscription, so the setup form is
    /// ready whichever branch leads to it.
    /// </summary>
    private InitialSetupViewModel initialSetupVM;
    private InitialSetupView initialSetupView;

    // Lazy initialization properties
    private DriverCheckViewModel DriverCheckVM
    {
        get
        {
            if (_driverCheckVM == null)
            {
                Log.Information("LauncherViewModel: Lazy-initializing DriverCheckViewModel after mutex acquisition");
                // Creation runs one driver status refresh so IsDriverInstalled is current on first
                // read; if that refresh throws, the instance is still kept and later reads use
                // whatever state it holds.
                _driverCheckVM = new DriverCheckViewModel();
                // Refresh driver status immediately after creation to get accurate status
                try
                {
                    _driverCheckVM.RefreshDriverStatus();
                    Log.Debug("LauncherViewModel: Initial driver status check completed");
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "LauncherViewModel: Failed to refresh driver status during initialization");
                }
            }
            return _driverCheckVM;
        }
    }

    private DriverCheckView DriverCheckView
    {
        get
        {
            if (_driverCheckView == null)
            {
                Log.Debug("LauncherViewModel: Lazy-initializing DriverCheckView");
                // Reading DriverCheckView also forces DriverCheckVM into existence, since that
                // view model becomes its DataContext.
                _driverCheckView = new DriverCheckView
                {
                    DataContext = DriverCheckVM
                };
            }
            return _driverCheckView;
        }
    }

    private AdminCheckViewModel AdminCheckVM
    {
        get
        {
            if (_adminCheckVM == null)
            {
                Log.Debug("LauncherViewModel: Lazy-initializing AdminCheckViewModel");
                _adminCheckVM = new AdminCheckViewModel();
            }
            return _adminCheckVM;
        }
    }

    private AdminCheckView AdminCheckView
    {
        get
        {
            if (_adminCheckView == null)
            {
                Log.Debug("LauncherViewModel: Lazy-initializing AdminCheckView");
                _adminCheckView = new AdminCheckView
                {
                    DataContext = AdminCheckVM
                };
            }
            return _adminCheckView;
        }
    }
    // Properties
    [ObservableProperty]
    private string title = "SimAtlas Launcher";

    public LauncherViewModel(IUserSettingsService userSettingsService, ISimulatorEnviromentService simulatorEnviromentService)
    {
        _userSettingsService = userSettingsService;
        _simulatorEnviromentService = simulatorEnviromentService;

        initialSetupVM = new InitialSetupViewModel(_userSettingsService, _simulatorEnviromentService);
        // Saving the setup form ends the launcher's part: the window is hidden first and the core
        // launch requested second.
        initialSetupVM.SetupSaved += () =>
        {
            // After setup is saved, hide the launcher window and proceed to core app launch
            HideWindow?.Invoke();
            LaunchCoreApplication?.Invoke();
        };
        initialSetupView = new InitialSetupView
        {
            DataContext = initialSetupVM
        };
        // Note: DriverCheckVM, DriverCheckView, AdminCheckVM, and AdminCheckView are now lazy-initialized above
    }

    /// <summary>
    /// Starts the setup process by determining what step the user is at
    /// </summary>
    public void StartSetup()
    {
        // Decision order: driver installed leads to JumpToInitialSetup; not installed and not
        // admin leads to AdminCheckView; not installed but admin leads to DriverCheckView with a
        // callback for when installation finishes. A machine without the driver where IsAdmin
        // throws ends on the admin view, because each failed check counts as false.
        try
        {
            Log.Debug("StartSetup: Beginning setup process");

            // Validate view models are initialized
            if (initialSetupVM == null)
            {
                Log.Error("StartSetup: initialSetupVM is null");
                // A throw here goes to the outer catch, which logs it and shows the setup error
                // box instead of letting it propagate.
                throw new InvalidOperationException("Initial setup view model is not initialized");
            }



            if (initialSetupView == null)
            {
                Log.Error("StartSetup: initialSetupView is null");
                throw new InvalidOperationException("Initial setup view is not initialized");
            }

            Log.Debug("StartSetup: All dependencies validated successfully");

            // Check if driver is installed (with lazy initialization)
            bool driverInstalled;
            try
            {
                // The first read creates the driver view model and runs its initial refresh; an
                // exception counts as not installed.
                driverInstalled = DriverCheckVM.IsDriverInstalled;
                Log.Debug("StartSetup: Driver installed status = {IsDriverInstalled}", driverInstalled);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "StartSetup: Error checking driver installation status");
                driverInstalled = false;
            }

            if (!driverInstalled)
            {
                bool isAdmin;
                try
                {
                    isAdmin = AdminCheckVM.IsAdmin;
                    Log.Debug("StartSetup: Admin status = {IsAdmin}", isAdmin);
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "StartSetup: Error checking admin status");
                    isAdmin = false;
                }

                if (!isAdmin)
                {
                    Log.Information("StartSetup: Driver not installed and not running as admin - showing admin check view");
                    // CurrentView is set before the window is shown, so it opens on the admin
                    // view; nothing further is scheduled from this branch.
                    CurrentView = AdminCheckView;
                    try
                    {
                        ShowWindow?.Invoke();
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex, "StartSetup: Error showing admin check window");
                    }
                    return;
                }

                Log.Information("StartSetup: Driver not installed but running as admin - showing driver check view");
                CurrentView = DriverCheckView;
                try
                {
                    ShowWindow?.Invoke();
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "StartSetup: Error showing driver check window");
                }

                try
                {
                    // Assigned before RefreshDriverStatus runs again; it goes through
                    // JumpToInitialSetup, which reads IsDriverInstalled itself, and any error
                    // inside the callback is logged rather than rethrown to the driver view model.
                    DriverCheckVM.DriverInstalledAction = () =>
                    {
                        try
                        {
                            Log.Debug("StartSetup: Driver installed callback triggered");
                            JumpToInitialSetup();
                        }
                        catch (Exception ex)
                        {
                            Log.Error(ex, "StartSetup: Error in driver installed callback");
                        }
                    };
                    DriverCheckVM.RefreshDriverStatus();
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "StartSetup: Error setting up driver check callback");
                }
            }
            else
            {
                Log.Information("StartSetup: Driver is installed - jumping to initial setup");
                // No window is shown here; JumpToInitialSetup decides whether the setup form
                // appears or the core launch proceeds.
                JumpToInitialSetup();
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "StartSetup: Critical error during setup start");
            try
            {
                // Last resort; the dialog call is wrapped too, so a failure to show it is only
                // logged.
                System.Windows.MessageBox.Show(
                    $"An error occurred while starting the setup process:\n\n{ex.Message}\n\nPlease restart the application and contact support if the problem persists.",
                    "SimAtlas Launcher - Setup Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            catch (Exception dialogEx)
            {
                Log.Error(dialogEx, "StartSetup: Could not display error message to user");
            }
        }
    }

    /// <summary>
    /// Called when the main window is closing
    /// </summary>
    public void OnWindowClosing(object? sender, CancelEventArgs e)
    {
        // This will be handled by the View/Code-behind now
    }

    /// <summary>
    /// Determines the user's current setup progress and jumps to the appropriate setup view
    /// </summary>
    private void JumpToInitialSetup()
    {
        // Reached from StartSetup when the driver is present and from the driver-installed
        // callback. If the driver is still missing, an install failure message is shown and the
        // method returns, leaving the current view unchanged.
        try
        {
            Log.Debug("JumpToInitialSetup: Starting initial setup process");

            // Validate dependencies
            if (initialSetupVM == null)
            {
                Log.Error("JumpToInitialSetup: initialSetupVM is null");
                throw new InvalidOperationException("Initial setup view model is not available");
            }

            if (initialSetupView == null)
            {
                Log.Error("JumpToInitialSetup: initialSetupView is null");
                throw new InvalidOperationException("Initial setup view is not available");
            }

            // Check driver status with error handling
            bool driverInstalled;
            try
            {
                driverInstalled = DriverCheckVM.IsDriverInstalled;
                Log.Debug("JumpToInitialSetup: Driver installed status = {IsDriverInstalled}", driverInstalled);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "JumpToInitialSetup: Error checking driver installation status");
                driverInstalled = false;
            }

            if (!driverInstalled)
            {
                Log.Error("JumpToInitialSetup: Driver is not installed when trying to proceed to initial setup");
                try
                {
                    System.Windows.MessageBox.Show(
                        "Failed to install required drivers. Please restart the application as administrator and try again.",
                        "SimAtlas Launcher",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                }
                catch (Exception dialogEx)
                {
                    Log.Error(dialogEx, "JumpToInitialSetup: Could not display driver error message");
                }
                return;
            }
            // Check if already configured with error handling
            bool alreadyConfigured;
            try
            {
                // An error from AlreadyConfigured counts as not configured, so the setup form is
                // shown instead of launching.
                alreadyConfigured = initialSetupVM.AlreadyConfigured();
                Log.Debug("JumpToInitialSetup: Already configured = {AlreadyConfigured}", alreadyConfigured);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "JumpToInitialSetup: Error checking if already configured");
                alreadyConfigured = false;
            }

            if (!alreadyConfigured)
            {
                Log.Information("JumpToInitialSetup: Not configured - showing initial setup view");

                try
                {
                    // A Load failure is logged, and the form is still shown with whatever state
                    // the view model holds.
                    initialSetupVM.Load();
                    Log.Debug("JumpToInitialSetup: Initial setup VM loaded successfully");
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "JumpToInitialSetup: Error loading initial setup VM");
                    // Don't fail here - continue with display
                }

                CurrentView = initialSetupView;
                try
                {
                    ShowWindow?.Invoke();
                    Log.Debug("JumpToInitialSetup: Setup window shown successfully");
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "JumpToInitialSetup: Error showing setup window");
                }
            }
            else
            {
                Log.Information("JumpToInitialSetup: Already configured - launching core application");
                try
                {
                    // A missing launch callback is reported with a warning box, and the window is
                    // left visible because HideWindow has not run yet.
                    if (LaunchCoreApplication == null)
                    {
                        Log.Warning("JumpToInitialSetup: LaunchCoreApplication is null - cannot launch core application");
                        System.Windows.MessageBox.Show(
                            "Unable to launch the core application. Please restart the launcher.",
                            "SimAtlas Launcher",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                        return;
                    }

                    // The window is hidden before launching, as in the SetupSaved handler.
                    HideWindow?.Invoke();
                    LaunchCoreApplication.Invoke();
                    Log.Debug("JumpToInitialSetup: Core application launch invoked successfully");
                }
                catch (Exception ex)
                {
                    // Catches exceptions thrown synchronously by HideWindow or
                    // LaunchCoreApplication; if the launch fails after the hide succeeds, the
                    // error box appears while the window is already hidden.
                    Log.Error(ex, "JumpToInitialSetup: Error launching core application");
                    try
                    {
                        System.Windows.MessageBox.Show(
                            $"Failed to launch the core application:\n\n{ex.Message}\n\nPlease restart the launcher and try again.",
                            "SimAtlas Launcher",
                            MessageBoxButton.OK,
                            MessageBoxImage.Error);
                    }
                    catch (Exception dialogEx)
                    {
                        Log.Error(dialogEx, "JumpToInitialSetup: Could not display launch error message");
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Also reached by the guard throws above; the error box is itself wrapped, so a dialog
            // failure is only logged.
            Log.Error(ex, "JumpToInitialSetup: Critical error during initial setup jump");
            try
            {
                System.Windows.MessageBox.Show(
                    $"An error occurred while proceeding to initial setup:\n\n{ex.Message}\n\nPlease restart the application and contact support if the problem persists.",
                    "SimAtlas Launcher - Setup Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            catch (Exception dialogEx)
            {
                Log.Error(dialogEx, "JumpToInitialSetup: Could not display error message to user");
            }
        }
    }
}
