/*
 * Keeps an in-memory catalog of packages, airports, areas and developers, rebuilt by
 * UpdateDatasets from four gzipped JSON files fetched from a public CDN, and serves release
 * metadata per branch. The update downloads the files in parallel, deserializes them, fetches each
 * package's branches for both simulators, links everything into one object graph and then swaps
 * the four lists together under _syncRoot, so readers see either the old or the new set. All list
 * getters and simulator queries copy under that same lock. Release metadata is looked up in
 * memory, then in an encrypted local file, then downloaded under a per-branch semaphore and saved
 * encrypted. UpdateDatasets and ClearConfigCacheAsync share _updateLock, so they never run at the
 * same time.
 */
using BRIVENO.SimAtlas.Application.Services;
using BRIVENO.SimAtlas.Domain.Models;
using BRIVENO.SimAtlas.Domain.Models.Server;
using BRIVENO.SimAtlas.Domain.Repositories;
using BRIVENO.SimAtlas.Infrastructure.security;
using BRIVENO.SimAtlas.Infrastructure.supabase;
using BRIVENO.SimAtlas.Shared;
using Serilog;
using System.Text.Json;

namespace BRIVENO.SimAtlas.Infrastructure.Repositories
{
    public class DatasetRepository : IDatasetRepository
    {
        /// <summary>
        /// Read on every access. The file name is appended with no separator, so an override must
        /// end with a slash, as the default does.
        /// </summary>
        private static string PUBLIC_CDN_BASE_URL => Environment.GetEnvironmentVariable("SIMATLAS_PUBLIC_CDN_URL") ?? "https://simatlas-public.b-cdn.net/DATASETS/";
        private readonly object _syncRoot = new();
        private List<Package> _packages = [];
        private List<Airport> _airports = [];
        private List<Area> _areas = [];
        private List<Developer> _developers = [];
        /// <summary>
        /// Single-slot gate shared by UpdateDatasets, which skips when it is taken, and
        /// ClearConfigCacheAsync, which waits for it.
        /// </summary>
        private readonly SemaphoreSlim _updateLock = new(1, 1);
        private readonly IRemoteFileFetcher _remoteFileFetcher;
        private readonly IAppEnvironmentService _appEnvironmentService;
        private readonly ISupabaseService _supabaseService;
        private readonly IUserSettingsService _userSettingsService;
        /// <summary>
        /// One semaphore per branch id, created on first download and kept afterwards, so
        /// concurrent requests for the same branch download only once.
        /// </summary>
        private readonly System.Collections.Concurrent.ConcurrentDictionary<string, SemaphoreSlim> _branchLocks = new();
        /// <summary>
        /// In-memory release metadata keyed by the Branch object. It is filled by GetReleaseMeta
        /// and emptied by ClearConfigCacheAsync.
        /// </summary>
        private readonly System.Collections.Concurrent.ConcurrentDictionary<Branch, ReleaseMeta> _releaseMetas = new();

        public List<Package> Packages
        {
            get
            {
                lock (_syncRoot)
                {
                    return _packages.ToList(); // Return a copy to prevent external modification
                }
            }
            // Stores the caller's list reference as it is, so later changes the caller makes to
            // that list are seen by the repository.
            set { lock (_syncRoot) { _packages = value; } }
        }

        public List<Airport> Airports
        {
            get
            {
                lock (_syncRoot)
                {
                    return _airports.ToList(); // Return a copy to prevent external modification
                }
            }
            set { lock (_syncRoot) { _airports = value; } }
        }

        public List<Developer> Developers
        {
            get
            {
                lock (_syncRoot)
                {
                    return _developers.ToList(); // Return a copy to prevent external modification
                }
            }
            set { lock (_syncRoot) { _developers = value; } }
        }

        public List<Area> Areas
        {
            get
            {
                lock (_syncRoot)
                {
                    return _areas.ToList(); // Return a copy to prevent external modification
                }
            }
            set { lock (_syncRoot) { _areas = value; } }
        }

