using System.Collections.Concurrent;
using BRIVENO.SimAtlas.Application.Services;

namespace BRIVENO.SimAtlas.Infrastructure.Services;

/// <summary>
/// Remembers files found to exist until they are invalidated. A miss is not remembered, so a file
/// written later is found on the next lookup.
/// </summary>
public class FileSystemCache : IFileSystemCache
{
    private readonly ConcurrentDictionary<string, bool> _existing = new(StringComparer.OrdinalIgnoreCase);

    public bool FileExists(string path)
    {
        if (_existing.ContainsKey(path)) return true;
        if (!File.Exists(path)) return false;
        _existing[path] = true;
        return true;
    }

    public void InvalidatePath(string path) => _existing.TryRemove(path, out _);

    public void InvalidateDirectory(string directoryPath)
    {
        var prefix = Path.TrimEndingDirectorySeparator(directoryPath) + Path.DirectorySeparatorChar;
        foreach (var path in _existing.Keys.Where(p => p.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)))
        {
            _existing.TryRemove(path, out _);
        }
    }

    public void Clear() => _existing.Clear();
}
