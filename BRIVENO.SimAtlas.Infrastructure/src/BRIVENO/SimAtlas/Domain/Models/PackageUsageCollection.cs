namespace BRIVENO.SimAtlas.Domain.Models;

public class PackageUsageCollection
{
    public Dictionary<SimulatorVersion, List<PackageUsage>> PackagesBySimulator { get; set; } = new();

    /// <summary>
    /// Most used first; equal counts, most recently used first.
    /// </summary>
    public IEnumerable<PackageUsage> GetPackagesSortedByUsage(SimulatorVersion simulatorVersion) =>
        PackagesBySimulator.TryGetValue(simulatorVersion, out var usages)
            ? usages.OrderByDescending(u => u.UsageCount).ThenByDescending(u => u.LastUsedDate)
            : [];
}
