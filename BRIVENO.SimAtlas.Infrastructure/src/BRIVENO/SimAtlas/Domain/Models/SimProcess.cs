using System.Diagnostics;

namespace BRIVENO.SimAtlas.Domain.Models;

public class SimProcess
{
    public required Process Process { get; set; }
    public SimulatorVersion Version { get; set; }
    public bool IsVerified { get; set; }
}
