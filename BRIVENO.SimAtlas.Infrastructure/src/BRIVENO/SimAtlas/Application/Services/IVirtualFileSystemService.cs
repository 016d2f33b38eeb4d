using BRIVENO.SimAtlas.Domain.Models;

namespace BRIVENO.SimAtlas.Application.Services;

/// <summary>
/// The virtual drive that serves the enabled release trees.
/// </summary>
public interface IVirtualFileSystemService
{
    FolderNode RootNode { get; }
    void Initialize(VolumeConfiguration config);

    /// <summary>
    /// 0 on success, else the driver's error code.
    /// </summary>
    int Mount();
    int Unmount();
}
