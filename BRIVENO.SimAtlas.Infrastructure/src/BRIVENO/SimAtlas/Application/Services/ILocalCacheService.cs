using BRIVENO.SimAtlas.Domain.Models;

namespace BRIVENO.SimAtlas.Application.Services;

public interface ILocalCacheService
{
    bool GetCacheFilePath(FileNode node, string subfolder, out string absolutePath);
    bool GetCacheFilePath(string relativePath, out string absolutePath);
    bool DeleteCacheFile(FileNode node, string subfolder);
    bool DeleteCacheFile(string relativePath);
    long GetCacheSize();
    bool ClearCache();
    bool ClearCacheFolder(string subfolder);
    string GetTempFilePath(string? prefix = null);
    bool ClearTempFiles();
    bool ScanCacheIntegrity(IProgress<int>? progress);
    Task<CacheCleanupResult> ClearUnusedFilesAsync(Dictionary<int, HashSet<string>> md5HashesByPackageId, IProgress<int>? progress);
}
