using System.IO;
using BRIVENO.SimAtlas.Domain.Models;

namespace BRIVENO.SimAtlas.Infrastructure.cbfs;

/// <summary>
///     Wrapper around file stream to test if we need to store the data into file system OR /dev/null
/// </summary>
public class ContextWrapper
{
    /// <summary>
    ///     Gets the number of open handles to the file represented by this context.
    /// </summary>
    public int OpenCount { get; private set; }

    /// <summary>
    ///     File system node this wrapper was associated to.
    /// </summary>
    public FileNode? node { get; set; }

    /// <summary>
    ///     The actual stream where the file will be stored - this is where the actual data is written.
    /// </summary>
    public Stream stream;

    /// <summary>
    /// Call this once per handle opened on the file, and DecrementCounter once per handle closed,
    /// so OpenCount is zero after the last close.
    /// </summary>
    public void IncrementCounter()
    {
        OpenCount++;
    }

    public void DecrementCounter()
    {
        OpenCount--;
    }

    /// <summary>
    ///     Indicates whether the file data is routed to the underlying OS file system instead of being kept in memory.
    /// </summary>
    public bool RouteToFile;
}
