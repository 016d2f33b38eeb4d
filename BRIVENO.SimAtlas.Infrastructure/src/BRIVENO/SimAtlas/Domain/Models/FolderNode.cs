namespace BRIVENO.SimAtlas.Domain.Models;

public class FolderNode : FileSystemNodeBase
{
    public FolderNode()
    {
    }

    public FolderNode(string name)
    {
        Name = name;
    }

    public List<FileSystemNodeBase> Children { get; set; } = [];

    public void AddChild(FileSystemNodeBase child)
    {
        child.Parent = this;
        Children.Add(child);
    }

    public void RemoveChild(FileSystemNodeBase child)
    {
        Children.Remove(child);
    }

    /// <summary>
    /// Points every node below this one at its folder, for trees read from JSON or regrouped.
    /// </summary>
    public void SetParentReferences()
    {
        foreach (var child in Children)
        {
            child.Parent = this;
            (child as FolderNode)?.SetParentReferences();
        }
    }

    /// <summary>
    /// Finds a node by a backslash path below this folder, ignoring case; "\" or "" is this folder.
    /// </summary>
    public FileSystemNodeBase? FindNode(string path)
    {
        FileSystemNodeBase? current = this;
        foreach (var part in path.Split('\\', '/', StringSplitOptions.RemoveEmptyEntries))
        {
            current = (current as FolderNode)?.Children.FirstOrDefault(c => string.Equals(c.Name, part, StringComparison.OrdinalIgnoreCase));
            if (current == null) return null;
        }
        return current;
    }

    public IEnumerable<FileNode> GetFileNodesRecursive() =>
        Children.SelectMany(c => c is FolderNode folder ? folder.GetFileNodesRecursive() : [(FileNode)c]);

    public override long GetTotalFileSize() => Children.Sum(c => c.GetTotalFileSize());
}
