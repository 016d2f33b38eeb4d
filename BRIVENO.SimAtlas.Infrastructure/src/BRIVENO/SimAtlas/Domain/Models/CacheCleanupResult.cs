namespace BRIVENO.SimAtlas.Domain.Models;

public class CacheCleanupResult
{
    public int FoldersDeleted { get; set; }
    public int FilesDeleted { get; set; }
    public long BytesFreed { get; set; }
}
