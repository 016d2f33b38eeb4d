namespace BRIVENO.SimAtlas.Domain.Models;

public class FileNodeActionEventArgs(FileNodeAction action, int processId) : EventArgs
{
    public FileNodeAction Action { get; } = action;
    public int ProcessId { get; } = processId;
}
