using BRIVENO.SimAtlas.Domain.Events;
using BRIVENO.SimAtlas.Domain.Models;

namespace BRIVENO.SimAtlas.Application.Services;

public interface ISimulatorMonitorService
{
    bool IsSimulatorRunning { get; }
    SimulatorVersion? RunningSimulator { get; }
    Dictionary<SimulatorVersion, SimProcess> RunningSimulators { get; }

    event EventHandler<SimulatorStateChangedEventArgs>? SimulatorLaunched;
    event EventHandler<SimulatorStateChangedEventArgs>? SimulatorVerified;
    event EventHandler<SimulatorStateChangedEventArgs>? SimulatorClosed;
    event EventHandler<SimulatorSecurityEventArgs>? SecurityThreatDetected;

    void StartMonitoring(int checkIntervalMs = 2000);
    void StopMonitoring();
    bool SimulatorHasBeenRunning(SimulatorVersion simulatorVersion);
}
