using BRIVENO.SimAtlas.Domain.Models;
using BRIVENO.SimAtlas.Domain.Models.Server;

namespace BRIVENO.SimAtlas.Application.Services;

public interface IPackageUsageTrackingService
{
    void RecordPackageUsage(int packageId, SimulatorVersion simulatorVersion);
    PackageUsageCollection GetPackageUsages();
    IEnumerable<PackageUsage> GetPackageUsages(SimulatorVersion simulatorVersion);
    void ClearOldPackageUsages(SimulatorVersion simulatorVersion, int maxPackagesToKeep);
    void ClearAllOldPackageUsages(int maxPackagesToKeep);
    void RecordAreaSceneryUsage(FlightData? flightData, IEnumerable<Area> areas, SimulatorVersion simulatorVersion);
}
