/*
 * Launches the core application and keeps one handle on its process so the rest of the launcher
 * learns when it exits. LaunchCoreApplicationAsync first asks the process communication service
 * whether a desktop instance already holds its mutex and, if so, sends it a message instead of
 * starting anything. Otherwise it runs a throttled update check, starts the executable next to the
 * launcher and hands over to SetupCoreProcessMonitoringAsync. That method finds the new process by
 * name, subscribes to its Exited event and stores it in _monitoredCoreProcess, which _processLock
 * guards across setup, the exit handler and Dispose. HandleAutoStartAsync separately waits until
 * simulator monitoring reports the simulator as running.
 */
using BRIVENO.SimAtlas.Application.Services;
using BRIVENO.SimAtlas.Domain.Events;
using BRIVENO.SimAtlas.Launcher.Configuration;
using BRIVENO.SimAtlas.Shared;
using Serilog;
using System.Diagnostics;
using System.IO;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;

namespace BRIVENO.SimAtlas.Launcher.Services;

public class LauncherOrchestrationService : ILauncherOrchestrationService, IDisposable
{
    private readonly LauncherConfiguration _configuration;
    private readonly IServiceProvider _serviceProvider;
    private readonly IProcessCommunicationService _processCommunicationService;
    private readonly IUpdateService _updateService;
    private readonly IUserSettingsService _userSettingsService;
    /// <summary>
    /// The one process this service watches. It is replaced on each launch, cleared by its own
    /// Exited handler and released by Dispose, and is read or written only under _processLock.
    /// </summary>
    private Process? _monitoredCoreProcess;

    public event Action<string>? MessageReceived;
    /// <summary>
    /// Raised when the core process exits, and also when monitoring cannot be set up or no process
    /// is found after starting. Subscribers should read it as "core is no longer tracked", not only
    /// as a real exit.
    /// </summary>
    public event Action? CoreApplicationExited;

    private readonly object _processLock = new();
    /// <summary>
    /// Starts at DateTime.MinValue, so the first call to CheckForUpdatesIfNeededAsync always sees
    /// far more than 30 minutes elapsed and runs the check; the value lives only in memory on this
    /// instance.
    /// </summary>
    private DateTime _lastUpdateCheck = DateTime.MinValue;

    public LauncherOrchestrationService(
        LauncherConfiguration configuration,
        IServiceProvider serviceProvider,
        IProcessCommunicationService processCommunicationService,
        IUpdateService updateService,
        IUserSettingsService userSettingsService)
    {
        _configuration = configuration;
        _serviceProvider = serviceProvider;
        _processCommunicationService = processCommunicationService;
        _updateService = updateService;
        _userSettingsService = userSettingsService;
    }

    public async Task HandleAutoStartAsync(CancellationToken cancellationToken)
    {
        // Resolved from the container at call time rather than injected; monitoring starts with
        // the configured interval before any waiting begins.
        var simulatorMonitorService = _serviceProvider.GetRequiredService<ISimulatorMonitorService>();
        simulatorMonitorService.StartMonitoring(_configuration.SimulatorMonitoringInterval);

        Log.Information("Waiting for simulator to start...");

        try
        {
            // Completed by whichever source notices the simulator first; TrySetResult lets both
            // the event and the poll below set it without throwing on the second attempt.
            var completionSource = new TaskCompletionSource<bool>();

            // Handle event driven
            simulatorMonitorService.SimulatorLaunched += (s, e) => completionSource.TrySetResult(true);

            // Handle polling
            while (!cancellationToken.IsCancellationRequested)
            {
                // Polls every SimulatorWaitDelay until the monitor reports the simulator or the
                // token is cancelled; a cancellation during Task.Delay throws
                // OperationCanceledException and lands in the catch below rather than at the check
                // after the loop.
                if (simulatorMonitorService.IsSimulatorRunning)
                {
                    completionSource.TrySetResult(true);
                    break;
                }
                await Task.Delay(_configuration.SimulatorWaitDelay, cancellationToken);
            }

            // Reached when the loop condition, not Task.Delay, observed the cancellation.
            if (cancellationToken.IsCancellationRequested)
            {
                Log.Information("Wait for simulator was canceled");
                return;
            }

            // When the loop breaks, the source has already been completed with true, so WaitAsync
            // returns at once.
            var simStarted = await completionSource.Task.WaitAsync(cancellationToken);

            if (simStarted)
            {
                Log.Debug("Simulator is running, notifying WpfDesktop to activate.");
            }
            else
            {
                Log.Warning("Failed to detect simulator running after autostart");
            }
        }
        catch (OperationCanceledException)
        {
            Log.Information("Waiting for simulator was canceled");
        }
        catch (Exception ex)
        {
            // Every other failure is logged and swallowed as well, so this method does not throw
            // to its caller.
            Log.Warning(ex, "Error while waiting for simulator");
        }
    }

