using BRIVENO.SimAtlas.Domain.Models.EdgeFunctions;

namespace BRIVENO.SimAtlas.Application.Services;

public interface IPackageProximityService
{
    Action<LogPackageUsageAirportRequest>? ProximityTriggered { get; set; }
}
