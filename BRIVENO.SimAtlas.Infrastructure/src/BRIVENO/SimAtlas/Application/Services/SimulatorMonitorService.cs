using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using BRIVENO.SimAtlas.Application.Services;
using BRIVENO.SimAtlas.Domain.Events;
using BRIVENO.SimAtlas.Domain.Models;

namespace BRIVENO.SimAtlas.Application.Services
{
    /// <summary>
    /// Monitors the state of simulator processes on the system.
    /// </summary>
    public class SimulatorMonitorService : ISimulatorMonitorService, IDisposable
    {
        /// <summary>
        /// Dictionary to store running simulator processes by their process ID.
        /// </summary>
        private readonly Dictionary<int, SimProcess> _runningProcesses = new();
        private readonly Timer _checkTimer;
        private bool _isMonitoring;
        private SimulatorVersion? _runningSimulator;
        private bool _disposed;
        private readonly ISimulatorEnviromentService _envService;


        private readonly HashSet<SimulatorVersion> _simulatorsRunDuringSession = new();

        // FileSystemWatcher for VFSProjection detection
        private readonly Dictionary<string, FileSystemWatcher> _vfsWatchers = new();

        private readonly object _watcherLock = new object();
        private volatile bool _vfsProjectionDetected;

        /// <summary>
        /// Checks if any simulator is currently running.
        /// </summary>
        public bool IsSimulatorRunning
        {
            get
            {
                ThrowIfDisposed();
                return _runningProcesses.Count > 0;
            }
        }

        /// <summary>
        /// Gets the currently running simulator version, if any.
        /// </summary>
        public SimulatorVersion? RunningSimulator
        {
            get
            {
                ThrowIfDisposed();
                return _runningProcesses.Count > 0 ? _runningSimulator : null;
            }
        }

        /// <summary>
        /// Gets a dictionary of running simulator processes.
        /// </summary>
        public Dictionary<SimulatorVersion, SimProcess> RunningSimulators
        {
            get
            {
                ThrowIfDisposed();
                // One entry per edition: of two processes (an old one still exiting and a
                // relaunch), a verified one is preferred.
                return _runningProcesses.Values.GroupBy(p => p.Version)
                    .ToDictionary(g => g.Key, g => g.FirstOrDefault(p => p.IsVerified) ?? g.First());
            }
        }

        /// <summary>
        /// Event raised when a simulator is launched.
        /// </summary>
        public event EventHandler<SimulatorStateChangedEventArgs>? SimulatorLaunched;

        /// <summary>
        /// Event raised when a simulator verification is successful.
        /// </summary>
        public event EventHandler<SimulatorStateChangedEventArgs>? SimulatorVerified;

        /// <summary>
        /// Event raised when a simulator is closed.
        /// </summary>
        public event EventHandler<SimulatorStateChangedEventArgs>? SimulatorClosed;

        /// <summary>
        /// Event raised when a security threat is detected.
        /// </summary>
        public event EventHandler<SimulatorSecurityEventArgs>? SecurityThreatDetected;

        // Windows API constants and imports for process monitoring
        private const uint PROCESS_TERMINATE = 0x0001;

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(uint dwDesiredAccess, bool bInheritHandle, int dwProcessId);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr hObject);

        /// <summary>
        /// Initializes a new instance of the <see cref="SimulatorMonitorService"/> class.
        /// </summary>
        /// <param name="envService">The service for accessing simulator environment details.</param>
        /// <exception cref="ArgumentNullException">Thrown when the environment service is null.</exception>
        /// <remarks>
        /// Creates a timer for process monitoring but does not start it yet.
        /// Use <see cref="StartMonitoring"/> to begin process detection.
        /// </remarks>
        public SimulatorMonitorService(ISimulatorEnviromentService envService)
        {
            _envService = envService ?? throw new ArgumentNullException(nameof(envService));
            _checkTimer = new Timer(CheckProcesses);
            _isMonitoring = false;
        }

