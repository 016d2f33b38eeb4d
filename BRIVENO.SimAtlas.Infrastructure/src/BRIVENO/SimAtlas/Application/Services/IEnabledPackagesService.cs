using BRIVENO.SimAtlas.Domain.Models;

namespace BRIVENO.SimAtlas.Application.Services;

/// <summary>
/// The saved branch choices per simulator, restored when the catalogue loads.
/// </summary>
public interface IEnabledPackagesService
{
    IReadOnlyDictionary<SimulatorVersion, List<EnabledPackageEntry>> EnabledPackages { get; }
    void Load();
    IEnumerable<EnabledPackageEntry> GetEnabledPackages(SimulatorVersion simulatorVersion);
    void EnablePackage(EnabledPackageEntry package, SimulatorVersion simulatorVersion);
    void DisablePackage(EnabledPackageEntry package, SimulatorVersion simulatorVersion);
}
