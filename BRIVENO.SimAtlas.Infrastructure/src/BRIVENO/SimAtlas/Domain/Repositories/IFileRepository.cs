using BRIVENO.SimAtlas.Domain.Events;
using BRIVENO.SimAtlas.Domain.Models;
using BRIVENO.SimAtlas.Domain.Models.Server;

namespace BRIVENO.SimAtlas.Domain.Repositories;

public interface IFileRepository
{
    event EventHandler<FileAccessErrorEventArgs>? FileAccessErrorOccurred;

    Task<string> AssureFileAsync(string relativePath, DownloadPriority priority);
    Task<string> AssureFileAsync(string relativePath);
    Task<string> AssureFileAsync(FileNode node);
    Task<string> AssureFileAsync(FileNode node, DownloadPriority priority);
    bool IsFileAvailOffline(FileNode node);
    Task<Stream> ResolveFileAsync(string relativePath, string keyIndex);
    Task<Stream> ResolveFileAsync(FileNode node);
    FileDownloadDetails GetDownloadDetails(FileNode node);
    void RefreshDownloadDetailsCache();
    IDictionary<FileNode, FileDownloadDetails> GetAllDownloadDetails();
    bool DeleteCachedFile(FileNode node);
    bool DeleteCachedFile(string relativePath);
    long GetCacheSize();
    bool ClearCache();
    void ClearFailedFiles(Branch branch);
}