        /// <summary>
        /// Begins monitoring for simulator processes.
        /// </summary>
        /// <param name="checkIntervalMs">The interval in milliseconds between process checks.</param>
        /// <remarks>
        /// Does nothing if monitoring is already active. Resets detection of VFSProjection folders.
        /// </remarks>
        public void StartMonitoring(int checkIntervalMs = 2000)
        {
            ThrowIfDisposed();

            if (_isMonitoring)
            {
                return;
            }

            // The detection flag is only set on detection and is cleared only here, so each new
            // monitoring session starts able to verify.
            _vfsProjectionDetected = false;
            _isMonitoring = true;
            // A due time of 0 runs the first check at once instead of after one interval.
            _checkTimer.Change(0, checkIntervalMs);
        }

        /// <summary>
        /// Stops monitoring for simulator processes.
        /// </summary>
        /// <remarks>
        /// Stops the timer, disposes all FileSystemWatchers, clears running process tracking,
        /// and resets state tracking. Safe to call even if monitoring is not active.
        /// Does nothing if already disposed.
        /// </remarks>
        public void StopMonitoring()
        {
            if (!_isMonitoring || _disposed)
            {
                return;
            }

            _isMonitoring = false;
            // Timeout.Infinite stops future callbacks, but a callback already running may still
            // finish.
            _checkTimer.Change(Timeout.Infinite, Timeout.Infinite);

            // Cleanup FileSystemWatchers
            DisposeVFSWatchers();

            // Report all tracked processes as closed
            foreach (var simProcess in _runningProcesses.Values)
            {
                try
                {
                    // Closed events are raised before the tracking is cleared, so handlers still
                    // see each process.
                    SimulatorClosed?.Invoke(this, new SimulatorStateChangedEventArgs(simProcess.Version, simProcess.Process));
                }
                catch (Exception ex)
                {
                    Serilog.Log.Warning(ex, "Error disposing process {ProcessName}", simProcess.Process.ProcessName);
                }
            }
            _runningProcesses.Clear();
            _runningSimulator = null;
        }

        /// <summary>
        /// Checks if a specific simulator version has been running during the current session.
        /// </summary>
        /// <param name="simulatorVersion">The simulator version to check.</param>
        /// <returns>True if the simulator has been running in this session; otherwise, false.</returns>
        public bool SimulatorHasBeenRunning(SimulatorVersion simulatorVersion)
        {
            ThrowIfDisposed();
            return _simulatorsRunDuringSession.Contains(simulatorVersion) ||
                   RunningSimulators.ContainsKey(simulatorVersion);
        }