    /// <summary>
    /// Order matters: an already running desktop instance is notified first so no second copy
    /// starts, and updates are checked only when a new start will actually follow. isAutostart is
    /// passed only to the update service.
    /// </summary>
    public async Task LaunchCoreApplicationAsync(bool isAutostart)
    {
        Log.Information("Launching core application...");

        // Check if WpfDesktop is already running and try to notify it
        if (TryNotifyExistingWpfDesktop(isAutostart))
        {
            return; // WpfDesktop was notified and will handle the window display
        }

        // WpfDesktop is not running, proceed with normal launch
        await CheckForUpdatesIfNeededAsync(isAutostart);

        try
        {
            // The executable is expected in the launcher's own base directory under the shared
            // AppConstants name; a missing file shows an error box and returns without raising
            // CoreApplicationExited.
            var coreAppPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, AppConstants.CoreAppExecutableName);

            if (!File.Exists(coreAppPath))
            {
                Log.Error("Core application executable not found: {Path}", coreAppPath);
                System.Windows.MessageBox.Show($"Could not find the core application at: {coreAppPath}",
                    "SimAtlas Launcher", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // UseShellExecute = true starts the program through the operating system shell instead
            // of as a direct child with redirected streams.
            var startInfo = new ProcessStartInfo
            {
                FileName = coreAppPath,
                UseShellExecute = true
            };

            // The returned Process is disposed at once. The process to monitor is found afterwards by
            // name in WaitForCoreProcessAsync.
            Process.Start(startInfo)?.Dispose();
            Log.Information("Core application started successfully");

            // Wait a moment for the process to fully start and set up proper process monitoring
            await SetupCoreProcessMonitoringAsync();
        }
        catch (Exception ex)
        {
            // Covers failures from Process.Start and from monitoring setup, including exceptions
            // raised while searching for the process by name; the user sees the exception message.
            Log.Error(ex, "Failed to start core application");
            System.Windows.MessageBox.Show($"Failed to start the core application: {ex.Message}",
                "SimAtlas Launcher", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Returns true only when the mutex check reports a running desktop instance and the
    /// EnableWindow message is delivered; a failed send falls through to false, so the caller
    /// starts a fresh instance anyway.
    /// </summary>
    private bool TryNotifyExistingWpfDesktop(bool isAutostart)
    {
        Log.Debug("Checking if WpfDesktop is running...");

        if (_processCommunicationService.IsWpfDesktopRunning())
        {
            Log.Information("WpfDesktop is running, sending ShowWindow message");
            var messageSent = _processCommunicationService.SendEnableWindowMessage();

            if (messageSent)
            {
                Log.Information("ShowWindow message sent successfully");

                return true; // WpfDesktop was notified, no need to launch new instance
            }
            else
            {
                Log.Warning("Failed to send ShowWindow message");
                // Continue with normal launch if message fails
            }
        }
        else
        {
            Log.Debug("WpfDesktop is not detected as running via mutex check");
        }

        return false; // Proceed with normal WpfDesktop launch
    }

    /// <summary>
    /// The previous process is released in one locked section and the new one stored in another,
    /// because the search in WaitForCoreProcessAsync awaits and C# does not allow an await inside a
    /// lock block.
    /// </summary>
    private async Task SetupCoreProcessMonitoringAsync()
    {
        // Dispose any previously monitored process
        lock (_processLock)
        {
            if (_monitoredCoreProcess != null)
            {
                try
                {
                    if (!_monitoredCoreProcess.HasExited)
                    {
                        // Switching off event raising before disposal keeps the old process's
                        // Exited handler from clearing or announcing the field after this service
                        // has moved on to a new process.
                        _monitoredCoreProcess.EnableRaisingEvents = false;
                    }
                    _monitoredCoreProcess.Dispose();
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "Error disposing previous monitored core process");
                }
                _monitoredCoreProcess = null;
            }
        }

        var coreProcess = await WaitForCoreProcessAsync();

        if (coreProcess != null)
        {
            lock (_processLock)
            {
                try
                {
                    // Double-check process is still running before setting up monitoring
                    if (coreProcess.HasExited)
                    {
                        Log.Warning("Core process exited before monitoring could be established");
                        coreProcess.Dispose();
                        CoreApplicationExited?.Invoke();
                        return;
                    }

                    // From here on an exit raises Exited; the HasExited checks before and after
                    // this line cover a process that ends while monitoring is being wired, raising
                    // CoreApplicationExited directly in those cases.
                    coreProcess.EnableRaisingEvents = true;

                    // Verify the process is still running after enabling events
                    if (coreProcess.HasExited)
                    {
                        Log.Warning("Core process exited during monitoring setup");
                        coreProcess.Dispose();
                        CoreApplicationExited?.Invoke();
                        return;
                    }

                    // Takes _processLock, disposes and clears the stored process, then raises
                    // CoreApplicationExited in finally so subscribers hear of the exit even if
                    // disposal throws; subscribers therefore run while the lock is held.
                    coreProcess.Exited += (s, e) =>
                    {
                        lock (_processLock)
                        {
                            try
                            {
                                Log.Information("Core application process exited");

                                // Clean up the monitored process reference
                                if (_monitoredCoreProcess != null)
                                {
                                    _monitoredCoreProcess.Dispose();
                                    _monitoredCoreProcess = null;
                                }
                            }
                            catch (Exception ex)
                            {
                                Log.Error(ex, "Error in core process exit handler");
                            }
                            finally
                            {
                                // Always notify that core application exited
                                CoreApplicationExited?.Invoke();
                            }
                        }
                    };

                    _monitoredCoreProcess = coreProcess;
                    Log.Information("Successfully monitoring core application process (PID: {ProcessId}) for exit events", coreProcess.Id);
                    return; // Success
                }
                catch (Exception ex)
                {
                    // The found process is disposed and an exit is reported, so callers waiting on
                    // CoreApplicationExited are not left waiting.
                    Log.Error(ex, "Failed to set up core process monitoring");
                    coreProcess.Dispose();
                    CoreApplicationExited?.Invoke();
                }
            }
        }
        else
        {
            Log.Warning("Core application process not found after starting - assuming immediate exit");
            CoreApplicationExited?.Invoke();
        }
    }

    /// <summary>
    /// Searches by process name up to ProcessRetryCount times, waiting ProcessRetryDelay after each
    /// miss. With 5 retries and a 500 ms delay, a process that never appears yields null after
    /// about 2.5 seconds; with a count of 0 no search runs and null is returned at once.
    /// </summary>
    private async Task<Process?> WaitForCoreProcessAsync()
    {
        var retryCount = 0;
        Process? coreProcess = null;

        while (retryCount < _configuration.ProcessRetryCount && coreProcess == null)
        {
            var processes = Process.GetProcessesByName(
                Path.GetFileNameWithoutExtension(AppConstants.CoreAppExecutableName));

            if (processes.Length > 0)
            {
                // When several copies match, the one started most recently is taken as the one
                // just launched; the other Process objects are disposed here, and the kept one
                // becomes the caller's to dispose. Reading StartTime can throw for a process the
                // launcher may not inspect, and that exception leaves this method.
                coreProcess = processes.OrderByDescending(p => p.StartTime).First();
                // Dispose other processes
                foreach (var p in processes)
                {
                    if (p != coreProcess)
                    {
                        p.Dispose();
                    }
                }
            }

            if (coreProcess == null)
            {
                await Task.Delay(_configuration.ProcessRetryDelay);
                retryCount++;
            }
        }

        return coreProcess;
    }

    /// <summary>
    /// Limits update checks to one per 30 minutes on this instance. A call 10 minutes after the
    /// last check returns at once. The time is recorded before the update call, so a check that
    /// throws still suppresses the next one for 30 minutes; errors are logged and the launch goes
    /// on.
    /// </summary>
    private async Task CheckForUpdatesIfNeededAsync(bool isAutostart)
    {
        try
        {
            // Check if we recently performed an update check (in the last 30 minutes)
            var timeSinceLastCheck = DateTime.UtcNow - _lastUpdateCheck;
            if (timeSinceLastCheck < TimeSpan.FromMinutes(30))
            {
                Log.Debug("Update check performed recently ({TimeSinceLastCheck} ago), skipping duplicate check", timeSinceLastCheck);
                return;
            }

            Log.Information("Checking for updates before launching core application...");
            _lastUpdateCheck = DateTime.UtcNow; // Record this check

            await _updateService.CheckAndApplyUpdatesAsync(isAutostart);

            Log.Debug("Update check completed before core app launch");
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Failed to check for updates before launching core app, proceeding with launch");
            // Continue with launch even if update check fails
        }
    }

    /// <summary>
    /// Releases only the tracked Process object, switching off event raising first so its Exited
    /// handler cannot run afterwards; the core process itself keeps running.
    /// </summary>
    public void Dispose()
    {
        lock (_processLock)
        {
            if (_monitoredCoreProcess != null)
            {
                try
                {
                    if (!_monitoredCoreProcess.HasExited)
                    {
                        _monitoredCoreProcess.EnableRaisingEvents = false;
                    }
                    _monitoredCoreProcess.Dispose();
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "Error disposing monitored core process during service disposal");
                }
                _monitoredCoreProcess = null;
            }
        }
    }
}
