using BRIVENO.SimAtlas.Domain.Models;

namespace BRIVENO.SimAtlas.Application.Services;

/// <summary>
/// The virtual drive that serves the enabled release trees.
/// </summary>
public interface IVirtualFileSystemService
{
    FolderNode RootNode { get; }
}