        /// <summary>
        /// Callback method for the timer that periodically checks for simulator processes.
        /// Monitors both FlightSimulator.exe (MSFS 2020) and FlightSimulator2024.exe (MSFS2024).
        /// </summary>
        /// <param name="state">Timer state object, not used in this implementation.</param>
        /// <remarks>
        /// Process creation/termination detection relies solely on process enumeration.
        /// </remarks>
        private void CheckProcesses(object? state)
        {
            // Timer callbacks already queued can still arrive after Dispose, so they return here.
            if (_disposed)
            {
                return;
            }

            // The folder scan runs only while a simulator is tracked and before this tick's
            // enumeration, so a projection folder already present when a simulator starts is found
            // on the following tick.
            if (_runningProcesses.Count > 0)
            {
                CheckVFSProjectionFolders();
            }

            // Get both MSFS 2020 (FlightSimulator) and MSFS 2024 (FlightSimulator2024) processes
            var processes2020 = Process.GetProcessesByName("FlightSimulator");
            var processes2024 = Process.GetProcessesByName("FlightSimulator2024");
            var allProcesses = processes2020.Concat(processes2024).ToArray();

            try
            {
                var currentPids = allProcesses.Select(p => p.Id).ToHashSet();

                // Check for verified processes that have become invalid
                foreach (var kvp in _runningProcesses.ToList())
                {
                    if (kvp.Value.IsVerified)
                    {
                        try
                        {
                            // A fresh Process instance reads the current module list instead of
                            // one cached on the tracked object. It throws ArgumentException when
                            // the PID no longer exists.
                            using var currentProcess = Process.GetProcessById(kvp.Key);
                            if (ContainsForbiddenModules(currentProcess))
                            {
                                // The killed entry stays tracked until a later tick finds its PID
                                // gone and reports it closed.
                                TerminateSimulatorProcess(kvp.Value, "MOD");
                                SecurityThreatDetected?.Invoke(this,
                                    new SimulatorSecurityEventArgs("Security threat detected", "MOD", kvp.Value.Version));
                            }
                        }
                        catch (ArgumentException)
                        {
                            // Process no longer exists
                            _runningProcesses.Remove(kvp.Key);
                            SimulatorClosed?.Invoke(this, new SimulatorStateChangedEventArgs(kvp.Value.Version, kvp.Value.Process));
                            continue;
                        }
                    }
                    // Unverified entries and verified ones that still exist both reach this check
                    // against this tick's PID snapshot.
                    if (!currentPids.Contains(kvp.Key))
                    {
                        _runningProcesses.Remove(kvp.Key);
                        SimulatorClosed?.Invoke(this, new SimulatorStateChangedEventArgs(kvp.Value.Version, kvp.Value.Process));
                    }
                }

                // Check for new processes
                foreach (var process in allProcesses)
                {
                    if (!_runningProcesses.ContainsKey(process.Id))
                    {
                        try
                        {
                            var version = DetermineSimulatorVersion(process);
                            if (version != null)
                            {
                                var simProcess = new SimProcess
                                {
                                    Process = process,
                                    Version = version.Value,
                                    IsVerified = false
                                };

                                // TryAdd cannot collide here because ContainsKey was checked just
                                // above.
                                _runningProcesses.TryAdd(process.Id, simProcess);

                                // This holds the most recently launched edition; it is reported
                                // only while a simulator is tracked.
                                _runningSimulator = version;
                                _simulatorsRunDuringSession.Add(version.Value);

                                // First simulator started - setup FileSystemWatchers for VFSProjection detection
                                if (_runningProcesses.Count == 1)
                                {
                                    // A count of one means this is the first tracked simulator.
                                    // SetupVFSWatchers also returns early when watchers already
                                    // exist. The watchers stay up until StopMonitoring or Dispose.
                                    SetupVFSWatchers();
                                }

                                SimulatorLaunched?.Invoke(this, new SimulatorStateChangedEventArgs(version.Value, process));

                                // Skip verification if VFSProjection was detected before process creation
                                if (_vfsProjectionDetected)
                                {
                                    Serilog.Log.Error("Cannot verify process - VFSProjection folder detected");
                                    return;
                                }

                                // Modules may not be loaded yet this early, so a failed check is
                                // retried on every later tick while the entry stays unverified.
                                if (VerifyProcess(process, version.Value))
                                {
                                    simProcess.IsVerified = true;
                                    SimulatorVerified?.Invoke(this, new SimulatorStateChangedEventArgs(version.Value, process));
                                }

                                process.EnableRaisingEvents = true;
                                // The TryGetValue guard keeps a process already removed by the
                                // enumeration pass from being reported closed a second time.
                                process.Exited += (sender, e) =>
                                {
                                    if (_runningProcesses.TryGetValue(process.Id, out var processInfo))
                                    {
                                        _runningProcesses.Remove(process.Id);
                                        SimulatorClosed?.Invoke(this, new SimulatorStateChangedEventArgs(version.Value, process));
                                    }
                                };
                            }
                        }
                        catch (Exception)
                        {
                            // A failure here leaves the process untracked, so the finally block
                            // disposes it and the next tick tries again if it is still running.
                            continue;
                        }
                    }
                    else
                    {
                        var simProcess = _runningProcesses[process.Id];
                        if (!simProcess.IsVerified)
                        {
                            // Re-check VFSProjection before each verification attempt
                            if (_vfsProjectionDetected)
                            {
                                Serilog.Log.Error("Cannot verify process - VFSProjection folder detected");
                                return;
                            }

                            try
                            {
                                if (VerifyProcess(process, simProcess.Version))
                                {
                                    simProcess.IsVerified = true;
                                    SimulatorVerified?.Invoke(this, new SimulatorStateChangedEventArgs(simProcess.Version, process));
                                }
                            }
                            catch (Exception) { }
                        }
                    }
                }
            }
            finally
            {
                foreach (var process in allProcesses)
                {
                    try
                    {
                        // Tracked entries keep their Process object inside SimProcess, so only
                        // untracked instances are disposed here.
                        if (!_runningProcesses.ContainsKey(process.Id))
                        {
                            process.Dispose();
                        }
                    }
                    catch (Exception ex)
                    {
                        Serilog.Log.Warning(ex, "Error disposing process {ProcessName}", process.ProcessName);
                    }
                }
            }
        }

