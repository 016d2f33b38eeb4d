using System.Text.Json.Serialization;

namespace BRIVENO.SimAtlas.Domain.Models;

/// <summary>
/// A node of a release tree. In JSON a node names its kind first: "$type" is "folder" or "file".
/// </summary>
[JsonPolymorphic]
[JsonDerivedType(typeof(FolderNode), "folder")]
[JsonDerivedType(typeof(FileNode), "file")]
public abstract class FileSystemNodeBase
{
    public string Name { get; set; } = string.Empty;

    [JsonIgnore]
    public FolderNode? Parent { get; set; }

    public abstract long GetTotalFileSize();

    /// <summary>
    /// The path from the tree's root, without the root's own name, joined with backslashes.
    /// </summary>
    public string GetFullRelativePath() =>
        Parent == null ? string.Empty : Parent.Parent == null ? Name : Parent.GetFullRelativePath() + "\\" + Name;
}
