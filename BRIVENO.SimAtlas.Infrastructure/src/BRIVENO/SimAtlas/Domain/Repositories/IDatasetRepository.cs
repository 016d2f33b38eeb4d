using BRIVENO.SimAtlas.Domain.Models;
using BRIVENO.SimAtlas.Domain.Models.Server;

namespace BRIVENO.SimAtlas.Domain.Repositories;

public interface IDatasetRepository
{
    List<Package> Packages { get; set; }
    List<Airport> Airports { get; set; }
    List<Developer> Developers { get; set; }
    List<Area> Areas { get; set; }
    Func<Task>? DatasetUpdated { get; set; }
    event Action<string>? LoadingProgressChanged;
    Dictionary<Branch, ReleaseMeta> ReleaseMetas { get; }

    Task UpdateDatasets();
    List<Package> PackagesBySimulator(SimulatorVersion version);
    List<Airport> AirportsBySimulator(SimulatorVersion version);
    List<Area> AreasBySimulator(SimulatorVersion version);
    Task<ReleaseMeta> GetReleaseMeta(Branch branch);
    Task ClearConfigCacheAsync();
}
