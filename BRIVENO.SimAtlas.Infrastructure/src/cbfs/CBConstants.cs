/*
 * Fixed values for the cbfs code: a runtime license string, a GUID string, driver service state
 * codes and one error code.
 */
namespace BRIVENO.SimAtlas.Infrastructure.cbfs;

internal static class CBConstants
{
    public static String RuntimeLicense
    {
        get => "<CBFS_RUNTIME_LICENSE>";
    }

    /// <summary>
    /// A static field that is neither const nor readonly, so any code in the assembly can reassign
    /// it.
    /// </summary>
    public static String Guid = "{713CC6CE-B3E2-4fd9-838D-E28F558F6866}";

    // Driver service states, as GetDriverStatus reports them.
    public const int CBFS_DRIVER_NOT_INSTALLED = 0;
    public const int CBFS_DRIVER_STOPPED = 1;
    public const int CBFS_DRIVER_START_PENDING = 2;
    public const int CBFS_DRIVER_STOP_PENDING = 3;
    public const int CBFS_DRIVER_RUNNING = 4;
    public const int CBFS_DRIVER_CONTINUE_PENDING = 5;
    public const int CBFS_DRIVER_PAUSE_PENDING = 6;
    public const int CBFS_DRIVER_PAUSED = 7;

    /// <summary>
    /// Shares the value 2 with CBFS_DRIVER_START_PENDING, so compare it only against error codes,
    /// never driver states.
    /// </summary>
    public const int ERROR_FILE_NOT_FOUND = 2;
}
