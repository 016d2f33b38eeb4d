namespace BRIVENO.SimAtlas.Application.Services;

/// <summary>
/// Remembers which files exist, so the cache lookups that run on every drive access do not go to
/// the disk each time. Deletions are reported through the invalidation calls.
/// </summary>
public interface IFileSystemCache
{
    bool FileExists(string path);
    void InvalidatePath(string path);
    void InvalidateDirectory(string directoryPath);
    void Clear();
}
