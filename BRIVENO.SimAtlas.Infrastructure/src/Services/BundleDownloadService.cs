/*
 * Fetches a release bundle archive into a uniquely named temporary file, unpacks its .AF entries
 * into a per-package cache where each file is named by its hash, and remembers which release and
 * bundle pairs have been fully extracted. Public calls are keyed by "release/bundle": concurrent
 * requests for one key share a single extraction task held in a Lazy, a progress record lives
 * under the key while that task runs, and the extracted set answers later requests without
 * downloading. The archive format is chosen from the bundle name and routed to either the TAR/GZIP
 * path or the ZIP path, and both end in per-entry copies into the cache. Progress is pushed
 * through an event and can also be polled.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BRIVENO.SimAtlas.Application.Services;
using BRIVENO.SimAtlas.Domain.Models;
using BRIVENO.SimAtlas.Domain.Models.Server;
using BRIVENO.SimAtlas.Domain.Repositories;
using Serilog;

namespace BRIVENO.SimAtlas.Infrastructure.Services
{
    /// <summary>
    /// Holds all tracking state in memory per instance, so a new instance starts with nothing
    /// marked extracted and no downloads in flight.
    /// </summary>
    public class BundleDownloadService : IBundleDownloadService
    {
        private readonly IRemoteFileFetcher _remoteFileFetcher;
        private readonly ILocalCacheService _localCacheService;
        private readonly IFileNodePackageManager _fileNodePackageManager;
        private readonly IFileStateService _fileStateService;
        private readonly IAsyncFileService _asyncFileService;
        private static readonly ILogger _logger = Log.ForContext<BundleDownloadService>();
        
        /// <summary>
        /// Set of "release/bundle" keys whose extraction finished; only the presence of a key is
        /// read, and the value is always true. Entries are added only after a whole bundle succeeds
        /// and leave only through ClearBundleExtractionTracking.
        /// </summary>
        private readonly ConcurrentDictionary<string, bool> _extractedBundles = new ConcurrentDictionary<string, bool>();
        /// <summary>
        /// Progress records for runs in progress; an entry exists from the start of a run until its
        /// finally block removes it, whatever the outcome.
        /// </summary>
        private readonly ConcurrentDictionary<string, FileDownloadDetails> _bundleDownloadProgress = new ConcurrentDictionary<string, FileDownloadDetails>();
        
        /// <summary>
        /// Arguments are release name, bundle name and the same progress object that
        /// GetBundleDownloadProgress returns, mutated in place on each report.
        /// </summary>
        public event Action<string, string, FileDownloadDetails>? BundleDownloadProgressChanged;
        
        /// <summary>
        /// The Lazy matters because GetOrAdd may call its factory more than once under contention;
        /// only the Lazy that is stored is ever read, and its default thread-safe mode runs the
        /// internal download once.
        /// </summary>
        private readonly ConcurrentDictionary<string, Lazy<Task<(bool success, Exception? error)>>> _activeBundleDownloads = new();

        public BundleDownloadService(
            IRemoteFileFetcher remoteFileFetcher,
            ILocalCacheService localCacheService,
            IFileNodePackageManager fileNodePackageManager,
            IFileStateService fileStateService,
            IAsyncFileService asyncFileService)
        {
            // Every dependency is required, so a missing one fails at construction instead of at
            // first use.
            _remoteFileFetcher = remoteFileFetcher ?? throw new ArgumentNullException(nameof(remoteFileFetcher));
            _localCacheService = localCacheService ?? throw new ArgumentNullException(nameof(localCacheService));
            _fileNodePackageManager = fileNodePackageManager ?? throw new ArgumentNullException(nameof(fileNodePackageManager));
            _fileStateService = fileStateService ?? throw new ArgumentNullException(nameof(fileStateService));
            _asyncFileService = asyncFileService ?? throw new ArgumentNullException(nameof(asyncFileService));
        }

        /// <summary>
        /// Downloads and extracts a bundle of files for a specific release.
        /// </summary>
        public async Task<bool> DownloadAndExtractBundleAsync(
            string bundleName,
            IEnumerable<FileNode> fileNodes)
        {
            // Thin wrapper that drops the exception and keeps only the success flag.
            var (success, _) = await DownloadAndExtractBundleWithErrorAsync(bundleName, fileNodes);
            return success;
        }
        
        /// <summary>
        /// Downloads and extracts a bundle of files for a specific release, returning error details.
        /// </summary>
        public async Task<(bool success, Exception? error)> DownloadAndExtractBundleWithErrorAsync(
            string bundleName,
            IEnumerable<FileNode> fileNodes)
        {
            // An invalid name throws, unlike later failures, which come back as a false result
            // with an exception.
            if (string.IsNullOrWhiteSpace(bundleName))
                throw new ArgumentException("Bundle name cannot be null or empty", nameof(bundleName));
                
            // Materialised once so the sequence is enumerated a single time and the same list can
            // be captured by the shared task; a null sequence throws here from ToList.
            var fileNodesList = fileNodes.ToList();
            if (!fileNodesList.Any())
            {
                _logger.Warning("No file nodes provided for bundle {BundleName}", bundleName);
                return (false, new ArgumentException("No file nodes provided for bundle"));
            }

            var firstFileNode = fileNodesList.First();
            // The release comes from the first node's branch only; the other nodes are not checked
            // against it.
            var branch = _fileNodePackageManager.GetBranch(firstFileNode);
            if (branch == null)
            {
                _logger.Error("Could not determine branch for bundle {BundleName}", bundleName);
                return (false, new InvalidOperationException($"Could not determine branch for bundle {bundleName}"));
            }

            // Fast path: a bundle already marked extracted returns success without touching the
            // network or the cache.
            if (IsBundleExtracted(branch.ReleaseName, bundleName))
            {
                _logger.Debug("Bundle {BundleName} from release {ReleaseName} already extracted", 
                    bundleName, branch.ReleaseName);
                return (true, null);
            }

            // For example, release "R1" and bundle "data.tar.gz" give the key "R1/data.tar.gz",
            // which also keys the progress and extracted dictionaries.
            var bundleKey = GetBundleKey(branch.ReleaseName, bundleName);
            
            // Concurrent callers asking for the same release and bundle share one extraction task,
            // which the Lazy starts once. Only the first caller's file node list is used for that run.
            var extractTask = _activeBundleDownloads.GetOrAdd(bundleKey, _ => new(() =>
                InternalDownloadAndExtractBundleWithErrorAsync(bundleKey, bundleName, fileNodesList, branch)));
                
            try
            {
                // Ordinary failures arrive as a (false, error) result, but an
                // OperationCanceledException is not caught inside and reaches every caller
                // awaiting this task.
                return await extractTask.Value;
            }
            finally
            {
                // Every caller that awaited the shared task removes its entry once it completes,
                // but not a newer run's. A failed run is therefore not cached, and the next
                // request starts a new attempt. Later successful requests are answered by the
                // extracted-bundle check above instead.
                _activeBundleDownloads.TryRemove(KeyValuePair.Create(bundleKey, extractTask));
            }
        }

        /// <summary>
        /// Performs one run for a key: it registers progress, downloads to a temp file, extracts,
        /// marks the key extracted on success, and always deletes the temp file and the progress
        /// entry.
        /// </summary>
        private async Task<(bool success, Exception? error)> InternalDownloadAndExtractBundleWithErrorAsync(
            string bundleKey,
            string bundleName,
            List<FileNode> fileNodes,
            Branch branch)
        {
            _logger.Information("Starting download and extraction of bundle {BundleName} from release {ReleaseName} containing {FileCount} files", 
                bundleName, branch.ReleaseName, fileNodes.Count);

            // Initial estimate only. With nodes of 100 and 250 bytes, TotalBytes starts at 350 and
            // is then replaced by the fetcher's own total at its first report.
            var totalSize = fileNodes.Sum(n => n.Length);
            var bundleProgress = new FileDownloadDetails 
            { 
                TotalBytes = totalSize, 
                DownloadedBytes = 0 
            };
            // Registered before the download starts so pollers see the record from the beginning;
            // the indexer replaces any leftover entry for the key.
            _bundleDownloadProgress[bundleKey] = bundleProgress;

            // Remote location is RELEASES, then the release name, then the bundle name, joined
            // with Path.Combine.
            var bundlePath = Path.Combine("RELEASES", branch.ReleaseName, bundleName);
            var tempDir = Path.GetTempPath();
            // A fresh Guid per run keeps temp files of separate runs apart.
            var tempBundlePath = Path.Combine(tempDir, $"bundle_{Guid.NewGuid()}.tmp");

            try
            {
                try
                {
                    var options = new DownloadOptions
                    {
                        Priority = DownloadPriority.High,
                        ProgressReporter = details =>
                        {
                            // Updates the shared record in place, so the event argument and polled
                            // values are one object.
                            bundleProgress.DownloadedBytes = details.DownloadedBytes;
                            bundleProgress.TotalBytes = details.TotalBytes;
                            BundleDownloadProgressChanged?.Invoke(branch.ReleaseName, bundleName, bundleProgress);
                        }
                    };

                    // A download failure skips the inner catch and lands in the outer catch below,
                    // after the temp file cleanup has run.
                    await _remoteFileFetcher.DownloadAsync(bundlePath, tempBundlePath, options);

                    try
                    {
                        // The package id of the branch picks which cache area receives the files.
                        await ExtractBundleToCache(tempBundlePath, bundleName, fileNodes, branch.Package.Id.ToString());
                        // Marked only after extraction returned without throwing, so any failure
                        // leaves the bundle eligible for a retry.
                        _extractedBundles[bundleKey] = true;

                        _logger.Information("Successfully downloaded and extracted bundle {BundleName} from release {ReleaseName} containing {FileCount} files", 
                            bundleName, branch.ReleaseName, fileNodes.Count);
                        return (true, null);
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        _logger.Error(ex, "Failed to extract bundle {BundleName} from release {ReleaseName}: {Message}", 
                            bundleName, branch.ReleaseName, ex.Message);
                        return (false, ex);
                    }
                }
                finally
                {
                    // Runs on every path, including the successful return; a failed delete is only
                    // logged so it cannot replace the run's result.
                    if (await _asyncFileService.ExistsAsync(tempBundlePath))
                    {
                        try
                        {
                            await _asyncFileService.DeleteAsync(tempBundlePath);
                        }
                        catch (Exception ex)
                        {
                            _logger.Warning(ex, "Failed to delete temporary bundle file {TempPath}", tempBundlePath);
                        }
                    }
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.Error(ex, "Failed to download and extract bundle {BundleName} from release {ReleaseName}", 
                    bundleName, branch.ReleaseName);
                return (false, ex);
            }
            finally
            {
                // Removed on success, failure and cancellation alike, so GetBundleDownloadProgress
                // returns null once a run ends.
                _bundleDownloadProgress.TryRemove(bundleKey, out _);
            }
        }

        private async Task ExtractBundleToCache(string bundlePath, string bundleName, List<FileNode> fileNodes, string packageId)
        {
            _logger.Debug("Extracting bundle {BundleName} to cache, will extract all files in bundle", bundleName);

            // The format is picked from the name, not the content. "data.tar.gz" gives ".gz" and
            // "pack.ZIP" gives ".zip"; "x.tar.bz2" takes the TAR path through the ".tar." test,
            // where content sniffing then decides; "a.bin" throws NotSupportedException.
            var extension = Path.GetExtension(bundleName).ToLowerInvariant();
            
            if (extension == ".gz" || extension == ".tgz" || bundleName.Contains(".tar."))
            {
                await ExtractTarGzToCache(bundlePath, packageId);
            }
            else if (extension == ".zip")
            {
                await ExtractZipToCache(bundlePath, packageId);
            }
            else
            {
                throw new NotSupportedException($"Unsupported bundle format: {extension}");
            }
        }

        /// <summary>
        /// Checks that the file exists and is non-empty, then uses content sniffing to choose
        /// between decompressing GZIP and reading a plain TAR.
        /// </summary>
        private async Task ExtractTarGzToCache(string bundlePath, string packageId)
        {
            if (!File.Exists(bundlePath))
            {
                throw new FileNotFoundException($"Bundle file not found: {bundlePath}");
            }

            var fileInfo = new FileInfo(bundlePath);
            if (fileInfo.Length == 0)
            {
                throw new InvalidDataException($"Bundle file is empty: {bundlePath}");
            }

            _logger.Debug("Bundle file {BundlePath} exists with size {FileSize} bytes", bundlePath, fileInfo.Length);

            // GZIP content is decompressed on the fly; anything else falls through to the plain
            // TAR check below.
            if (Shared.GzipUtils.IsGzipped(bundlePath))
            {
                _logger.Debug("Bundle file {BundlePath} has valid GZIP magic header, will decompress", bundlePath);

                using var fileStream = File.OpenRead(bundlePath);
                using var gzipStream = new System.IO.Compression.GZipStream(fileStream, System.IO.Compression.CompressionMode.Decompress);
                
                // This check reads decompressed bytes from the stream, which is why extraction
                // below uses a second stream.
                if (!Shared.GzipUtils.IsTarFile(gzipStream))
                {
                    throw new InvalidDataException($"Decompressed content of {bundlePath} is not a valid TAR file (missing TAR magic header)");
                }

                _logger.Debug("Decompressed content of {BundlePath} has valid TAR magic header", bundlePath);

                // A GZip stream cannot be rewound, so open a fresh one for the actual extraction
                using var extractFileStream = File.OpenRead(bundlePath);
                using var extractGzipStream = new System.IO.Compression.GZipStream(extractFileStream, System.IO.Compression.CompressionMode.Decompress);
                await ExtractTarStreamNative(extractGzipStream, packageId);
                return;
            }

            // File is not GZIP compressed - check if it's already a TAR file
            _logger.Debug("Bundle file {BundlePath} is not GZIP compressed, treating as plain TAR (likely auto-decompressed by downloader)", bundlePath);

            // Plain TAR is accepted when the downloaded file is not GZIP content, for example when
            // it is already decompressed.
            if (!Shared.GzipUtils.IsTarFile(bundlePath))
            {
                throw new InvalidDataException($"Bundle file {bundlePath} is not a valid TAR file (missing TAR magic header) and not GZIP compressed");
            }

            _logger.Debug("Bundle file {BundlePath} has valid TAR magic header", bundlePath);

            using var tarFileStream = File.OpenRead(bundlePath);
            await ExtractTarStreamNative(tarFileStream, packageId);
        }

        /// <summary>
        /// Walks every entry, skips directories, writes each acceptable .AF entry to the cache and
        /// fails if none were written. The reader disposes the passed stream when it is disposed.
        /// </summary>
        private async Task ExtractTarStreamNative(Stream tarStream, string packageId)
        {
            int extractedCount = 0;
            
            try
            {
                using var reader = new System.Formats.Tar.TarReader(tarStream, leaveOpen: false);

                System.Formats.Tar.TarEntry? entry;
                // A null entry marks the end of the archive.
                while ((entry = await reader.GetNextEntryAsync()) != null)
                {
                    if (entry.EntryType == System.Formats.Tar.TarEntryType.Directory)
                    {
                        continue;
                    }

                    // The length test excludes a bare ".AF" name and guarantees IsHashEntryName
                    // can strip three characters; matching ignores case, so "abc.af" qualifies.
                    if (entry.Name.EndsWith(".AF", StringComparison.OrdinalIgnoreCase) && entry.Name.Length > 3)
                    {
                        // Names with any path part, such as "dir/abc.AF", are skipped with a
                        // warning rather than failing the bundle.
                        if (!IsHashEntryName(entry.Name))
                        {
                            _logger.Warning("Skipping TAR entry {EntryName} - name is not a plain hash file name", entry.Name);
                            continue;
                        }

                        await ExtractTarEntryToCacheByHash(entry, packageId);
                        extractedCount++;
                    }
                    else
                    {
                        _logger.Debug("Skipping TAR entry {EntryName} - not a .AF hash file", entry.Name);
                    }
                }

                _logger.Debug("Extracted {ExtractedCount} files from TAR bundle to cache", extractedCount);

                // An archive with no usable entries counts as a failed extraction, so the bundle
                // is not marked extracted.
                if (extractedCount == 0)
                {
                    throw new InvalidOperationException("No .AF files were extracted from the TAR bundle");
                }
            }
            catch (EndOfStreamException ex)
            {
                // A truncated archive becomes InvalidDataException; the caller logs it at error
                // level and returns it.
                _logger.Debug(ex, "TAR stream ended prematurely during extraction - bundle truncated");
                throw new InvalidDataException("TAR bundle ended prematurely during extraction", ex);
            }
        }

        /// <summary>
        /// Extracts a .AF file to the cache using hash-based naming from TAR entry.
        /// We extract the hash from the entry name by removing the .AF file extension
        /// </summary>
        private async Task ExtractTarEntryToCacheByHash(System.Formats.Tar.TarEntry entry, string packageId)
        {
            // For entry "Abc123.af" the upper form is "ABC123.AF", the hash part "ABC123", and
            // "abc123" is passed as the MD5.
            var hashName = entry.Name.ToUpperInvariant();
            var hashFromEntry = hashName.EndsWith(".AF") ? hashName.Substring(0, hashName.Length - 3) : hashName;
            
            // The FileNode only carries the hash into the cache path lookup; the path arrives
            // through the out parameter.
            _localCacheService.GetCacheFilePath(new FileNode { MD5 = hashFromEntry.ToLowerInvariant() }, packageId, out var cacheFilePath);
            
            // An existing cache file is kept untouched, yet the caller still counts the entry as
            // extracted.
            if (await _asyncFileService.ExistsAsync(cacheFilePath))
            {
                _logger.Debug("Cache file {CacheFilePath} already exists, skipping extraction of {HashName}", cacheFilePath, hashName);
                return;
            }

            var outputDir = Path.GetDirectoryName(cacheFilePath);
            if (!string.IsNullOrEmpty(outputDir))
            {
                // Parent directory is created first so the copy below has a destination.
                await _asyncFileService.CreateDirectoryAsync(outputDir);
            }

            // Extract to a temporary file, then copy to the final location and verify
            var tempPath = _localCacheService.GetTempFilePath("extract");
            
            try
            {
                // Use TarEntry.ExtractToFileAsync for native TAR extraction
                await entry.ExtractToFileAsync(tempPath, overwrite: true);
                
                // Copy to final cache location
                File.Copy(tempPath, cacheFilePath, overwrite: true);
                
                // Sanity check: Verify the extracted file is not GZIP compressed
                if (Shared.GzipUtils.IsGzipped(cacheFilePath))
                {
                    // Only logged; the cached file stays in place.
                    _logger.Error("Extracted file {CacheFilePath} is unexpectedly GZIP compressed", cacheFilePath);
                    // Don't throw exception as the file might still be usable
                }
            }
            finally
            {
                // The temp file is removed on success and failure; delete errors are ignored so
                // they cannot mask the outcome.
                if (File.Exists(tempPath))
                {
                    try { File.Delete(tempPath); } catch { }
                }
            }
        }

        /// <summary>
        /// Extracts all files from a ZIP bundle to the package cache.
        /// </summary>
        private async Task ExtractZipToCache(string bundlePath, string packageId)
        {
            // The archive stays open until the method ends, because entries are read from it
            // inside the loop.
            using var archive = System.IO.Compression.ZipFile.OpenRead(bundlePath);
            
            int extractedCount = 0;
            foreach (var entry in archive.Entries)
            {
                // Directory entries have an empty Name or a FullName ending in "/", and are
                // skipped.
                if (string.IsNullOrEmpty(entry.Name) || entry.FullName.EndsWith("/"))
                {
                    // Directory entry
                    continue;
                }

                // Uses FullName, so an entry inside a folder fails the IsHashEntryName check and
                // is skipped.
                if (entry.FullName.EndsWith(".AF", StringComparison.OrdinalIgnoreCase) && entry.FullName.Length > 3)
                {
                    if (!IsHashEntryName(entry.FullName))
                    {
                        _logger.Warning("Skipping ZIP entry {EntryName} - name is not a plain hash file name", entry.FullName);
                        continue;
                    }

                    await ExtractZipEntryToCacheByHash(entry, packageId);
                    extractedCount++;
                }
                else
                {
                    _logger.Debug("Skipping ZIP entry {EntryName} - not a .AF hash file", entry.FullName);
                }
            }

            _logger.Debug("Extracted {ExtractedCount} files from ZIP bundle to cache", extractedCount);

            // Same rule as the TAR path: no usable entries means the bundle failed.
            if (extractedCount == 0)
            {
                throw new InvalidOperationException("No .AF files were extracted from the ZIP bundle");
            }
        }

        /// <summary>
        /// Same steps as the TAR entry method, except the entry is streamed into the temp file by
        /// hand.
        /// </summary>
        private async Task ExtractZipEntryToCacheByHash(System.IO.Compression.ZipArchiveEntry entry, string packageId)
        {
            var hashName = entry.FullName.ToUpperInvariant();
            var hashFromEntry = hashName.EndsWith(".AF") ? hashName.Substring(0, hashName.Length - 3) : hashName;
            
            _localCacheService.GetCacheFilePath(new FileNode { MD5 = hashFromEntry.ToLowerInvariant() }, packageId, out var cacheFilePath);
            
            if (await _asyncFileService.ExistsAsync(cacheFilePath))
            {
                _logger.Debug("Cache file {CacheFilePath} already exists, skipping extraction of {HashName}", cacheFilePath, hashName);
                return;
            }

            var outputDir = Path.GetDirectoryName(cacheFilePath);
            if (!string.IsNullOrEmpty(outputDir))
            {
                await _asyncFileService.CreateDirectoryAsync(outputDir);
            }

            // Extract to a temporary file, then copy to the final location and verify
            var tempPath = _localCacheService.GetTempFilePath("extract");
            
            try
            {
                using var entryStream = entry.Open();
                using var tempFileStream = File.Create(tempPath);
                await entryStream.CopyToAsync(tempFileStream);
                // Closing here flushes and releases the temp file before File.Copy reads it; the
                // using disposal would come only after the copy.
                tempFileStream.Close();
                
                // Copy to final cache location
                File.Copy(tempPath, cacheFilePath, overwrite: true);
                
                // Sanity check: Verify the extracted file is not GZIP compressed
                if (Shared.GzipUtils.IsGzipped(cacheFilePath))
                {
                    _logger.Error("Extracted file {CacheFilePath} is unexpectedly GZIP compressed", cacheFilePath);
                    // Don't throw exception as the file might still be usable
                }
            }
            finally
            {
                if (File.Exists(tempPath))
                {
                    try { File.Delete(tempPath); } catch { }
                }
            }
        }

        /// <summary>
        /// Checks that an archive entry name (ending in .AF) is a single file name without directory parts.
        /// </summary>
        private static bool IsHashEntryName(string entryName)
        {
            // Callers guarantee at least three characters. "abc.AF" gives "abc" and passes;
            // "...AF" gives ".." and fails; any name with a path separator fails.
            var hash = entryName.Substring(0, entryName.Length - 3);
            return hash.Length > 0
                && hash != "."
                && hash != ".."
                && hash.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
                && hash.IndexOf(Path.DirectorySeparatorChar) < 0
                && hash.IndexOf(Path.AltDirectorySeparatorChar) < 0
                && hash.IndexOf('\\') < 0;
        }

        /// <summary>
        /// Creates a unique key for bundle tracking.
        /// </summary>
        private static string GetBundleKey(string releaseName, string bundleName)
        {
            // Keys use "/" between the names, so a release named "a/b" with bundle "c" and release
            // "a" with bundle "b/c" produce the same key.
            return $"{releaseName}/{bundleName}";
        }

        /// <summary>
        /// Checks if a bundle has already been extracted.
        /// </summary>
        public bool IsBundleExtracted(string releaseName, string bundleName)
        {
            var key = GetBundleKey(releaseName, bundleName);
            // Reflects only this instance's in-memory set; it does not inspect the cache on disk.
            return _extractedBundles.ContainsKey(key);
        }

        /// <summary>
        /// Clears the bundle extraction tracking (useful for testing or cache invalidation).
        /// </summary>
        public void ClearBundleExtractionTracking()
        {
            // Only the extracted set is cleared; in-flight downloads and progress entries stay.
            // Later requests download again, while cache files that already exist are still
            // skipped entry by entry.
            _extractedBundles.Clear();
            _logger.Debug("Cleared bundle extraction tracking");
        }
        
        /// <summary>
        /// Gets the download progress for a bundle.
        /// </summary>
        public FileDownloadDetails? GetBundleDownloadProgress(string releaseName, string bundleName)
        {
            var key = GetBundleKey(releaseName, bundleName);
            // Returns the live record that the running download keeps updating, or null when no
            // run is active for the key.
            return _bundleDownloadProgress.TryGetValue(key, out var progress) ? progress : null;
        }
    }
}
