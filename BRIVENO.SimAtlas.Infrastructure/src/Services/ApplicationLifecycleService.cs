using BRIVENO.SimAtlas.Application.Services;
using BRIVENO.SimAtlas.Infrastructure.supabase;
using Microsoft.Extensions.Logging;

namespace BRIVENO.SimAtlas.Infrastructure.Services;

/// <summary>
/// Application lifecycle service implementation that coordinates application cleanup, logout, and shutdown
/// Manages the complete application lifecycle to ensure proper resource cleanup and state management
/// </summary>
public class ApplicationLifecycleService : IApplicationLifecycleService
{
    private readonly ISupabaseService _supabaseService;
    private readonly IVirtualFileSystemService _virtualFileSystemService;
    private readonly IDownloadManager _downloadManager;
    private readonly ILocalCacheService _localCacheService;
    private readonly IProgressReportingService _progressReportingService;
    private readonly IBranchLifecycleService _branchLifecycleService;
    private readonly ILogger<ApplicationLifecycleService> _logger;
    private readonly object _stateLock = new object();
    
    private ApplicationLifecycleState _currentState;
    private bool _isRestarting = false;

    /// <summary>
    /// Gets the current application lifecycle state
    /// </summary>
    public ApplicationLifecycleState CurrentState
    {
        get
        {
            lock (_stateLock)
            {
                return _currentState;
            }
        }
    }

    /// <summary>
    /// Gets whether the application is currently restarting
    /// </summary>
    public bool IsRestarting
    {
        get
        {
            lock (_stateLock)
            {
                return _isRestarting;
            }
        }
    }

    /// <summary>
    /// Event that fires when application lifecycle state changes
    /// </summary>
    public event EventHandler<ApplicationLifecycleEventArgs>? LifecycleStateChanged;

    /// <summary>
    /// Initializes a new instance of the ApplicationLifecycleService class
    /// </summary>
    /// <param name="supabaseService">Supabase authentication service</param>
    /// <param name="logger">Logger instance</param>
    /// <param name="virtualFileSystemService">Virtual file system service</param>
    /// <param name="downloadManager">Download manager service</param>
    /// <param name="localCacheService">Local cache service</param>
    /// <param name="progressReportingService">Progress reporting service</param>
    /// <param name="branchLifecycleService">Branch lifecycle service for performance management</param>
    public ApplicationLifecycleService(
        ISupabaseService supabaseService,
        ILogger<ApplicationLifecycleService> logger,
        IVirtualFileSystemService virtualFileSystemService,
        IDownloadManager downloadManager,
        ILocalCacheService localCacheService,
        IProgressReportingService progressReportingService,
        IBranchLifecycleService branchLifecycleService)
    {
        _supabaseService = supabaseService ?? throw new ArgumentNullException(nameof(supabaseService));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _virtualFileSystemService = virtualFileSystemService ?? throw new ArgumentNullException(nameof(virtualFileSystemService));
        _downloadManager = downloadManager ?? throw new ArgumentNullException(nameof(downloadManager));
        _localCacheService = localCacheService ?? throw new ArgumentNullException(nameof(localCacheService));
        _progressReportingService = progressReportingService ?? throw new ArgumentNullException(nameof(progressReportingService));
        _branchLifecycleService = branchLifecycleService ?? throw new ArgumentNullException(nameof(branchLifecycleService));
    }

    /// <summary>
    /// Performs comprehensive logout including resource cleanup
    /// Ensures proper sequence: cleanup -> logout -> state reset
    /// </summary>
    public async Task LogoutAsync()
    {
        // The state is set before the try, so listeners see LoggingOut even if cleanup fails at
        // once, and CleanupResourcesAsync reads it to keep from switching to Cleanup.
        UpdateState(ApplicationLifecycleState.LoggingOut, "Starting comprehensive logout");

        try
        {
            _logger.LogInformation("Starting comprehensive logout process");

            // Step 1: Clean up application resources first
            await CleanupResourcesAsync();

            // Step 2: Perform actual logout through authentication service
            await _supabaseService.LogoutAsync();

            // Step 3: Update final state
            UpdateState(ApplicationLifecycleState.Logout, "Logout completed successfully");

            _logger.LogInformation("Comprehensive logout completed successfully");
        }
        catch (Exception ex)
        {
            // Any failure from cleanup or the Supabase logout ends here and is not rethrown, so
            // callers always see the method complete and the state always ends as Logout.
            _logger.LogError(ex, "Error occurred during comprehensive logout");
            UpdateState(ApplicationLifecycleState.Logout, "Logout completed with errors", ex);
            
            // Don't rethrow - we want to complete the logout process even if there are errors
            // The user has already requested logout, so we should honor that request
        }
    }

    /// <summary>
    /// Performs application shutdown with proper cleanup
    /// </summary>
    public async Task ShutdownAsync()
    {
        // Setting Shutdown first makes the nested LogoutAsync move the state to LoggingOut and
        // then Logout, so listeners get Shutdown, LoggingOut, Logout in that order.
        UpdateState(ApplicationLifecycleState.Shutdown, "Starting application shutdown");

        try
        {
            _logger.LogInformation("Starting application shutdown process");

            // Cleanup resources
            _localCacheService.ClearTempFiles();

            // LogoutAsync never throws, so this call cannot reach the catch below; only
            // ClearTempFiles can.
            await LogoutAsync();

            // The state is already Logout after LogoutAsync, so UpdateState sees no change and
            // raises no event or log line here.
            UpdateState(ApplicationLifecycleState.Logout, "Shutdown completed successfully");
            
            _logger.LogInformation("Application shutdown completed successfully");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error occurred during application shutdown");
            UpdateState(ApplicationLifecycleState.Logout, "Shutdown completed with errors", ex);
        }
    }

