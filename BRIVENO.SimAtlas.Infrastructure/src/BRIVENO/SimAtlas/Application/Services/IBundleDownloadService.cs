using BRIVENO.SimAtlas.Domain.Models;

namespace BRIVENO.SimAtlas.Application.Services;

/// <summary>
/// Downloads a release's bundle archive and puts the files in it into the cache.
/// </summary>
public interface IBundleDownloadService
{
    event Action<string, string, FileDownloadDetails>? BundleDownloadProgressChanged;

    Task<bool> DownloadAndExtractBundleAsync(string bundleName, IEnumerable<FileNode> fileNodes);
    Task<(bool success, Exception? error)> DownloadAndExtractBundleWithErrorAsync(string bundleName, IEnumerable<FileNode> fileNodes);
    bool IsBundleExtracted(string releaseName, string bundleName);
    void ClearBundleExtractionTracking();
    FileDownloadDetails? GetBundleDownloadProgress(string releaseName, string bundleName);
}
