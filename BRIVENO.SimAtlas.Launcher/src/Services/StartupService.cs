using BRIVENO.SimAtlas.Launcher.Configuration;
using BRIVENO.SimAtlas.Shared;
using Serilog;

namespace BRIVENO.SimAtlas.Launcher.Services;

/// <summary>
/// Single-instance check: the first launcher holds a named mutex for its whole life and releases
/// it on Dispose.
/// </summary>
public class StartupService : IStartupService
{
    /// <summary>
    /// Passed to the instance restarted as administrator, which waits for the old instance to exit
    /// and release the mutex instead of handing over to it.
    /// </summary>
    public const string ElevatedRestartArgument = "--elevated-restart";

    private readonly LauncherConfiguration _configuration;
    private Mutex? _instanceMutex;
    private bool _ownsMutex;

    public StartupService(LauncherConfiguration configuration)
    {
        _configuration = configuration;
    }

    public Task<bool> InitializeAsync(string[] args)
    {
        _instanceMutex = new Mutex(true, AppConstants.LauncherMutex, out _ownsMutex);
        if (!_ownsMutex && args.Contains(ElevatedRestartArgument))
        {
            try
            {
                _ownsMutex = _instanceMutex.WaitOne(TimeSpan.FromSeconds(10));
            }
            catch (AbandonedMutexException)
            {
                _ownsMutex = true;
            }
        }
        Log.Information("Single instance check: first instance = {IsFirst}", _ownsMutex);
        return Task.FromResult(_ownsMutex);
    }

    public void Dispose()
    {
        if (_ownsMutex)
        {
            _instanceMutex?.ReleaseMutex();
            _ownsMutex = false;
        }
        _instanceMutex?.Dispose();
        _instanceMutex = null;
    }
}