        /// <summary>
        /// Awaited after the new lists are live. If it throws, UpdateDatasets logs and rethrows
        /// even though the swap has already happened.
        /// </summary>
        public Func<Task>? DatasetUpdated { get; set; }
        /// <summary>
        /// Raised synchronously on the updating thread with short status strings, once before each
        /// stage of UpdateDatasets.
        /// </summary>
        public event Action<string>? LoadingProgressChanged;

        // Public accessors for testing and diagnostics
        public Dictionary<Branch, ReleaseMeta> ReleaseMetas
        {
            get
            {
                // Snapshot copy. Later cache additions or clears do not show up in the returned
                // dictionary.
                return new Dictionary<Branch, ReleaseMeta>(_releaseMetas);
            }
        }

        public DatasetRepository(
            IRemoteFileFetcher remoteFileFetcher,
            IAppEnvironmentService appEnvironmentService,
            ISupabaseService supabaseService,
            IUserSettingsService userSettingsService)
        {
            _remoteFileFetcher = remoteFileFetcher ?? throw new ArgumentNullException(nameof(remoteFileFetcher));
            _appEnvironmentService = appEnvironmentService ?? throw new ArgumentNullException(nameof(appEnvironmentService));
            _supabaseService = supabaseService ?? throw new ArgumentNullException(nameof(supabaseService));
            _userSettingsService = userSettingsService ?? throw new ArgumentNullException(nameof(userSettingsService));
        }