        /// <summary>
        /// Determines the version of a simulator by checking its process name.
        /// </summary>
        /// <param name="process">The process to check.</param>
        /// <returns>The simulator version as MSFS2020 or MSFS2024, or null if it's another application.</returns>
        private SimulatorVersion? DetermineSimulatorVersion(Process process)
        {
            string processName = process.ProcessName;

            // These names match the ones passed to GetProcessesByName, so only those two processes
            // reach this check.
            if (processName.Equals("FlightSimulator"))
            {
                return SimulatorVersion.MSFS2020;
            }
            else if (processName.Equals("FlightSimulator2024"))
            {
                return SimulatorVersion.MSFS2024;
            }

            return null;
        }

        /// <summary>
        /// Verifies the integrity of a simulator process by checking for modified or missing modules.
        /// </summary>
        /// <param name="process">The process to verify.</param>
        /// <param name="simulatorVersion">The simulator version to verify against.</param>
        /// <returns>True if the process verification succeeds; otherwise, false.</returns>
        private bool VerifyProcess(Process process, SimulatorVersion simulatorVersion)
        {
            try
            {
                if (ContainsForbiddenModules(process))
                {
                    Serilog.Log.Debug("Cannot auth process {ProcessName}", process.ProcessName);
                    return false;
                }

                // A process this service lacks PROCESS_TERMINATE rights for never verifies,
                // because it could not be ended later.
                if (!CanTerminateProcess(process))
                {
                    Serilog.Log.Debug("Cannot terminate process {ProcessName}", process.ProcessName);
                    return false;
                }

                HashSet<string> requiredModules = MSFSModules.GetModulesForVersion(simulatorVersion);

                HashSet<string> loadedModules = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (ProcessModule module in process.Modules)
                {
                    // Only file names are kept, compared case-insensitively, so the install folder
                    // of the simulator does not affect the match.
                    loadedModules.Add(Path.GetFileName(module.FileName) ?? string.Empty);
                }

                List<string> missingModules = requiredModules.Except(loadedModules, StringComparer.OrdinalIgnoreCase).ToList();

                // Worked example: 10 required modules with 3 missing gives (10 - 3) / 10 * 100 =
                // 70, which passes the 30 threshold. An empty required set gives 0/0, which is
                // NaN, and NaN >= 30 is false, so verification fails.
                double matchPercentage = (double)(requiredModules.Count - missingModules.Count) / requiredModules.Count * 100;
                switch (simulatorVersion)
                {
                    case SimulatorVersion.MSFS2020:
                        return matchPercentage >= 30.0;

                    case SimulatorVersion.MSFS2024:
                        return matchPercentage >= 30.0;

                    default:
                        // This throw is caught below, so an unknown version makes verification
                        // return false.
                        throw new Exception($"Unknown simulator version: {simulatorVersion}");
                }
            }
            catch (Exception)
            {
            }
            return false;
        }

