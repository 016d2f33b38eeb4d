namespace BRIVENO.SimAtlas.Domain.Models;

/// <summary>
/// What a release ships: its Community folders as trees, and GSX profile files.
/// </summary>
public class ReleaseMeta
{
    public List<FolderNode> CommunityContent { get; set; } = [];
    public List<FileNode>? GsxFiles { get; set; }
}