        public async Task UpdateDatasets()
        {
            // A zero timeout makes a second caller return at once instead of queuing. The caller
            // cannot tell that no refresh happened and that the data may still be the previous
            // set.
            if (!await _updateLock.WaitAsync(0))
            {
                Log.Debug("UpdateDatasets is already in progress, skipping this call.");
                return;
            }

            try
            {
                LoadingProgressChanged?.Invoke("Downloading package data...");

                // Download all datasets from public CDN instead of authenticated endpoints
                var packagesTask = DownloadAndDecompressPublicDatasetAsync("all_packages.json.gz");
                var airportsTask = DownloadAndDecompressPublicDatasetAsync("used_airports.json.gz");
                var developersTask = DownloadAndDecompressPublicDatasetAsync("public_developers.json.gz");
                var areasTask = DownloadAndDecompressPublicDatasetAsync("used_areas.json.gz");

                // The areas download is not in this wait. It is awaited on its own below, so any
                // failure in it still surfaces before parsing.
                await Task.WhenAll([packagesTask, airportsTask, developersTask]);
                // The using declarations keep the four streams open until the method exits and
                // then dispose them.
                using var packagesStream = await packagesTask;
                using var airportsStream = await airportsTask;
                using var developersStream = await developersTask;
                using var areasStream = await areasTask;
                // Deserialize datasets
                LoadingProgressChanged?.Invoke("Processing package metadata...");

                // Deserialize returns null only for a JSON null literal. That case is turned into
                // an error so the old lists stay in place.
                var newPackages = JsonSerializer.Deserialize<List<Package>>(packagesStream)
                    ?? throw new JsonException("Failed to deserialize packages.");
                var newAirports = JsonSerializer.Deserialize<List<Airport>>(airportsStream)
                    ?? throw new JsonException("Failed to deserialize airports.");
                var newDevelopers = JsonSerializer.Deserialize<List<Developer>>(developersStream)
                    ?? throw new JsonException("Failed to deserialize developers.");
                var newAreas = JsonSerializer.Deserialize<List<Area>>(areasStream)
                    ?? throw new JsonException("Failed to deserialize areas.");
                // Empty packages, airports or developers abort the update. An empty areas list is
                // accepted.
                if (newPackages.Count == 0)
                    throw new Exception("No packages found in the dataset.");
                if (newAirports.Count == 0)
                    throw new Exception("No airports found in the dataset.");
                if (newDevelopers.Count == 0)
                    throw new Exception("No developers found in the dataset.");
                LoadingProgressChanged?.Invoke("Fetching branch information...");

                // Fetch branches for both simulators in parallel
                var msfs2020Task = _supabaseService.GetBranchesAsync(SimulatorVersion.MSFS2020);
                var msfs2024Task = _supabaseService.GetBranchesAsync(SimulatorVersion.MSFS2024);
                await Task.WhenAll(msfs2020Task, msfs2024Task);
                var msfs2020Branches = msfs2020Task.Result;
                var msfs2024Branches = msfs2024Task.Result;
                LoadingProgressChanged?.Invoke("Linking packages and branches...");

                // Link packages with airports, developers, and branches
                var airportsById = newAirports.ToDictionary(a => a.Id);
                // The dictionary is built only to enforce unique package ids; duplicates throw.
                // The original newPackages list is what gets stored.
                foreach (var package in newPackages.ToDictionary(p => p.Id).Values)
                {
                    // Reset collections
                    package.Airports.Clear();

                    // Link airports
                    foreach (var airportId in package.AirportIds)
                    {
                        // Links both ways, so an airport shared by several packages lists each of
                        // them. Unknown ids are logged and skipped.
                        if (airportsById.TryGetValue(airportId, out var airport))
                        {
                            package.Airports.Add(airport);
                            airport.Packages.Add(package);
                        }
                        else
                        {
                            Log.Warning("Airport with ID {AirportId} not found for package {PackageId}", airportId, package.Id);
                        }
                    }

                    // Link areas
                    package.Areas.Clear();
                    foreach (var areaID in package.AreaIds)
                    {
                        // Linear scan for each area id. If ids repeat, the first matching area
                        // wins.
                        var area = newAreas.FirstOrDefault(a => a.Id == areaID);
                        if (area != null)
                        {
                            package.Areas.Add(area);
                            area.Packages.Add(package);
                        }
                        else
                        {
                            Log.Warning("Area with ID {AreaId} not found for package {PackageId}", areaID, package.Id);
                        }
                    }

                    // Link MSFS2020 branches
                    package.Branches.Clear();
                    // Branches is cleared once for both simulators. A package missing from a
                    // simulator's map ends up with no key for that version, not an empty list.
                    if (msfs2020Branches.TryGetValue(package.Id, out var sim2020Branches))
                    {
                        package.Branches[SimulatorVersion.MSFS2020] = [];
                        foreach (var branch in sim2020Branches)
                        {
                            package.Branches[SimulatorVersion.MSFS2020].Add(branch);
                            // Back-reference used, for example, in the package name of
                            // GetReleaseMeta's error message.
                            branch.Package = package;
                        }
                    }
                    else
                    {
                        // Only a warning: the package is still stored, with no MSFS2020 branches.
                        Log.Warning("No MSFS2020 branches found for package {PackageId}", package.Id);
                    }

                    // Link developer
                    package.Developer = newDevelopers.FirstOrDefault(d => d.Id == package.DeveloperID);

                    // Link MSFS2024 branches
                    if (msfs2024Branches.TryGetValue(package.Id, out var sim2024Branches))
                    {
                        package.Branches[SimulatorVersion.MSFS2024] = [];
                        // Same linking as MSFS2020, done after the developer lookup. That lookup
                        // leaves Developer null when no developer id matches.
                        foreach (var branch in sim2024Branches)
                        {
                            package.Branches[SimulatorVersion.MSFS2024].Add(branch);
                            branch.Package = package;
                        }
                    }
                    else
                    {
                        Log.Warning("No MSFS2024 branches found for package {PackageId}", package.Id);
                    }
                }

                LoadingProgressChanged?.Invoke("Finalizing package data...");

                // Update repository data
                lock (_syncRoot)
                {
                    // The four lists are swapped in one lock so readers never pair new packages
                    // with old airports, areas or developers. Any throw before this point leaves the
                    // previously loaded lists in place.
                    _packages = newPackages;
                    _airports = newAirports;
                    _areas = newAreas;
                    _developers = newDevelopers;
                }
                // Invalidate caches
                if (DatasetUpdated != null)
                {
                    // Runs outside _syncRoot, so handlers can read the new lists through the
                    // properties.
                    await DatasetUpdated();
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to update datasets");
                // Rethrown after logging so callers see the failure. The finally block still frees
                // _updateLock.
                throw;
            }
            finally
            {
                _updateLock.Release();
            }
        }

        /// <summary>
        /// Downloads and decompresses a public dataset file from CDN
        /// </summary>
        /// <param name="filename">The dataset filename to download</param>
        /// <returns>Decompressed stream of the dataset</returns>
        private async Task<Stream> DownloadAndDecompressPublicDatasetAsync(string filename)
        {
            try
            {
                // A client is obtained for each call. Each dataset download uses its own.
                var httpClient = HttpClientFactory.Create();

                // For example, "used_areas.json.gz" is appended to the base URL to form the
                // request address.
                var url = $"{PUBLIC_CDN_BASE_URL}{filename}";
                Log.Debug("Downloading public dataset from {Url}", url);

                // GetStreamAsync throws HttpRequestException on a non-success status. The catch
                // below turns that into an IOException naming the file.
                var gzipStream = await httpClient.GetStreamAsync(url);

                // The stream returned here must support seeking, because its Position is reset
                // below.
                var decompressedStream = GzipUtils.UnzipFile(gzipStream);

                new StreamReader(decompressedStream).ReadToEnd();
                decompressedStream.Position = 0; // reset for downstream parsers

                return decompressedStream;
            }
            catch (HttpRequestException ex)
            {
                Log.Error(ex, "Failed to download public dataset: {Filename}", filename);
                throw new IOException($"Failed to download public dataset {filename}: {ex.Message}", ex);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error processing public dataset: {Filename}", filename);
                // Non-HTTP errors, such as a bad gzip payload, are logged and rethrown unchanged.
                throw;
            }
        }
        public List<Package> PackagesBySimulator(SimulatorVersion version)
        {
            lock (_syncRoot)
            {
                // Matches packages whose Simulators list contains the version. Distinct drops
                // repeats under the Package type's equality.
                return [.. _packages.Where(p => p.Simulators.Any(r => r == version)).Distinct()];
            }
        }

        public List<Airport> AirportsBySimulator(SimulatorVersion version)
        {
            lock (_syncRoot)
            {
                // An airport linked to several matching packages appears once, according to
                // Distinct and the Airport type's equality.
                return [.. _packages
                .Where(p => p.Simulators.Any(r => r == version))
                .ToList()
                .SelectMany(p => p.Airports)
                .Distinct()];
            }
        }

        public List<Area> AreasBySimulator(SimulatorVersion version)
        {
            lock (_syncRoot)
            {
                // Same as AirportsBySimulator, but over the packages' linked areas.
                return [.. _packages
                .Where(p => p.Simulators.Any(r => r == version))
                .ToList()
                .SelectMany(p => p.Areas)
                .Distinct()];
            }
        }

        /// <summary>
        /// Three tiers: the memory cache, then the encrypted local file, then a download under the
        /// branch's semaphore. Both the file and the download results are added to the memory
        /// cache.
        /// </summary>
        public async Task<ReleaseMeta> GetReleaseMeta(Branch branch)
        {
            // Check memory cache first (fastest)
            // ConcurrentDictionary read is already lock-free and thread-safe
            if (_releaseMetas.TryGetValue(branch, out var release))
                return release;

            // Store release metas in userdata directory (writable), not installation folder
            var localPath = Path.Combine(_appEnvironmentService.ConfigCachePath, "ReleaseMetas", $"{branch.ReleaseName}.RMETA.ENC");
            // For release name R1 the file is ConfigCachePath/ReleaseMetas/R1.RMETA.ENC.
            var directory = Path.GetDirectoryName(localPath) ?? throw new InvalidOperationException("Invalid local path directory");
            // Creates the folder if it is absent, so the later SaveData call has a directory to
            // write into.
            Directory.CreateDirectory(directory);

            // Try to read from local encrypted file
            try
            {
                if (File.Exists(localPath))
                {
                    // A null load result becomes an empty string. Deserializing that throws
                    // JsonException, which leads to a fresh download.
                    var encryptedData = EncryptedStringDataStore.LoadData(localPath);
                    var cachedMeta = ReadReleaseMeta(encryptedData ?? "");
                    _releaseMetas.TryAdd(branch, cachedMeta);
                    return cachedMeta;
                }
            }
            catch (FileNotFoundException)
            {
                // Covers the file disappearing between the Exists check and the load.
                Log.Debug("Release tree file not found locally for branch {BranchId}, will download", branch.Id);
            }
            catch (JsonException ex)
            {
                Log.Warning(ex, "Release tree file corrupted for branch {BranchId}, will re-download", branch.Id);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error reading local release tree for branch {BranchId}", branch.Id);
                // Any other read error stops the call without trying a download.
                throw;
            }

            // ConcurrentDictionary.GetOrAdd is atomic and thread-safe
            var branchLock = _branchLocks.GetOrAdd(branch.Id, _ => new SemaphoreSlim(1, 1));
            // Waits without a timeout or cancellation token until the current download for this
            // branch finishes.
            await branchLock.WaitAsync();
            try
            {
                // Double-check cache after acquiring lock (ConcurrentDictionary read is lock-free)
                if (_releaseMetas.TryGetValue(branch, out release))
                    return release;

                // For release name R1 the remote path is RELEASES/R1/R1.RMETA.GZ.
                var releaseLink = $"RELEASES/{branch.ReleaseName}/{branch.ReleaseName}.RMETA.GZ";

                try
                {
                    // Get the latest release meta
                    using var releaseInfo = await _remoteFileFetcher.DownloadToStreamAsync(releaseLink);

                    string releaseText;
                    using (var reader = new StreamReader(releaseInfo))
                    {
                        // The whole payload is kept as text so it can be both saved and parsed.
                        releaseText = await reader.ReadToEndAsync();
                    }

                    // Save encrypted release tree file in userdata directory
                    EncryptedStringDataStore.SaveData(localPath, releaseText);

                    // Parse the fresh release tree
                    var downloadedReleaseMeta = ReadReleaseMeta(releaseText);

                    // Cache the fresh release tree using TryAdd (lock-free write with thread safety)
                    _releaseMetas.TryAdd(branch, downloadedReleaseMeta);

                    // The text is saved before parsing. If parsing fails, a later call hits
                    // JsonException reading the file and downloads again.
                    return downloadedReleaseMeta;
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // More specific error handling for different failure scenarios
                    throw new InvalidOperationException($"Failed to download or process release tree for branch '{branch.Name}' (release: {branch.ReleaseName}). " +
                        $"Package: {branch.Package?.Name ?? "Unknown"}. Error: {ex.Message}", ex);
                }
            }
            finally
            {
                // Released on every path, including the early return on a cache hit.
                branchLock.Release();
                // Note: We keep the branch lock in _branchLocks for reuse
                // This is acceptable as the dictionary size is bounded by the number of branches
            }
        }

        /// <summary>
        /// Read release meta from encrypted string data
        /// </summary>
        private static ReleaseMeta ReadReleaseMeta(string releaseMetaString)
        {
            // Throws JsonException for a JSON null literal and for malformed or empty text.
            return JsonSerializer.Deserialize<ReleaseMeta>(releaseMetaString)
                ?? throw new JsonException("Failed to deserialize release meta.");

        }
        /// <summary>
        /// Reads and deserializes a release tree from a stream.
        /// </summary>
        private static async Task<List<FolderNode>> ReadReleaseTree(Stream treeStream)
        {
            // Disposing the reader also disposes the caller's stream.
            using var reader = new StreamReader(treeStream);
            var json = await reader.ReadToEndAsync();
            // Reads the whole stream into memory first, then parses it as a list of folder nodes.
            return JsonSerializer.Deserialize<List<FolderNode>>(json)
                ?? throw new JsonException("Failed to deserialize folder node.");
        }

        /// <summary>
        /// Clears the configuration cache and releases metadata cache
        /// </summary>
        public async Task ClearConfigCacheAsync()
        {
            // Unlike UpdateDatasets, this waits for the gate. An update called while a clear is
            // running is skipped.
            await _updateLock.WaitAsync();
            try
            {
                // Clear in-memory release metadata
                lock (_syncRoot)
                {
                    // Only the in-memory metadata is cleared here. The per-branch semaphores in
                    // _branchLocks are kept.
                    _releaseMetas.Clear();
                }

                // Clear configuration cache through app environment service
                await _appEnvironmentService.ClearConfigCacheAsync();

                // Logged only after both the memory cache and the environment service's cache have
                // been cleared without error.
                Log.Information("Dataset repository cache cleared successfully");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to clear dataset repository cache");
                throw;
            }
            finally
            {
                _updateLock.Release();
            }
        }
    }
}
