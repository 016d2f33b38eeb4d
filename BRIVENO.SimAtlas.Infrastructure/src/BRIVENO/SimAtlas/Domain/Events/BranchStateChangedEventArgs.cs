using BRIVENO.SimAtlas.Domain.Models;
using BRIVENO.SimAtlas.Domain.Models.Server;

namespace BRIVENO.SimAtlas.Domain.Events;

public class BranchStateChangedEventArgs(Branch branch, SimulatorVersion simulatorVersion, BranchStatusResult status, Exception? exception) : EventArgs
{
    public Branch Branch { get; } = branch;
    public SimulatorVersion SimulatorVersion { get; } = simulatorVersion;
    public BranchStatusResult Status { get; } = status;
    public Exception? Exception { get; } = exception;
}
