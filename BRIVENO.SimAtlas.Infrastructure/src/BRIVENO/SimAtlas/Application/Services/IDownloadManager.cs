using BRIVENO.SimAtlas.Domain.Models;

namespace BRIVENO.SimAtlas.Application.Services;

/// <summary>
/// Queues downloads by priority and runs them with retries.
/// </summary>
public interface IDownloadManager
{
    Task DownloadFileAsync(string relativeUrl, string targetPath, DownloadOptions options, CancellationToken cancellationToken = default);
    Task<Stream> DownloadFileAsync(string relativeUrl, DownloadOptions options, CancellationToken cancellationToken = default);
    void ClearLowPriorityQueue();
    Task CancelAllDownloadsAsync();
}
