/*
 * Keeps track of which package branches are mounted for each simulator version, and drives
 * enabling, disabling and downloading them. Enabling checks a branch through GetBranchStatus and
 * ValidateBranchEnable, whose results are cached per branch and simulator. It then attaches the
 * release's community folders under a per-simulator folder node on the virtual file system root,
 * links each folder into the simulator, and records the choice through the enabled-packages
 * service. Disabling reverses this at once; while that simulator is running, the request is queued
 * and carried out when the monitor reports the simulator closed. Stored choices are applied again
 * by LoadEnabledBranches on every dataset update, and downloads turn a branch's file nodes into
 * download details and fetch them through the file repository.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BRIVENO.SimAtlas.Application.Services;
using BRIVENO.SimAtlas.Domain;
using BRIVENO.SimAtlas.Domain.Events;
using BRIVENO.SimAtlas.Domain.Models;
using BRIVENO.SimAtlas.Domain.Models.EdgeFunctions;
using BRIVENO.SimAtlas.Domain.Models.Server;
using BRIVENO.SimAtlas.Domain.Repositories;
using BRIVENO.SimAtlas.Infrastructure.supabase;
using SerilogTimings;

namespace BRIVENO.SimAtlas.Infrastructure.Services;

/// <summary>
/// Subscribes to session and simulator monitor events in its constructor and has no code that
/// unsubscribes, so those services keep this instance reachable through its handlers.
/// </summary>
public class PackageSelectorService : IPackageSelectorService {
    /// <summary>
    /// Set only in the constructor; it supplies the packages, branches and per-branch release
    /// metadata that every mount, unmount and download reads.
    /// </summary>
    public IDatasetRepository DatasetRepository { get; private set; }
    /// <summary>
    /// A read-only view over the same dictionary, so callers see enable and disable changes as they
    /// happen; the inner sets are still the mutable HashSets.
    /// </summary>
    public IReadOnlyDictionary<SimulatorVersion, HashSet<Branch>> EnabledBranches => _enabledBranches;
    /// <summary>
    /// Seeded with an empty set for both simulator versions so the indexer used throughout finds
    /// them; any other SimulatorVersion value would throw KeyNotFoundException.
    /// ValidateBranchEnable refuses a branch whose package already has a branch in the set for that
    /// simulator.
    /// </summary>
    private readonly Dictionary<SimulatorVersion, HashSet<Branch>> _enabledBranches = new() {
        {SimulatorVersion.MSFS2020, []},
        {SimulatorVersion.MSFS2024, []}
    };
    /// <summary>
    /// Caches validation results per branch and simulator. The entries of a simulator are cleared
    /// when it starts or closes and when one of its branches is enabled or disabled; all entries
    /// are cleared when the session state changes.
    /// </summary>
    private readonly Dictionary<(string BranchId, SimulatorVersion SimulatorVersion), BranchStatusResult> _branchStatusCache = new();
    /// <summary>
    /// One folder node per simulator, named after the version and attached to the virtual file
    /// system root on the first enable for that simulator; enabled release folders sit beneath it,
    /// matching the MountPath/version/folder paths given to the symlinks.
    /// </summary>
    public ConcurrentDictionary<SimulatorVersion, FolderNode> ReleaseTrees { get; } = new();

    private readonly IVirtualFileSystemService _virtualFileSystemService;
    private readonly IEnabledPackagesService _enabledPackagesService;
    private readonly IFileNodePackageManager _packageManager;
    private readonly ISimulatorEnviromentService _simulatorEnviromentService;
    private readonly IAppEnvironmentService _appEnvironmentService;
    private readonly IFileRepository _fileRepository;
    private readonly ISimulatorMonitorService _simulatorMonitorService;
    private readonly ISupabaseService _supabaseService;
    private readonly GsxProfileService _gsxProfileService;
    private readonly IAesKeyService _aesKeyService;

    /// <summary>
    /// Starts true, so the SetLoadingState(true) at the start of the first dataset update raises no
    /// event; only the change to false is reported.
    /// </summary>
    private bool _isLoadingPackages = true;
    public bool IsLoadingPackages => _isLoadingPackages;

    /// <summary>
    /// Serializes LoadEnabledBranches so that overlapping dataset updates apply stored settings one
    /// at a time.
    /// </summary>
    private readonly SemaphoreSlim _loadLock = new(1, 1);
    /// <summary>
    /// Lets only one DownloadAllReleaseData run at a time, across all branches.
    /// </summary>
    private readonly SemaphoreSlim _downloadLock = new(1, 1);
    /// <summary>
    /// One semaphore per branch id, created on first use and kept, so GetDownloadDetails calls for
    /// the same branch run one at a time while different branches index in parallel.
    /// </summary>
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _indexingLocks = new();

    /// <summary>
    /// Holds disable requests made while their simulator is running; TryDisableBranch adds to it,
    /// and RemoveFromDisableQueue and ProcessPendingDisableRequests drain and refill it.
    /// </summary>
    private readonly ConcurrentQueue<PendingDisableRequest> _pendingDisableQueue = new();

    /// <summary>
    /// Holds branch and simulator pairs enabled while that simulator was running, with the UTC
    /// time; GetBranchStatus reports these as Enabled with a restart message until
    /// OnSimulatorClosed removes the simulator's entries.
    /// </summary>
    private readonly ConcurrentDictionary<(string BranchId, SimulatorVersion SimulatorVersion), DateTime> _branchesEnabledWhileRunning = new();
    /// <summary>
    /// Invoked on the thread pool through Task.Run with its task discarded, so this class neither
    /// waits for the handler nor observes its exceptions.
    /// </summary>
    public Func<BranchStateChangedEventArgs, Task>? BranchUsageStatusChanged { get; set; }

    public event EventHandler<bool>? PackageLoadingStateChanged;
    public event Action<string>? PackageLoadingProgressChanged;
    public Action? PackageLoadingCompleted { get; set; }

    public PackageSelectorService(
        IDatasetRepository datasetRepository,
        IVirtualFileSystemService virtualFileSystemService,
        IEnabledPackagesService enabledPackagesService,
        IFileNodePackageManager packageManager,
        ISimulatorEnviromentService simulatorEnviromentService,
        IAppEnvironmentService appEnvironmentService,
        IFileRepository fileRepository,
        ISupabaseService supabaseService,
        ISimulatorMonitorService simulatorMonitorService,
        GsxProfileService gsxProfileService,
        IAesKeyService aesKeyService) {

        // Every dependency is required; a null argument throws before any event is subscribed.
        DatasetRepository = datasetRepository
            ?? throw new ArgumentNullException(nameof(datasetRepository));
        _virtualFileSystemService = virtualFileSystemService
            ?? throw new ArgumentNullException(nameof(virtualFileSystemService));
        _enabledPackagesService = enabledPackagesService
            ?? throw new ArgumentNullException(nameof(enabledPackagesService));
        _packageManager = packageManager
            ?? throw new ArgumentNullException(nameof(packageManager));
        _simulatorEnviromentService = simulatorEnviromentService
            ?? throw new ArgumentNullException(nameof(simulatorEnviromentService));
        _appEnvironmentService = appEnvironmentService
            ?? throw new ArgumentNullException(nameof(appEnvironmentService));
        _fileRepository = fileRepository
            ?? throw new ArgumentNullException(nameof(fileRepository));
        _supabaseService = supabaseService
            ?? throw new ArgumentNullException(nameof(supabaseService));
        _simulatorMonitorService = simulatorMonitorService
            ?? throw new ArgumentNullException(nameof(simulatorMonitorService));
        _gsxProfileService = gsxProfileService
            ?? throw new ArgumentNullException(nameof(gsxProfileService));
        _aesKeyService = aesKeyService
            ?? throw new ArgumentNullException(nameof(aesKeyService));
        // A session change clears the status cache, and leaving the authenticated state unmounts
        // everything; a simulator launch or close drops that simulator's cached statuses, and a
        // close also runs its queued disables.
        _supabaseService.SessionStateChanged += OnSessionStateChanged;
        _simulatorMonitorService.SimulatorClosed += OnSimulatorClosed;
        _simulatorMonitorService.SimulatorLaunched += OnSimLaunched;

        // Stored settings are loaded before the update callback is wired, so LoadEnabledBranches
        // has them to read when the first update arrives.
        _enabledPackagesService.Load();
        DatasetRepository.LoadingProgressChanged += OnDatasetLoadingProgressChanged;
        // Assigned rather than added, so it replaces any callback set earlier on the repository.
        // Each dataset update raises the loading state, applies the stored branches again and then
        // signals completion.
        DatasetRepository.DatasetUpdated = async () => {
            SetLoadingState(true);
            PackageLoadingProgressChanged?.Invoke("Loading enabled packages...");

            await LoadEnabledBranches();
            SetLoadingState(false);

            PackageLoadingCompleted?.Invoke();
        };
    }

    /// <summary>
    /// Raises PackageLoadingStateChanged only on a real change; setting the current value again is
    /// ignored.
    /// </summary>
    private void SetLoadingState(bool isLoading) {
        if (_isLoadingPackages != isLoading) {
            _isLoadingPackages = isLoading;
            PackageLoadingStateChanged?.Invoke(this, isLoading);
        }
    }

    /// <summary>
    /// Resolves a status in a fixed order. Enabled branches are answered from the enabled set and
    /// never cached, with the restart message when the pair was enabled while the simulator ran.
    /// Otherwise a cached CanEnable or CannotEnable is returned as it is, and anything else goes to
    /// ValidateBranchEnable. For example, a branch refused with ConflictingBranch keeps getting
    /// that cached answer until the sibling's disable clears the simulator's entries.
    /// </summary>
    public async Task<BranchStatusResult> GetBranchStatus(Branch branch, SimulatorVersion simulatorVersion) {
        if (branch == null) {
            return BranchStatusResult.CannotEnable("Branch cannot be null", BranchEnableFailureType.Unknown);
        }

        if (_enabledBranches[simulatorVersion].Contains(branch)) {
            if (_branchesEnabledWhileRunning.ContainsKey((branch.Id, simulatorVersion))) {
                return BranchStatusResult.WithMessage(BranchStatus.Enabled, "Restart required");
            }
            return BranchStatusResult.Enabled();
        }


        var cacheKey = (branch.Id, simulatorVersion);
        // Cached entries with any other status are not reused and are validated again.
        if (_branchStatusCache.TryGetValue(cacheKey, out var cachedStatus)) {
            if (cachedStatus.Status == BranchStatus.CannotEnable ||
                cachedStatus.Status == BranchStatus.CanEnable) {
                return cachedStatus;
            }

        }

        // The result is cached even when it is CannotEnable, until the cache entry is cleared.
        var status = await ValidateBranchEnable(branch, simulatorVersion);
        _branchStatusCache[cacheKey] = status;
        return status;
    }

    /// <summary>
    /// Reports whether the simulator's Community folder already holds one of the release's
    /// top-level folders; ValidateBranchEnable turns a true result into AlreadyInstalled. A
    /// simulator without a Community folder path gives false, and so does any exception, so this
    /// check can never block enabling by failing.
    /// </summary>
    private async Task<bool> PackageAlreadyInstalled(Branch branch, SimulatorVersion simulatorVersion) {
        try {
            if (!_simulatorEnviromentService.TryGetCommunityFolderPath(simulatorVersion, out _)) {
                Serilog.Log.Debug("Simulator {SimulatorVersion} is not installed, skipping package installation check for '{PackageName}'",
                    simulatorVersion, branch.Package?.Name);
                return false;
            }
            var releaseMeta = await DatasetRepository.GetReleaseMeta(branch);

            // Check if any of the package's community folders already exist in the simulator's Community folder
            foreach (var packageFolder in releaseMeta.CommunityContent) {
                // An empty folder is skipped here, while EnableBranch rejects such a folder
                // outright. Unlike EnableBranch, folders whose names start with an underscore are
                // checked too.
                if (packageFolder.Children.Count == 0) {
                    continue;
                }

                // A non-empty result from CanAddSymlink for this folder name is taken to mean the
                // name is already present in the Community folder.
                if (!string.IsNullOrEmpty(_simulatorEnviromentService.CanAddSymlink(simulatorVersion, packageFolder.Name, "dummy_path"))) {
                    Serilog.Log.Debug("Package '{PackageName}' appears to already be installed - folder '{FolderName}' already exists in community folder for simulator version '{SimulatorVersion}'",
                        branch.Package!.Name, packageFolder.Name, simulatorVersion);
                    return true;
                }

            }

            return false;
        } catch (Exception ex) {
            Serilog.Log.Warning(ex, "Unexpected error checking if package '{PackageName}' is already installed for simulator version '{SimulatorVersion}'. Assuming not installed.",
                branch.Package?.Name, simulatorVersion);
            return false;
        }
    }

    /// <summary>
    /// Returns the first failure among these checks, in this order: missing package, no signed-in
    /// user, another branch of the same package already enabled for this simulator, simulator
    /// absent from the package's branches, branch absent from that list, and finally the disk check
    /// that reads release metadata. It does not ask whether this branch itself is enabled;
    /// GetBranchStatus answers that before calling it, and DisableBranch calls it only after
    /// removing the branch.
    /// </summary>
    private async Task<BranchStatusResult> ValidateBranchEnable(Branch branch, SimulatorVersion simulatorVersion) {

        if (branch.Package == null) {
            return BranchStatusResult.CannotEnable("Branch does not have an associated package", BranchEnableFailureType.Unknown);
        }

        if (_supabaseService.CurrentUser == null) {
            return BranchStatusResult.CannotEnable("Authentication required", BranchEnableFailureType.AuthenticationRequired);
        }

        // This compares package ids, so the branch itself would also match here; callers only
        // reach this check once the branch is not in the set.
        if (_enabledBranches[simulatorVersion].Any(p => p.Package.Id == branch.Package.Id)) {
            return BranchStatusResult.CannotEnable(
                $"Another branch of package '{branch.Package.Name}' is already enabled",
                BranchEnableFailureType.ConflictingBranch);
        }

        // Check if package supports this simulator version
        if (!branch.Package.Branches.ContainsKey(simulatorVersion)) {
            return BranchStatusResult.CannotEnable($"Package '{branch.Package.Name}' does not support simulator version '{simulatorVersion}'", BranchEnableFailureType.BranchNotSupported);
        }

        var releases = branch.Package.Branches[simulatorVersion];
        // A null branch list for the simulator is treated the same as a branch that is not in the
        // list.
        if (releases == null || !releases.Contains(branch)) {
            return BranchStatusResult.CannotEnable($"Branch '{branch.Name}' not found for simulator version '{simulatorVersion}'", BranchEnableFailureType.NotFoundInDatabase);
        }

        // Check if this package is already installed somewhere on disk
        var isInstalledViaDifferentMethod = await PackageAlreadyInstalled(branch, simulatorVersion);
        if (isInstalledViaDifferentMethod) {
            return BranchStatusResult.CannotEnable($"Package '{branch.Package.Name}' is already installed in the simulator", BranchEnableFailureType.AlreadyInstalled);
        }

        return BranchStatusResult.CanEnable();
    }

    /// <summary>
    /// Applies the stored enabled packages again for every simulator known to the enabled-packages
    /// service. Keys are first fetched in one batch for all stored package ids. Each stored entry
    /// is then resolved to a package and branch in the current dataset, checked with
    /// GetBranchStatus and enabled if allowed. A failure for one entry is logged and the loop moves
    /// on; only errors outside that per-entry handling are rethrown, after the lock is released.
    /// </summary>
    private async Task LoadEnabledBranches() {
        await _loadLock.WaitAsync();
        try {
            // Filled from the PackageId of every stored entry; as a set, it keeps one id for a
            // package even when that package is stored for both simulators.
            var allReleaseIds = new HashSet<string>();
            foreach (var version in _enabledPackagesService.EnabledPackages.Keys) {
                var packageSettings = _enabledPackagesService.GetEnabledPackages(version);
                foreach (var packageSetting in packageSettings) {
                    allReleaseIds.Add(packageSetting.PackageId.ToString());
                }
            }

            if (allReleaseIds.Count > 0) {
                try {
                    Serilog.Log.Debug("Batch downloading AES keys for {Count} package(s)", allReleaseIds.Count);
                    // A failure here does not stop loading; it is logged and the branches below
                    // are still enabled.
                    await _aesKeyService.DownloadKeyForReleaseAsync(allReleaseIds);
                    Serilog.Log.Debug("Successfully batch downloaded AES keys");
                } catch (Exception ex) {
                    Serilog.Log.Warning(ex, "Failed to batch download AES keys. Individual packages will retry when needed.");
                }
            }

            foreach (var version in _enabledPackagesService.EnabledPackages.Keys) {
                // Copied with ToList so the loop does not iterate the service's collection while
                // EnableBranch writes entries back into the same service.
                var packageSettings = _enabledPackagesService.GetEnabledPackages(version).ToList();

                foreach (var packageSetting in packageSettings) {
                    try {
                        // A package that already has any branch enabled for this simulator is
                        // skipped, so repeated dataset updates neither re-enable nor swap its
                        // branch.
                        if (EnabledBranches.TryGetValue(version, out var enabledBranchSet) &&
                            enabledBranchSet.Any(p => p.Package.Id == packageSetting.PackageId)) {
                            continue;
                        }

                        var packages = DatasetRepository.PackagesBySimulator(version);
                        var package = packages.Find(p => p.Id == packageSetting.PackageId);
                        if (package == null) {
                            Serilog.Log.Warning($"Package with ID '{packageSetting.PackageId}' not found for simulator version '{version}'.");
                            continue;
                        }

                        if (!package.Branches.ContainsKey(version)) {
                            continue;
                        }

                        var branches = package.Branches[version];
                        if (branches == null || branches.Count == 0) {
                            continue;
                        }

                        Branch? branchToEnable;
                        // A stored branch name must match exactly; if that branch is gone from the
                        // dataset, the error is logged and the stored entry is left as it is.
                        if (packageSetting.BranchName != null) {
                            branchToEnable = branches.FirstOrDefault(b => b.Name == packageSetting.BranchName);
                            if (branchToEnable == null) {
                                Serilog.Log.Error($"Branch '{packageSetting.BranchName}' not found for package '{packageSetting.PackageId}' in simulator version '{version}'.");
                                continue;
                            }
                        } else {
                            // OrderByDescending on a bool puts true first and keeps the original
                            // order among ties, so [beta, stable (default), nightly] picks stable,
                            // and a list with no default picks its first branch.
                            branches = branches.OrderByDescending(b => b.IsDefault).ToList(); // Prefer the default branch if no specific branch name is stored
                            branchToEnable = branches.First();
                        }

                        // Goes through GetBranchStatus rather than straight to EnableBranch, so a
                        // CannotEnable result is reported through the event instead of being
                        // thrown.
                        var status = await GetBranchStatus(branchToEnable, version);
                        switch (status.Status) {
                            case BranchStatus.CanEnable:
                                await EnableBranch(branchToEnable, version);
                                break;
                            case BranchStatus.Enabled:
                                // This is expected on restart - branches will already be enabled from previous session
                                Serilog.Log.Information($"Branch '{branchToEnable.Name}' of package '{package.Name}' is already enabled for simulator version '{version}'.");
                                break;
                            case BranchStatus.RestartRequired:
                                // This should never happen, disables are queued while the sim is running
                                // and the enabled packages file isn't touched until the sim is closed
                                break;
                            // The stored entry is kept, so this branch is tried again on the next
                            // dataset update.
                            case BranchStatus.CannotEnable:
                                Serilog.Log.Warning($"Cannot enable branch '{branchToEnable.Name}' of package '{package.Name}' for simulator version '{version}': {status.Message}");
                                if (BranchUsageStatusChanged != null) {
                                    var eventArgs = new BranchStateChangedEventArgs(branchToEnable, version, status, null);
                                    _ = Task.Run(() => BranchUsageStatusChanged.Invoke(eventArgs));
                                }
                                break;
                        }
                    } catch (IOException ioEx) {
                        Serilog.Log.Warning(ioEx, "IO error enabling branch from stored settings for package ID '{packageId}' in simulator version '{simulatorVersion}'",
                            packageSetting.PackageId, version);
                    } catch (Exception ex) {
                        Serilog.Log.Error(ex, "Error enabling branch from stored settings for package ID '{packageId}' in simulator version '{simulatorVersion}'",
                            packageSetting.PackageId, version);
                    }
                }
            }
        } catch (Exception ex) {
            Serilog.Log.Error(ex, "Error loading enabled branches from dataset repository.");
            throw;
        } finally {
            _loadLock.Release();
        }
    }

    /// <summary>
    /// Mounts a branch for a simulator. For an already enabled branch, it only cancels any queued
    /// disable, writes the stored entry again and raises the Enabled event. CannotEnable throws
    /// InvalidOperationException, while CanEnable and RestartRequired go on to mount. Mounting adds
    /// the branch to the enabled set, attaches and links each community folder, saves the choice,
    /// installs GSX profiles and clears the simulator's cached statuses. Any exception unmounts the
    /// branch, removes its stored entry, and is rethrown.
    /// </summary>
    public async Task EnableBranch(Branch branch, SimulatorVersion simulatorVersion) {
        try {
            var status = await GetBranchStatus(branch, simulatorVersion);

            switch (status.Status) {
                case BranchStatus.Enabled:
                    // Writing the entry again restores what TryDisableBranch removed from storage
                    // when it queued a disable, so enabling again during a running session fully
                    // undoes a queued disable.
                    RemoveFromDisableQueue(branch, simulatorVersion);
                    _enabledPackagesService.EnablePackage(new(branch), simulatorVersion);
                    if (BranchUsageStatusChanged != null) {
                        var eventArgs = new BranchStateChangedEventArgs(branch, simulatorVersion, BranchStatusResult.Enabled(), null);
                        _ = Task.Run(() => BranchUsageStatusChanged.Invoke(eventArgs));
                    }
                    return;
                case BranchStatus.CanEnable:
                    break;
                case BranchStatus.CannotEnable:
                    throw new InvalidOperationException($"Cannot enable branch: {status.Message}");
                case BranchStatus.RestartRequired:
                    break;
            }

            using (Operation.Time("Enable release {releaseID} for {sim}", branch.ReleaseName, simulatorVersion)) {
                // A queued disable is cancelled first, so the branch is not unmounted when the
                // simulator closes.
                RemoveFromDisableQueue(branch, simulatorVersion);
                // The branch is added before any mounting, so if a later step throws, the catch
                // blocks find it in the set and DisableBranch undoes what was mounted.
                _enabledBranches[simulatorVersion].Add(branch);

                var releaseMeta = await DatasetRepository.GetReleaseMeta(branch);

                // The per-simulator tree is created and attached to the file system root only on
                // the first enable for that simulator; later enables reuse it.
                if (ReleaseTrees.TryGetValue(simulatorVersion, out var releaseTree)) {
                    foreach (var child in releaseTree.Children.ToList()) {
                        _virtualFileSystemService.RootNode.RemoveChild(child);
                    }
                } else {
                    releaseTree = new FolderNode() {
                        Name = simulatorVersion.ToString(),
                    };

                    _ = ReleaseTrees.TryAdd(simulatorVersion, releaseTree);
                    _virtualFileSystemService.RootNode.AddChild(releaseTree);
                    _virtualFileSystemService.RootNode.SetParentReferences();
                }

                try {
                    // A failure to change the simulator's content.xml is logged and does not stop
                    // the enable.
                    _simulatorEnviromentService.DisablePackagesInContentXml(
                        branch.Package.SystemDisabledPackages,
                        simulatorVersion
                    );
                } catch (Exception ex) {
                    Serilog.Log.Error(ex, "Error disabling system packages in content.xml for package '{packageName}'",
                        branch.Package.Name);
                }

                if (ReleaseTrees.TryGetValue(simulatorVersion, out var targetTreeNode)) {
                    foreach (var folderNode in releaseMeta.CommunityContent) {
                        // An empty top-level folder throws a plain Exception, which the outer
                        // catch turns into unmounting the branch and deleting its stored entry;
                        // folders linked before it are removed again by DisableBranch.
                        if (folderNode.Children.Count == 0) {
                            throw new Exception("Release tree must have at least one child node.");
                        }

                        string nodePath;

                        // Skip system/meta folders (starting with underscore)
                        if (folderNode.Name.StartsWith('_')) {
                            Serilog.Log.Debug("Skipping system folder {folderName} in release tree for branch {branchName}",
                                folderNode.Name, branch.Name);
                            continue;
                        }

                        // Each file under the folder is tagged with the branch before the folder
                        // is attached and linked.
                        foreach (var fileNode in folderNode.GetFileNodesRecursive()) {
                            _packageManager.SetBranch(fileNode, branch);
                        }

                        // The link target is the folder's place in the mounted file system, e.g.
                        // MountPath/MSFS2024/some-folder, which mirrors the version-named tree
                        // under the root.
                        nodePath = Path.Combine(_appEnvironmentService.MountPath, simulatorVersion.ToString(), folderNode.Name);

                        targetTreeNode.AddChild(folderNode);
                        targetTreeNode.SetParentReferences();

                        _simulatorEnviromentService.AddSymlink(simulatorVersion, folderNode.Name, nodePath);
                    }
                } else {
                    throw new InvalidOperationException($"Failed to retrieve release tree for {simulatorVersion}");
                }

                // The choice is saved only after every folder is linked, so a failed mount leaves
                // no new stored entry.
                _enabledPackagesService.EnablePackage(new(branch), simulatorVersion);

                // Install GSX profiles if any are available
                try {
                    // GSX profile failures are logged and do not undo the enable.
                    if (releaseMeta.GsxFiles != null && releaseMeta.GsxFiles.Count > 0) {
                        Serilog.Log.Information("Installing GSX profiles for release {release} for simulator version {simulatorVersion}",
                            branch.ReleaseName, simulatorVersion);

                        foreach (var gsxFile in releaseMeta.GsxFiles) {
                            await _gsxProfileService.TryInstallGsxProfile(branch.ReleaseName!, gsxFile);
                        }

                    }
                } catch (Exception ex) {
                    Serilog.Log.Error(ex, "Error installing GSX profiles for release {release}",
                        branch.ReleaseName);
                }


                // A branch mounted while its simulator runs is marked so that GetBranchStatus adds
                // the restart message; OnSimulatorClosed clears the mark.
                if (_simulatorMonitorService.RunningSimulators.ContainsKey(simulatorVersion)) {
                    _branchesEnabledWhileRunning[(branch.Id, simulatorVersion)] = DateTime.UtcNow;
                    Serilog.Log.Information("Branch {BranchName} was enabled while simulator {SimulatorVersion} is running. Restart will be required.",
                        branch.Name, simulatorVersion);
                }

                // The cached statuses of this simulator are dropped, since a sibling branch's
                // CanEnable is stale now.
                foreach (var key in _branchStatusCache.Keys.Where(k => k.SimulatorVersion == simulatorVersion).ToList())
                    _ = _branchStatusCache.Remove(key);

                if (BranchUsageStatusChanged != null) {
                    var eventArgs = new BranchStateChangedEventArgs(branch, simulatorVersion, BranchStatusResult.Enabled(), null);
                    _ = Task.Run(() => BranchUsageStatusChanged.Invoke(eventArgs));
                }
            }
        } catch (IOException ioEx) {
            Serilog.Log.Warning(ioEx, "IO error while enabling release {release} for simulator version {simulatorVersion}", branch.ReleaseName, simulatorVersion);
            await DisableBranch(branch, simulatorVersion, ioEx, saveInFile: true);
            throw;
        } catch (Exception ex) {
            Serilog.Log.Error("Error enabling release " + branch.ReleaseName);
            await DisableBranch(branch, simulatorVersion, ex, saveInFile: true);
            throw;
        }
    }

    /// <summary>
    /// Unmounts a branch and removes its links. If the branch is not in the enabled set, it returns
    /// without doing anything, not even touching storage. With saveInFile false the saved entry is
    /// kept, so the branch comes back on the next load; session loss and queued disables use this.
    /// </summary>
    public async Task DisableBranch(Branch branch, SimulatorVersion simulatorVersion, Exception? inException, bool saveInFile) {
        try {
            // This is checked before anything changes, so a branch without a package leaves the
            // enabled set untouched, and the error is logged and rethrown by the catch below.
            if (branch.Package == null) {
                throw new InvalidOperationException("Release does not have an associated package.");
            }

            if (!_enabledBranches[simulatorVersion].Contains(branch)) {
                return;
            }

            // Removal happens before the first await, so a second call that starts after this
            // point returns at the check above.
            _enabledBranches[simulatorVersion].Remove(branch);

            // The cached statuses of this simulator are dropped so the next GetBranchStatus
            // revalidates, since this branch's and its siblings' statuses have become unknown.
            foreach (var key in _branchStatusCache.Keys.Where(k => k.SimulatorVersion == simulatorVersion).ToList())
                _ = _branchStatusCache.Remove(key);

            var releaseMeta = await DatasetRepository.GetReleaseMeta(branch);
            // All community folders of the release are detached and their links removed, including
            // those whose names start with an underscore, which EnableBranch never mounts.
            if (ReleaseTrees.TryGetValue(simulatorVersion, out var targetTreeNode)) {
                foreach (var folderNode in releaseMeta.CommunityContent) {
                    targetTreeNode.RemoveChild(folderNode);
                    _simulatorEnviromentService.RemoveSymlink(simulatorVersion, folderNode.Name);
                }
            }

            // enabled based on the actual exception state or validation
            var shouldBeEnabled = inException == null;

            // shouldBeEnabled ends up true only when there was no exception and a fresh validation
            // passes now that the branch is out of the enabled set; it picks the status sent to
            // listeners, not whether the branch stays mounted.
            if (shouldBeEnabled) {
                // Double-check by validating if it should be enabled
                var validationResult = await ValidateBranchEnable(branch, simulatorVersion);
                shouldBeEnabled = validationResult.IsSuccess;
            }

            if (shouldBeEnabled) {
                if (BranchUsageStatusChanged != null) {
                    var eventArgs = new BranchStateChangedEventArgs(branch, simulatorVersion, BranchStatusResult.CanEnable(), null);
                    _ = Task.Run(() => BranchUsageStatusChanged.Invoke(eventArgs));
                }
            } else if (inException != null) {
                if (BranchUsageStatusChanged != null) {
                    var status = BranchStatusResult.CannotEnable(inException.Message, BranchEnableFailureType.SystemError);
                    var eventArgs = new BranchStateChangedEventArgs(branch, simulatorVersion, status, inException);
                    _ = Task.Run(() => BranchUsageStatusChanged.Invoke(eventArgs));
                }
            } else {
                // There was no exception but validation failed, so ValidateBranchEnable runs a
                // second time to get the failure to report, e.g. AuthenticationRequired when there
                // is no current user after the session ended.
                if (BranchUsageStatusChanged != null) {
                    var status = await ValidateBranchEnable(branch, simulatorVersion);
                    var eventArgs = new BranchStateChangedEventArgs(branch, simulatorVersion, status, null);
                    _ = Task.Run(() => BranchUsageStatusChanged.Invoke(eventArgs));
                }
            }

            // Skipped for session loss and for queued disables, so storage either keeps the entry
            // or already lacks it.
            if (saveInFile) {
                _enabledPackagesService.DisablePackage(new(branch), simulatorVersion);
            }

            Serilog.Log.Information($"Disabled release {branch.ReleaseName} for simulator version {simulatorVersion}.");
        } catch (Exception ex) {
            Serilog.Log.Error(ex, "Error disabling release {release} for simulator version {simulatorVersion}", branch.ReleaseName, simulatorVersion);
            throw;
        }
    }

    /// <summary>
    /// Returns true only when the branch was unmounted right away because its simulator is not
    /// running. While the simulator runs, the request is queued once per branch id and simulator,
    /// the stored entry is removed at once, and false is returned; the branch stays mounted until
    /// the simulator closes. A repeated request for the same pair returns false without changing
    /// anything.
    /// </summary>
    public async Task<bool> TryDisableBranch(Branch branch, SimulatorVersion simulatorVersion) {
        if (branch == null) {
            throw new ArgumentNullException(nameof(branch));
        }

        // Check if simulator is running
        if (!_simulatorMonitorService.RunningSimulators.ContainsKey(simulatorVersion)) {
            // Simulator not running - disable immediately
            await DisableBranch(branch, simulatorVersion, inException: null, saveInFile: true);
            Serilog.Log.Information($"Immediately disabled branch '{branch.Name}' for simulator version '{simulatorVersion}'.");
            return true;
        }

        if (IsAlreadyQueued(branch, simulatorVersion)) {
            Serilog.Log.Information("Branch '" + branch.Name + "' already queued for disable.");
            return false;
        }

        var disableRequest = new PendingDisableRequest(branch, simulatorVersion, DateTime.UtcNow);
        _pendingDisableQueue.Enqueue(disableRequest);

        // Remove from persistent storage immediately when user requests disable
        _enabledPackagesService.DisablePackage(new(branch), simulatorVersion);

        Serilog.Log.Information(
            $"Queued disable request and removed from persistent storage for branch '{branch.Name}' for simulator version '{simulatorVersion}' (simulator is running).");
        return false;
    }

    /// <summary>
    /// Matches by branch id and simulator, so a different Branch instance with the same id counts
    /// as already queued.
    /// </summary>
    private bool IsAlreadyQueued(Branch branch, SimulatorVersion simulatorVersion) {
        return _pendingDisableQueue.Any(request =>
            request.Branch.Id == branch.Id && request.SimulatorVersion == simulatorVersion);
    }

    /// <summary>
    /// Drains the whole queue, disables the requests for the given simulator and puts the others
    /// back in their original order. Each request runs in its own try, so one failing disable is
    /// logged and the rest still run. No exception leaves this method, which matters because its
    /// caller is an async void handler.
    /// </summary>
    private async Task ProcessPendingDisableRequests(SimulatorVersion simulatorVersion) {
        try {
            var requestsToProcess = new List<PendingDisableRequest>();
            var remainingRequests = new List<PendingDisableRequest>();

            while (_pendingDisableQueue.TryDequeue(out var request)) {
                if (request.SimulatorVersion == simulatorVersion) {
                    requestsToProcess.Add(request);
                } else {
                    remainingRequests.Add(request);
                }
            }

            // Requests for other simulators go back into the queue before any disable runs, so a
            // failing disable cannot lose them.
            foreach (var request in remainingRequests) {
                _pendingDisableQueue.Enqueue(request);
            }

            foreach (var request in requestsToProcess) {
                try {
                    // saveInFile is false because TryDisableBranch already deleted the saved entry
                    // when it queued the request.
                    await DisableBranch(request.Branch, request.SimulatorVersion, null, saveInFile: false);

                    Serilog.Log.Information(
                        $"Processed queued disable request for branch '{request.Branch.Name}' for simulator version '{request.SimulatorVersion}'.");
                } catch (Exception ex) {
                    Serilog.Log.Error(ex,
                        "Error processing queued disable request for branch '{branchName}' for simulator version '{simulatorVersion}'",
                        request.Branch.Name, request.SimulatorVersion);
                }
            }

            if (requestsToProcess.Count > 0) {
                Serilog.Log.Information(
                    $"Processed {requestsToProcess.Count} queued disable requests for simulator version '{simulatorVersion}'.");
            }
        } catch (Exception ex) {
            Serilog.Log.Error(ex,
                "Error processing pending disable requests for simulator version '{simulatorVersion}'",
                simulatorVersion);
        }
    }

    /// <summary>
    /// Uses the same drain-and-refill pattern to drop every queued request for this branch id and
    /// simulator while keeping the order of the rest. Errors are logged and swallowed, so a problem
    /// with the queue never stops EnableBranch.
    /// </summary>
    private void RemoveFromDisableQueue(Branch branch, SimulatorVersion simulatorVersion) {
        try {
            var remainingRequests = new List<PendingDisableRequest>();
            var removedCount = 0;


            while (_pendingDisableQueue.TryDequeue(out var request)) {
                if (request.Branch.Id == branch.Id && request.SimulatorVersion == simulatorVersion) {
                    removedCount++;
                } else {
                    remainingRequests.Add(request);
                }
            }


            foreach (var request in remainingRequests) {
                _pendingDisableQueue.Enqueue(request);
            }

            if (removedCount > 0) {
                Serilog.Log.Information(
                    $"Removed {removedCount} pending disable request(s) for branch '{branch.Name}' for simulator version '{simulatorVersion}'.");
            }
        } catch (Exception ex) {
            Serilog.Log.Error(ex,
                "Error removing pending disable requests for branch '{branchName}' for simulator version '{simulatorVersion}'",
                branch.Name, simulatorVersion);
        }
    }

    /// <summary>
    /// Collects the download details of every file in the release's community folders without
    /// downloading anything. Each file is tagged with the branch and then looked up in the file
    /// repository; files without details are logged and skipped rather than failing the call. The
    /// HashSet drops details that compare equal, so the result can hold fewer entries than there
    /// are files.
    /// </summary>
    public async Task<IReadOnlyCollection<FileDownloadDetails>> GetDownloadDetails(Branch branch) {

        var lockKey = branch.Id;
        // Under contention GetOrAdd may build a spare semaphore, but only the one stored in the
        // dictionary is waited on and released.
        var branchLock = _indexingLocks.GetOrAdd(lockKey, _ => new SemaphoreSlim(1, 1));

        await branchLock.WaitAsync();
        try {
            using (Operation.Time("Indexing files for {package} {branch} {id}", branch.Package.Name, branch.Name, branch.Id)) {
                var releaseContentData = await DatasetRepository.GetReleaseMeta(branch);

                var files = releaseContentData.CommunityContent.SelectMany(node => node.GetFileNodesRecursive()).ToArray();
                var downloadDetails = new HashSet<FileDownloadDetails>();

                foreach (var file in files) {
                    _packageManager.SetBranch(file, branch);
                    var details = _fileRepository.GetDownloadDetails(file);
                    if (details != null) {
                        _ = downloadDetails.Add(details);
                    } else {
                        Serilog.Log.Warning("File node {name} does not have associated download details", file.Name);
                    }
                }

                return downloadDetails;
            }
        } finally {
            branchLock.Release();
        }
    }

    /// <summary>
    /// Downloads all files associated with a branch concurrently.
    /// </summary>
    public async Task<IReadOnlyCollection<FileDownloadDetails>> DownloadAllReleaseData(Branch branch) {
        // Normal priority takes the per-file download path.
        return await DownloadAllReleaseData(branch, DownloadPriority.Normal);
    }

    /// <summary>
    /// Downloads all files associated with a branch concurrently with specified priority.
    /// </summary>
    public async Task<IReadOnlyCollection<FileDownloadDetails>> DownloadAllReleaseData(Branch branch, DownloadPriority priority) {

        // All DownloadAllReleaseData calls share this lock, so a second branch waits until the
        // first branch's download, including all its files, has finished.
        await _downloadLock.WaitAsync();
        try {
            Serilog.Log.Information("Starting download for branch {branch} of package {package} with priority {priority}",
                branch.Name, branch.Package.Name, priority);

            var releaseContentData = await DatasetRepository.GetReleaseMeta(branch);
            var fileNodes = releaseContentData.CommunityContent.SelectMany(node => node.GetFileNodesRecursive()).ToArray();

            var fileDownloadDetails = new HashSet<FileDownloadDetails>();
            using (Operation.Time("Preparing download for {package} {branch}", branch.Package.Name, branch.Name)) {
                // Unlike GetDownloadDetails, a file without details throws ArgumentException here,
                // which aborts the whole download before any file is fetched; the exception is
                // logged and rethrown below. Here a file is tagged with the branch only after its
                // details are found.
                foreach (var node in fileNodes) {
                    var details = _fileRepository.GetDownloadDetails(node);
                    if (details != null) {
                        _ = fileDownloadDetails.Add(details);
                        _packageManager.SetBranch(node, branch);
                    } else {
                        throw new ArgumentException($"File node {node.Name} does not have associated download details.", nameof(node));
                    }
                }
            }

            // Only Dependency priority groups files by archive; every other priority downloads
            // each file node on its own.
            if (priority == DownloadPriority.Dependency) {
                await DownloadWithBundleOptimization(fileNodes, branch, priority);
            } else {
                await DownloadFilesIndividually(fileNodes, priority);
            }

            Serilog.Log.Information("Download completed for {count} files in branch {branch}", fileNodes.Length, branch.Name);
            return fileDownloadDetails;
        } catch (OperationCanceledException) {
            throw;
        } catch (Exception ex) {
            Serilog.Log.Error(ex, "Error downloading release data for branch {branch} with priority {priority}",
                branch.Name, priority);
            throw;
        } finally {
            _downloadLock.Release();
        }
    }

    /// <summary>
    /// Splits file nodes into those with an archive name, grouped by archive, and those without
    /// one. Every AssureFileAsync task is started right away, archive groups first and then loose
    /// files, and all are awaited together; the grouping decides only the start order and the
    /// logged counts. For example, nodes a and b in archive X plus loose node c log one bundle
    /// holding two files and one individual file.
    /// </summary>
    private async Task DownloadWithBundleOptimization(FileNode[] fileNodes, Branch branch, DownloadPriority priority) {
        var bundleGroups = fileNodes
            .Where(node => !string.IsNullOrEmpty(node.ArchiveName))
            .GroupBy(node => node.ArchiveName!)
            .ToList();

        var individualFiles = fileNodes
            .Where(node => string.IsNullOrEmpty(node.ArchiveName))
            .ToList();

        Serilog.Log.Information("Found {bundleCount} bundles containing {bundleFileCount} files, {individualFileCount} individual files",
            bundleGroups.Count, bundleGroups.SelectMany(g => g).Count(), individualFiles.Count);


        var bundleTasks = new HashSet<Task>();

        foreach (var bundleGroup in bundleGroups) {
            // Start downloading all files in this bundle group concurrently
            foreach (var fileNode in bundleGroup) {
                bundleTasks.Add(_fileRepository.AssureFileAsync(fileNode, priority));
            }
        }

        foreach (var fileNode in individualFiles) {
            bundleTasks.Add(_fileRepository.AssureFileAsync(fileNode, priority));
        }

        await Task.WhenAll(bundleTasks);
    }


    /// <summary>
    /// Starts one AssureFileAsync per file node and awaits them all together; with an empty array,
    /// Task.WhenAll completes at once.
    /// </summary>
    private async Task DownloadFilesIndividually(FileNode[] fileNodes, DownloadPriority priority) {
        Serilog.Log.Information("Starting individual download of {count} files", fileNodes.Length);


        var primaryTasks = new HashSet<Task>();
        foreach (var fileNode in fileNodes) {
            primaryTasks.Add(_fileRepository.AssureFileAsync(fileNode, priority));
        }

        await Task.WhenAll(primaryTasks);
    }

    /// <summary>
    /// Every session change clears all cached statuses, since the signed-in user is part of
    /// validation. Leaving the authenticated state unmounts every enabled branch with saveInFile
    /// false; these disables are started without being awaited.
    /// </summary>
    private void OnSessionStateChanged(object? sender, SessionStateChangedEventArgs e) {
        _branchStatusCache.Clear();
        if (e.NewState != SessionState.Authenticated) {
            // Both levels are copied with ToList because each DisableBranch call removes its
            // branch from the set synchronously, before its first await.
            foreach (var versionBranches in _enabledBranches.ToList()) {
                foreach (var branch in versionBranches.Value.ToList()) {
                    _ = DisableBranch(branch, versionBranches.Key, null, saveInFile: false);
                }
            }
        }
    }

    /// <summary>
    /// Closing drops the simulator's cached statuses and restart marks before running its queued
    /// disables, so statuses reported afterwards no longer carry the restart message. The awaited
    /// ProcessPendingDisableRequests catches its own errors, which keeps exceptions out of this
    /// async void handler.
    /// </summary>
    private async void OnSimulatorClosed(object? sender, SimulatorStateChangedEventArgs args) {
        if (args.Simulator.HasValue) {
            var keysToRemove = _branchStatusCache.Keys
                .Where(k => k.SimulatorVersion == args.Simulator.Value)
                .ToList();
            foreach (var key in keysToRemove) {
                _ = _branchStatusCache.Remove(key);
            }

            var restartKeysToRemove = _branchesEnabledWhileRunning.Keys
                .Where(k => k.SimulatorVersion == args.Simulator.Value)
                .ToList();
            foreach (var key in restartKeysToRemove) {
                _ = _branchesEnabledWhileRunning.TryRemove(key, out _);
            }

            await ProcessPendingDisableRequests(args.Simulator.Value);
        }
    }

    /// <summary>
    /// Only the launched simulator's cached statuses are dropped; queued disables and restart marks
    /// stay as they are.
    /// </summary>
    private async void OnSimLaunched(object? sender, SimulatorStateChangedEventArgs args) {
        if (args.Simulator.HasValue) {
            var keysToRemove = _branchStatusCache.Keys
                .Where(k => k.SimulatorVersion == args.Simulator.Value)
                .ToList();
            foreach (var key in keysToRemove) {
                _ = _branchStatusCache.Remove(key);
            }
        }
    }

    /// <summary>
    /// Passes each dataset loading step unchanged to PackageLoadingProgressChanged listeners.
    /// </summary>
    private void OnDatasetLoadingProgressChanged(string step) {
        PackageLoadingProgressChanged?.Invoke(step);
    }
}
