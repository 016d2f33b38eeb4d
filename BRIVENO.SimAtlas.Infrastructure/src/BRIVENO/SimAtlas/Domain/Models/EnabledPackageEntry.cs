using BRIVENO.SimAtlas.Domain.Models.Server;

namespace BRIVENO.SimAtlas.Domain.Models;

/// <summary>
/// A saved choice: which branch of a package is enabled.
/// </summary>
public class EnabledPackageEntry
{
    public EnabledPackageEntry()
    {
    }

    public EnabledPackageEntry(Branch branch)
    {
        PackageId = branch.Package.Id;
        BranchName = branch.Name;
    }

    public int PackageId { get; set; }
    public string? BranchName { get; set; }
}
