namespace BRIVENO.SimAtlas.Launcher.Configuration;

/// <summary>
/// Timings of the launcher's retries and waits, in milliseconds.
/// </summary>
public class LauncherConfiguration
{
    /// <summary>
    /// Pause before and between attempts to notify the running launcher.
    /// </summary>
    public int PipeRetryDelay { get; set; } = 500;

    public int NotificationRetryCount { get; set; } = 3;

    /// <summary>
    /// How often the simulator monitor checks the process list.
    /// </summary>
    public int SimulatorMonitoringInterval { get; set; } = 2000;

    /// <summary>
    /// Pause between polls while autostart waits for the simulator.
    /// </summary>
    public int SimulatorWaitDelay { get; set; } = 1000;

    /// <summary>
    /// Lookups for the started core process; 10 at 500 ms give about 5 s.
    /// </summary>
    public int ProcessRetryCount { get; set; } = 10;

    public int ProcessRetryDelay { get; set; } = 500;
}
