using BRIVENO.SimAtlas.Domain.Models;

namespace BRIVENO.SimAtlas.Domain.Events;

public class SimulatorSecurityEventArgs(string message, string details, SimulatorVersion? version) : EventArgs
{
    public string Message { get; } = message;
    public string Details { get; } = details;
    public SimulatorVersion? Version { get; } = version;
}
