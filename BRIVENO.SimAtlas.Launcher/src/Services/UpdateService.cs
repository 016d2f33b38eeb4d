using Serilog;
using Velopack;

namespace BRIVENO.SimAtlas.Launcher.Services;

/// <summary>
/// Checks the update feed, downloads a newer release and restarts into it. A launcher not
/// installed through Velopack (for example one run from a build folder) does nothing.
/// </summary>
public class UpdateService : IUpdateService
{
    /// <summary>
    /// Placeholder for the release feed's address, which this repository does not hold.
    /// </summary>
    private const string UpdateFeedUrl = "<UPDATE_FEED_URL>";

    public async Task CheckAndApplyUpdatesAsync(bool isAutostart)
    {
        try
        {
            var manager = new UpdateManager(UpdateFeedUrl);
            if (!manager.IsInstalled)
            {
                Log.Information("Launcher is not installed through Velopack - skipping update check");
                return;
            }

            var update = await manager.CheckForUpdatesAsync();
            if (update == null)
            {
                Log.Information("Launcher is up to date ({Version})", manager.CurrentVersion);
                return;
            }

            Log.Information("Downloading update {Version}", update.TargetFullRelease.Version);
            await manager.DownloadUpdatesAsync(update);
            // The restarted launcher keeps autostart mode, so it still waits for the simulator.
            manager.ApplyUpdatesAndRestart(update.TargetFullRelease, isAutostart ? ["--autostart"] : []);
        }
        catch (Exception ex)
        {
            // As before a core app launch: an unreachable feed (offline, the placeholder address)
            // doesn't stop the launcher.
            Log.Warning(ex, "Update check failed - continuing without update");
        }
    }
}
