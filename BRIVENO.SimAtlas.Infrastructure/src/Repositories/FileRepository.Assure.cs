using BRIVENO.SimAtlas.Domain.Models;

namespace BRIVENO.SimAtlas.Infrastructure.Repositories;

public partial class FileRepository
{
    /// <summary>
    /// Returns the node's file in the package's cache folder, fetching it first when it is not
    /// there: from its bundle when it has one, else on its own from the release's folder on the
    /// CDN, where files are named by their MD5 with the .AF ending.
    /// </summary>
    public async Task<string> AssureFileAsync(FileNode node, DownloadPriority priority)
    {
        var packageId = AssurePackageId(node);
        if (_localCacheService.GetCacheFilePath(node, packageId, out var absolutePath))
        {
            return absolutePath;
        }

        var state = _fileStateService.GetFileState(node);
        if (!string.IsNullOrEmpty(node.ArchiveName)
            && await _bundleDownloadService.DownloadAndExtractBundleAsync(node.ArchiveName, [node])
            && _localCacheService.GetCacheFilePath(node, packageId, out absolutePath))
        {
            state.DownloadedBytes = node.Length;
            return absolutePath;
        }

        var branch = _fileNodePackageManager.GetBranch(node)!;
        var options = new DownloadOptions
        {
            Priority = priority,
            ProgressReporter = progress => state.DownloadedBytes = progress.DownloadedBytes
        };
        await _remoteFileFetcher.DownloadAsync($"RELEASES/{branch.ReleaseName}/{node.MD5.ToUpperInvariant()}.AF", absolutePath, options);
        state.DownloadedBytes = node.Length;
        return absolutePath;
    }
}
