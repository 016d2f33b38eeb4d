using BRIVENO.SimAtlas.Domain.Models;

namespace BRIVENO.SimAtlas.Application.Services;

/// <summary>
/// Fetches files from the private CDN by their path there.
/// </summary>
public interface IRemoteFileFetcher
{
    Task DownloadAsync(string urlPath, string targetPath);
    Task DownloadAsync(string urlPath, string targetPath, DownloadOptions options);
    Task<Stream> DownloadToStreamAsync(string urlPath);
    void CancelAllLowPriorityDownloads();
}
