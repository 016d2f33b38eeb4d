namespace BRIVENO.SimAtlas.Domain.Models;

public class PackageUsage
{
    public int PackageId { get; set; }
    public DateTime LastUsedDate { get; set; }
    public int UsageCount { get; set; } = 1;
}
