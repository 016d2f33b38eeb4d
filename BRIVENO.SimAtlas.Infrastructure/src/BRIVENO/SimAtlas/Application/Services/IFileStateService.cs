using BRIVENO.SimAtlas.Domain.Models;

namespace BRIVENO.SimAtlas.Application.Services;

/// <summary>
/// Download progress per file node, and whether its file is in the cache.
/// </summary>
public interface IFileStateService
{
    bool IsFileAvailableOffline(FileNode node);
    FileDownloadDetails GetFileState(FileNode node);
    void RefreshFileStates();
    IDictionary<FileNode, FileDownloadDetails> GetAllFileStates();
    void MarkFileDeleted(FileNode node);
    void ClearAllFileStates();
}
