using System.Diagnostics;
using BRIVENO.SimAtlas.Domain.Models;

namespace BRIVENO.SimAtlas.Domain.Events;

public class SimulatorStateChangedEventArgs(SimulatorVersion? simulator, Process? process) : EventArgs
{
    public SimulatorVersion? Simulator { get; } = simulator;
    public Process? Process { get; } = process;
}
