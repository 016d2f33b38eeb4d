using System.Diagnostics;
using BRIVENO.SimAtlas.Domain.Models;

namespace BRIVENO.SimAtlas.Domain.Events;

public class SimulatorStateChangedEventArgs(SimulatorVersion version, Process process) : EventArgs
{
    public SimulatorVersion Version { get; } = version;
    public Process Process { get; } = process;
}