        /// <summary>
        /// Checks whether a process contains any blacklisted modules.
        /// </summary>
        /// <param name="process">The process to check.</param>
        /// <returns>True if the process contains forbidden modules or cannot be checked; otherwise, false.</returns>
        /// <remarks>
        /// Returns true by default if it's impossible to check the modules.
        /// </remarks>
        private static bool ContainsForbiddenModules(Process process)
        {
            try
            {
                // Reading Modules throws when access is denied or the process has exited, and the
                // catch below then reports the process as forbidden.
                foreach (ProcessModule module in process.Modules)
                {
                    if (MSFSModules.BlacklistedModules.Contains(module.ModuleName, StringComparer.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
                return false;
            }
            catch (Exception)
            {
                // if we cant check the modules, just go back
                return true;
            }
        }

        /// <summary>
        /// Checks whether the application has sufficient rights to terminate a process.
        /// </summary>
        /// <param name="process">The process to check.</param>
        /// <returns>True if the process can be terminated; otherwise, false.</returns>
        private static bool CanTerminateProcess(Process process)
        {
            try
            {
                // The handle is only a rights probe and is closed at once. A zero handle means
                // access was refused or the process is gone.
                IntPtr processHandle = OpenProcess(PROCESS_TERMINATE, false, process.Id);
                if (processHandle != IntPtr.Zero)
                {
                    CloseHandle(processHandle);
                    return true;
                }
            }
            catch
            {
                // If we can't open with PROCESS_TERMINATE, we don't have permissions
            }

            return false;
        }

        /// <summary>
        /// Gets all UserCfg directories from existing installations.
        /// </summary>
        /// <returns>List of unique UserCfg directory paths.</returns>
        private List<string> GetAllUserCfgDirectories()
        {
            var directories = new List<string>();

            var allCombinations = new[]
            {
                (SimulatorVersion.MSFS2020, SimulatorPublishPlatfrom.MicrosoftStore),
                (SimulatorVersion.MSFS2020, SimulatorPublishPlatfrom.Steam),
                (SimulatorVersion.MSFS2024, SimulatorPublishPlatfrom.MicrosoftStore),
                (SimulatorVersion.MSFS2024, SimulatorPublishPlatfrom.Steam)
            };

            foreach (var (version, platform) in allCombinations)
            {
                try
                {
                    var dir = _envService.GetUserCfgDirectory(version, platform);
                    // Different pairs can resolve to the same folder, so duplicates are dropped to
                    // avoid two watchers on one path.
                    if (!directories.Contains(dir))
                        directories.Add(dir);
                }
                catch (DirectoryNotFoundException)
                {
                    // Expected when the UserCfg directory doesn't exist
                }
                catch (Exception ex)
                {
                    Serilog.Log.Warning(ex, "Error getting UserCfg directory for {Version} {Platform}", version, platform);
                }
            }

            return directories;
        }

        /// <summary>
        /// Sets up FileSystemWatchers for all UserCfg directories from existing installations.
        /// </summary>
        private void SetupVFSWatchers()
        {
            lock (_watcherLock)
            {
                // Watchers are created once per session, and repeat calls are ignored until
                // DisposeVFSWatchers empties the map.
                if (_vfsWatchers.Count > 0)
                {
                    return;
                }

                var directories = GetAllUserCfgDirectories();

                foreach (var containerPath in directories)
                {
                    try
                    {
                        // A folder that does not exist gets no watcher. The periodic scan in
                        // CheckVFSProjectionFolders still checks that path on each tick.
                        if (!Directory.Exists(containerPath))
                        {
                            Serilog.Log.Warning("UserCfg directory does not exist: {Directory}", containerPath);
                            continue;
                        }

                        // Directory-only watcher - only detects DirectoryName changes
                        var watcher = new FileSystemWatcher(containerPath)
                        {
                            NotifyFilter = NotifyFilters.DirectoryName,
                            Filter = "VFSProjection",
                            EnableRaisingEvents = true
                        };
                        // Created fires on a thread-pool thread, so it can run at the same time as
                        // the timer callback.
                        watcher.Created += OnVFSProjectionCreated;

                        _vfsWatchers[containerPath] = watcher;
                    }
                    catch (Exception ex)
                    {
                        Serilog.Log.Error(ex, "Failed to set up VFSProjection watcher for {Directory}", containerPath);
                    }
                }
            }
        }

        /// <summary>
        /// Disposes all FileSystemWatchers.
        /// </summary>
        private void DisposeVFSWatchers()
        {
            lock (_watcherLock)
            {
                foreach (var watcher in _vfsWatchers.Values)
                {
                    try
                    {
                        watcher.Created -= OnVFSProjectionCreated;
                        watcher.Dispose();
                    }
                    catch (Exception ex)
                    {
                        Serilog.Log.Warning(ex, "Error disposing VFSProjection watcher");
                    }
                }

                _vfsWatchers.Clear();
                Serilog.Log.Debug("VFSProjection watchers disposed");
            }
        }

        /// <summary>
        /// Event handler for when a VFSProjection folder is created.
        /// </summary>
        private void OnVFSProjectionCreated(object sender, FileSystemEventArgs e)
        {
            HandleVFSProjectionDetected(e.FullPath);
        }

        /// <summary>
        /// Checks for VFSProjection folders via filesystem scanning.
        /// This is a fallback detection method for cases where FileSystemWatcher doesn't detect the folder creation.
        /// </summary>
        private void CheckVFSProjectionFolders()
        {
            var paths = GetAllUserCfgDirectories();

            foreach (var containerPath in paths)
            {
                try
                {
                    var vfsPath = Path.Combine(containerPath, "VFSProjection");
                    if (Directory.Exists(vfsPath))
                    {
                        Serilog.Log.Warning("VFSProjection folder detected via periodic check: {Path}", vfsPath);
                        HandleVFSProjectionDetected(vfsPath);
                        // One hit is enough because handling it ends every tracked simulator.
                        return;
                    }
                }
                catch (Exception ex)
                {
                    Serilog.Log.Warning(ex, "Error checking for VFSProjection in {Directory}", containerPath);
                }
            }
        }

        /// <summary>
        /// Terminates a single simulator process.
        /// </summary>
        private void TerminateSimulatorProcess(SimProcess simProcess , string reason)
        {
            try
            {
                Serilog.Log.Debug("Terminating simulator process due to: {Reason}. Process: {ProcessName} (PID: {ProcessId})",
                    reason, simProcess.Process.ProcessName, simProcess.Process.Id);

                // Kill returns without waiting for the exit. On a process that has already exited
                // it throws, and the catch below logs it.
                simProcess.Process.Kill();
            }
            catch (Exception ex)
            {
                Serilog.Log.Warning(ex, "Failed to terminate simulator process");
            }
        }

        /// <summary>
        /// Terminates all tracked simulator processes.
        /// </summary>
        private void TerminateAllSimulatorProcesses(string reason)
        {
            // A copy is taken so that Exited handlers removing entries during the kills do not
            // change the collection being looped over.
            var processes = _runningProcesses.Values.ToList();

            foreach (var simProcess in processes)
            {
                TerminateSimulatorProcess(simProcess, reason);
            }
        }

        /// <summary>
        /// Handles the detection of VFSProjection folder from any source (FileSystemWatcher or filesystem scan).
        /// Terminates processes and raises <see cref="SecurityThreatDetected"/>.
        /// </summary>
        private void HandleVFSProjectionDetected(string detectedPath)
        {
            try
            {
                // The flag is set before the kills so the timer stops verifying processes right
                // away. It stays set until StartMonitoring runs again.
                _vfsProjectionDetected = true;
                TerminateAllSimulatorProcesses("VFS-F");

                // The reported edition is the last one launched and is null when nothing has
                // launched.
                SecurityThreatDetected?.Invoke(this, new SimulatorSecurityEventArgs("Security threat detected", detectedPath, _runningSimulator));
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Error handling security threat");
            }
        }

        /// <summary>
        /// Disposes resources used by the service.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Disposes resources used by the service.
        /// </summary>
        /// <param name="disposing">True if disposing managed resources, false otherwise.</param>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed && disposing)
            {
                // Dispose FileSystemWatchers first
                DisposeVFSWatchers();

                // StopMonitoring disposes the watchers again, which does nothing on the emptied
                // map.
                StopMonitoring();
                _checkTimer?.Dispose();
                // The flag is set last because StopMonitoring returns early once _disposed is
                // true.
                _disposed = true;
            }
        }

        private void ThrowIfDisposed()
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(nameof(SimulatorMonitorService));
            }
        }
    }
}
