namespace BRIVENO.SimAtlas.Infrastructure.cbfs;

using System.IO;
using System.Linq;
using BRIVENO.SimAtlas.Domain.Models;

/// <summary>
///     Context created during directory enumeration.
/// </summary>
public class DirectoryEnumerationContext
{
    private FolderNode node;
    /// <summary>
    /// Position of the next child to return. It only moves forward, so restarting a listing takes a
    /// new context.
    /// </summary>
    private int mIndex;

    /// <summary>
    ///     Creates a new instance of the directory enumeration content.
    /// </summary>
    /// <param name="mainNode">The container directory node.</param>
    /// <param name="DirName">The path of the container directory.</param>
    public DirectoryEnumerationContext(FolderNode mainNode, string DirName)
    {
        this.node = mainNode;
        this.mIndex = 0;
    }

    /// <summary>
    ///     Gets the next information of a file or a folder if exist.
    /// </summary>
    /// <param name="info">Stores information of a file or a folder.</param>
    /// <returns>True if a next file information exists, otherwise false.</returns>
    public bool GetNextFileInfo(out FileSystemNodeBase info)
    {
        var result = false;
        info = null;

        // When Children is null, the lifted comparison is false. A folder without a list therefore
        // ends enumeration at once, like an empty one.
        if(this.mIndex < this.node.Children?.Count)
        {
            info = this.node.Children[this.mIndex];
            this.mIndex++;
            result = true;
        }

        return result;
    }
}
