// Stand-in for the CBFS Connect driver library, which can't be had here. The driver's install state
// is kept in memory for the life of the process; no kernel driver is involved.
namespace callback.CBFSConnect;

public partial class CBFS
{
    private const int NotInstalled = 0;
    private const int Running = 4;
    /// <summary>
    /// The installed module is this stand-in, so its version is this assembly's, packed as four
    /// 16-bit parts.
    /// </summary>
    private static readonly long StandInModuleVersion = PackVersion(typeof(CBFS).Assembly.GetName().Version ?? new Version(1, 0));

    private static long PackVersion(Version v) =>
        ((long)v.Major << 48) | ((long)Math.Max(v.Minor, 0) << 32) | ((long)Math.Max(v.Build, 0) << 16) | (long)Math.Max(v.Revision, 0);

    private static readonly object DriverLock = new();
    private static readonly Dictionary<string, long> InstalledDrivers = new(StringComparer.OrdinalIgnoreCase);

    public string RuntimeLicense { get; set; } = string.Empty;

    public int GetDriverStatus(string productGuid, int module)
    {
        lock (DriverLock)
        {
            return InstalledDrivers.ContainsKey(productGuid) ? Running : NotInstalled;
        }
    }

    public long GetModuleVersion(string productGuid, int module)
    {
        lock (DriverLock)
        {
            return InstalledDrivers.TryGetValue(productGuid, out var version) ? version : 0;
        }
    }

    /// <summary>
    /// Returns the reboot flag, which is 0: nothing here needs a reboot.
    /// </summary>
    public int Install(string cabFileName, string productGuid, string? pathToInstall, int modulesToInstall, int flags)
    {
        if (!File.Exists(cabFileName))
        {
            throw new CBFSConnectException(2, $"The driver package '{cabFileName}' was not found.");
        }
        lock (DriverLock)
        {
            InstalledDrivers[productGuid] = StandInModuleVersion;
        }
        return 0;
    }

    public int Uninstall(string cabFileName, string productGuid, string? installedPath, int flags)
    {
        lock (DriverLock)
        {
            InstalledDrivers.Remove(productGuid);
        }
        return 0;
    }
}