    /// <summary>
    /// Flags the application for restart so the launcher can restart it after shutdown
    /// </summary>
    public async Task RestartAsync()
    {
        try
        {
            _logger.LogInformation("Starting application restart process");
            
            // Set restart flag FIRST to prevent normal app ready processes from starting
            lock (_stateLock)
            {
                // Only the flag changes here; the lifecycle state stays as it was and no
                // LifecycleStateChanged event is raised for a restart.
                _isRestarting = true;
            }

            _logger.LogInformation("Restart flag set - application will now shutdown and be restarted by Launcher");
            
            // The actual restart will be handled by the launcher
            await System.Threading.Tasks.Task.CompletedTask;
        }
        catch (Exception ex)
        {
            // Only logging above can throw, in which case the flag is cleared again so a failed
            // request leaves no pending restart.
            _logger.LogError(ex, "Error occurred during application restart");
            
            // Reset restart flag if restart preparation failed
            lock (_stateLock)
            {
                _isRestarting = false;
            }
            throw;
        }
    }

    /// <summary>
    /// Cleans up application resources including preloads and downloads
    /// </summary>
    public async Task CleanupResourcesAsync()
    {
        // Store original state to avoid conflicts
        var originalState = _currentState;
        
        // Only update state to Cleanup if we're not in logout or shutdown processes
        if (originalState != ApplicationLifecycleState.LoggingOut && originalState != ApplicationLifecycleState.Shutdown)
        {
            // A nested call from logout keeps the outer LoggingOut or Shutdown state, so the
            // enclosing flow decides the final state.
            UpdateState(ApplicationLifecycleState.Cleanup, "Starting resource cleanup");
        }

        try
        {
            _logger.LogInformation("Starting application resource cleanup");

            // Stop progress reporting service
            if (_progressReportingService != null)
            {
                // This step only logs; the service itself is disposed elsewhere, so nothing here
                // is stopped.
                try
                {
                    // Progress reporting service will be disposed by DI container
                    // but we can log its availability for cleanup awareness
                    _logger.LogDebug("Stopping progress reporting service");
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to stop progress reporting service");
                }
            }

            // Cancel branch preload operations
            if (_branchLifecycleService != null)
            {
                try
                {
                    _logger.LogDebug("Cancelling preload downloads");
                    // Preloads are cancelled before downloads so that no preload can start a new
                    // download after CancelAllDownloadsAsync has run.
                    _branchLifecycleService.CancelPreload();
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to cancel preload downloads");
                }
            }

            // Cancel all downloads
            if (_downloadManager != null)
            {
                // Each step has its own catch, so a failure in one is logged as a warning and the
                // later steps still run.
                try
                {
                    _logger.LogDebug("Cancelling all downloads");
                    await _downloadManager.CancelAllDownloadsAsync();
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to cancel download operations");
                }
            }

            // Clear local cache
            if (_localCacheService != null)
            {
                try
                {
                    // Only the temporary files are removed; the cached package files stay.
                    _logger.LogDebug("Clearing local cache");
                    _localCacheService.ClearTempFiles();
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to clear local cache");
                }
            }

            // Additional cleanup tasks
            try
            {
                // Force garbage collection to help release resources
                GC.Collect();
                // The second collection reclaims objects that were only kept alive until their
                // finalizers ran.
                GC.WaitForPendingFinalizers();
                GC.Collect();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to perform garbage collection");
            }

            // Back to the state it started from, unless logout or shutdown decides the final state
            if (originalState != ApplicationLifecycleState.LoggingOut && originalState != ApplicationLifecycleState.Shutdown)
            {
                UpdateState(originalState, "Resource cleanup completed successfully");
            }

            _logger.LogInformation("Application resource cleanup completed successfully");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error occurred during resource cleanup");
            
            // Back to the state it started from, unless logout or shutdown decides the final state
            if (originalState != ApplicationLifecycleState.LoggingOut && originalState != ApplicationLifecycleState.Shutdown)
            {
                UpdateState(originalState, "Resource cleanup completed with errors", ex);
            }
            
            // Unlike LogoutAsync, this rethrows, so a direct caller must handle the failure while
            // LogoutAsync swallows it.
            throw;
        }
    }

    /// <summary>
    /// Updates the current lifecycle state and notifies listeners
    /// </summary>
    /// <param name="newState">The new lifecycle state</param>
    /// <param name="message">Optional status message</param>
    /// <param name="error">Optional error information</param>
    private void UpdateState(ApplicationLifecycleState newState, string? message = null, Exception? error = null)
    {
        // The old value is read and replaced under one lock so two concurrent updates cannot both
        // report the same old state.
        ApplicationLifecycleState oldState;
        
        lock (_stateLock)
        {
            oldState = _currentState;
            _currentState = newState;
        }

        // Only notify if state actually changed
        if (oldState != newState)
        {
            // Logging and the event run outside the lock, so a handler that reads CurrentState or
            // calls back in cannot deadlock.
            _logger.LogInformation(
                "Application lifecycle state changed from {OldState} to {NewState}: {Message}",
                oldState, newState, message);

            try
            {
                LifecycleStateChanged?.Invoke(this, new ApplicationLifecycleEventArgs(newState, message, error));
            }
            catch (Exception ex)
            {
                // A throwing handler must not break logout or shutdown, so the error is logged and
                // the state change still stands.
                _logger.LogError(ex, "Error occurred while notifying lifecycle state change listeners");
            }
        }
    }
}
