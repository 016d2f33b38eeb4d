using BRIVENO.SimAtlas.Domain.Models;
using BRIVENO.SimAtlas.Domain.Models.Server;

namespace BRIVENO.SimAtlas.Domain.Events;

/// <summary>
/// A file of an enabled branch could not be read from the drive.
/// </summary>
public class FileAccessErrorEventArgs(Branch branch, Exception exception, string filePath, SimulatorVersion simulatorVersion) : EventArgs
{
    public Branch Branch { get; } = branch;
    public Exception Exception { get; } = exception;
    public string FilePath { get; } = filePath;
    public SimulatorVersion SimulatorVersion { get; } = simulatorVersion;
}
