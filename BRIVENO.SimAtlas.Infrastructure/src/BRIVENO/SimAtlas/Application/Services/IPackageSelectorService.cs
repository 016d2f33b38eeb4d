using System.Collections.Concurrent;
using BRIVENO.SimAtlas.Domain.Events;
using BRIVENO.SimAtlas.Domain.Models;
using BRIVENO.SimAtlas.Domain.Models.Server;
using BRIVENO.SimAtlas.Domain.Repositories;

namespace BRIVENO.SimAtlas.Application.Services;

public interface IPackageSelectorService
{
    IDatasetRepository DatasetRepository { get; }
    IReadOnlyDictionary<SimulatorVersion, HashSet<Branch>> EnabledBranches { get; }
    ConcurrentDictionary<SimulatorVersion, FolderNode> ReleaseTrees { get; }
    bool IsLoadingPackages { get; }
    Func<BranchStateChangedEventArgs, Task>? BranchUsageStatusChanged { get; set; }
    event EventHandler<bool>? PackageLoadingStateChanged;
    event Action<string>? PackageLoadingProgressChanged;
    Action? PackageLoadingCompleted { get; set; }

    Task<BranchStatusResult> GetBranchStatus(Branch branch, SimulatorVersion simulatorVersion);
    Task EnableBranch(Branch branch, SimulatorVersion simulatorVersion);
    Task DisableBranch(Branch branch, SimulatorVersion simulatorVersion, Exception? inException, bool saveInFile);
    Task<bool> TryDisableBranch(Branch branch, SimulatorVersion simulatorVersion);
    Task<IReadOnlyCollection<FileDownloadDetails>> GetDownloadDetails(Branch branch);
    Task<IReadOnlyCollection<FileDownloadDetails>> DownloadAllReleaseData(Branch branch);
    Task<IReadOnlyCollection<FileDownloadDetails>> DownloadAllReleaseData(Branch branch, DownloadPriority priority);
}
