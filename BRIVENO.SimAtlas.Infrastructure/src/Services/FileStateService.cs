using System.Collections.Concurrent;
using BRIVENO.SimAtlas.Application.Services;
using BRIVENO.SimAtlas.Domain.Models;

namespace BRIVENO.SimAtlas.Infrastructure.Services;

/// <summary>
/// One progress object per file node, filled from the cache: a file in the cache counts as fully
/// downloaded. The objects are kept and updated in place, so a caller's copy stays current.
/// </summary>
public class FileStateService(ILocalCacheService localCacheService, IFileNodePackageManager fileNodePackageManager) : IFileStateService
{
    private readonly ConcurrentDictionary<FileNode, FileDownloadDetails> _states = new();

    public bool IsFileAvailableOffline(FileNode node)
    {
        var branch = fileNodePackageManager.GetBranch(node);
        return branch != null && localCacheService.GetCacheFilePath(node, branch.Package.Id.ToString(), out _);
    }

    public FileDownloadDetails GetFileState(FileNode node) => _states.GetOrAdd(node, n => new FileDownloadDetails
    {
        TotalBytes = n.Length,
        DownloadedBytes = IsFileAvailableOffline(n) ? n.Length : 0
    });

    public void RefreshFileStates()
    {
        foreach (var (node, state) in _states)
        {
            state.DownloadedBytes = IsFileAvailableOffline(node) ? node.Length : 0;
        }
    }

    public IDictionary<FileNode, FileDownloadDetails> GetAllFileStates() => new Dictionary<FileNode, FileDownloadDetails>(_states);

    public void MarkFileDeleted(FileNode node)
    {
        if (_states.TryGetValue(node, out var state)) state.DownloadedBytes = 0;
    }

    public void ClearAllFileStates()
    {
        foreach (var state in _states.Values) state.DownloadedBytes = 0;
    }
}
