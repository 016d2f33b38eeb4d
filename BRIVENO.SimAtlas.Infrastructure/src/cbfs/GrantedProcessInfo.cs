namespace BRIVENO.SimAtlas.Infrastructure.cbfs;

/// <summary>
///     Encapsulates information about a process that has been granted a specific permission,
///     including the time the grant was issued, and references to the currently running process
///     and the process's executable name.
/// </summary>
/// <remarks>
///     Stores a weak reference to the actual <see cref="System.Diagnostics.Process"/>.
///     The name is stored separately so that it remains available after the process has exited
///     and its handle has been released.
/// </remarks>
public class GrantedProcessInfo
{
    /// <summary>
    ///     Gets the identifier of the process to which the information relates.
    /// </summary>
    public required int ProcessId { get; init; }
    
    /// <summary>
    ///     Gets the name of the process (typically the executable file name without extension)
    ///     associated with the current context.
    /// </summary>
    public string ProcessName { get; init; } = string.Empty;

    /// <summary>
    ///     Gets the date and time when the process was granted.
    /// </summary>
    public required DateTime GrantedAt { get; init; }
    
    /// <summary>
    ///     Gets a weak reference to the underlying <see cref="System.Diagnostics.Process"/>.
    ///     This reference does not prevent the garbage collector from reclaiming the process
    ///     object, making it safe to issue grants without explicitly tracking the exit.
    /// </summary>
    public required System.WeakReference<System.Diagnostics.Process> ProcessRef { get; init; }
}
