using BRIVENO.SimAtlas.Domain.Models;

namespace BRIVENO.SimAtlas.Application.Services;

/// <summary>
/// Live data from the simulator the app is connected to.
/// </summary>
public interface ISimulatorDataService
{
    FlightData FlightData { get; }
    Action<SimulatorVersion?>? ConnectionChanged { get; set; }
    SimulatorVersion? ConnectedSimulator { get; }
    string CurrentAircraft { get; }

    /// <summary>
    /// True while the user flies in a 3D view and is not slewing.
    /// </summary>
    bool ValidFlight { get; }
}
