namespace BRIVENO.SimAtlas.Shared;

/// <summary>
/// Messages exchanged over the launcher's and the core app's named pipes.
/// </summary>
public static class PipeMessages
{
    public const string RequestLauncherPath = "RequestLauncherPath";
    public const string WpfDesktopShuttingDown = "WpfDesktopShuttingDown";
    public const string WpfDesktopRestartShutdown = "WpfDesktopRestartShutdown";
    public const string InstantForceShutdown = "InstantForceShutdown";
    public const string OtherInstanceStarted = "OtherInstanceStarted";
}
