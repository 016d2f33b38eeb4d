using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BRIVENO.SimAtlas.Application.Services;
using BRIVENO.SimAtlas.Domain.Models;
using BRIVENO.SimAtlas.Shared;
using Serilog;

namespace BRIVENO.SimAtlas.Infrastructure.Services;

/// <summary>
/// Service for managing local cache operations, including file storage, retrieval, and cleanup.
/// </summary>
public class LocalCacheService : ILocalCacheService
{
    /// <summary>
    /// Read once in the constructor, so a later change to the cache path in user settings has no
    /// effect on this instance.
    /// </summary>
    private readonly string _cacheDirectory;
    private readonly IFileSystemCache _fileSystemCache;


    /// <summary>
    /// Initializes a new instance of the <see cref="LocalCacheService"/> class.
    /// </summary>
    /// <param name="userSettingsService">The user settings service to get the cache directory from.</param>
    /// <param name="fileSystemCache">The file system cache service for optimized file operations.</param>
    public LocalCacheService(IUserSettingsService userSettingsService, IFileSystemCache fileSystemCache)
    {
        // No null check here, unlike the file system cache argument, so a null settings service
        // fails with a NullReferenceException rather than an ArgumentNullException.
        _cacheDirectory = userSettingsService.Current.CachePath;
        _fileSystemCache = fileSystemCache ?? throw new ArgumentNullException(nameof(fileSystemCache));
    }

    /// <summary>
    /// Gets the absolute file path for a FileNode using MD5 hash and subfolder preference.
    /// </summary>
    /// <param name="node">The file node.</param>
    /// <param name="subfolder">The subfolder (e.g., "GEN", "ATCCOM", defaults to "GEN").</param>
    /// <param name="absolutePath">The absolute file path if found.</param>
    /// <returns>True if the file exists in cache at the expected location, false otherwise.</returns>
    public bool GetCacheFilePath(
        FileNode node,
        string subfolder,
        out string absolutePath)
    {
        // Validate inputs
        if (string.IsNullOrEmpty(node.MD5) || node.MD5.Length < 2)
        {
            // An empty or one-character MD5 throws rather than returning false, so callers must be
            // ready for an exception and not only a false result.
            throw new InvalidOperationException("MD5 hash must be at least 2 characters long.");
        }

        if (string.IsNullOrEmpty(subfolder))
        {
            // Both null and empty fall back to "GEN", so the two overloads never build a path
            // directly under the cache root from a node.
            subfolder = "GEN"; // Default subfolder
        }

        // Build expected cache path: {cacheDirectory}/{subfolder}/{md5hash}
        // The path is assigned even when the file is missing, so callers can use it as a download
        // target after a false result.
        absolutePath = Path.Combine(_cacheDirectory, subfolder, node.MD5);

        // Check if file exists at expected location using file system cache
        return _fileSystemCache.FileExists(absolutePath);
    }

    /// <summary>
    /// Gets the absolute file path for a relative path inside the "abs" cache subfolder.
    /// </summary>
    /// <param name="relativePath">The relative path of the file.</param>
    /// <param name="absolutePath">The absolute file path.</param>
    /// <returns>True if the file exists in cache at the expected location, false otherwise.</returns>
    public bool GetCacheFilePath(
        string relativePath,
        out string absolutePath)
    {
        // Path.Combine discards the earlier parts if relativePath is rooted, so a rooted value
        // resolves outside the "abs" folder.
        absolutePath = Path.Combine(_cacheDirectory, "abs", relativePath);
        return _fileSystemCache.FileExists(absolutePath);
    }

    /// <summary>
    /// Deletes a specific file from the cache.
    /// </summary>
    /// <param name="node">The file node.</param>
    /// <param name="subfolder">The subfolder.</param>
    /// <returns>True if the file was deleted successfully or didn't exist, false if deletion failed.</returns>
    public bool DeleteCacheFile(FileNode node, string subfolder)
    {
        try
        {
            // A missing file skips the delete and falls through to return true, so "not there"
            // counts as success.
            if (GetCacheFilePath(node, subfolder, out var filePath))
            {
                File.Delete(filePath);
                // Invalidation must follow the delete; without it FileExists could keep answering
                // true from the cached entry.
                _fileSystemCache.InvalidatePath(filePath);
                Log.Information("Deleted cached file for FileNode: {MD5}", node.MD5);
                
                // Cleanup empty directory after deletion
                CleanupEmptyDirectory(Path.GetDirectoryName(filePath));
            }
            return true;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to delete cached file for FileNode: {MD5}", node.MD5);
            // Failures are logged and turned into false; no exception reaches the caller.
            return false;
        }
    }

    /// <summary>
    /// Deletes a specific file from the cache using relative path.
    /// </summary>
    /// <param name="relativePath">The relative path of the file to delete.</param>
    /// <returns>True if the file was deleted successfully or didn't exist, false if deletion failed.</returns>
    public bool DeleteCacheFile(string relativePath)
    {
        try
        {
            if (GetCacheFilePath(relativePath, out var filePath))
            {
                File.Delete(filePath);
                _fileSystemCache.InvalidatePath(filePath);
                Log.Information("Deleted cached file for relative path: {RelativePath}", relativePath);
                
                // Cleanup empty directory after deletion
                CleanupEmptyDirectory(Path.GetDirectoryName(filePath));
            }
            return true;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to delete cached file for relative path: {RelativePath}", relativePath);
            return false;
        }
    }

    /// <summary>
    /// Gets the total size of all cached files in bytes.
    /// </summary>
    /// <returns>Total cache size in bytes.</returns>
    public long GetCacheSize()
    {
        try
        {
            if (!Directory.Exists(_cacheDirectory))
                return 0;

            var directory = new DirectoryInfo(_cacheDirectory);
            // Any unreadable file or folder during enumeration aborts the whole sum, and the catch
            // below then reports 0 rather than a partial total.
            return directory.EnumerateFiles("*", SearchOption.AllDirectories).Sum(file => file.Length);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to calculate cache size");
            return 0;
        }
    }

    /// <summary>
    /// Clears all files from the cache directory.
    /// </summary>
    /// <returns>True if cache was cleared successfully, false otherwise.</returns>
    public bool ClearCache()
    {
        try
        {
            // A missing cache directory counts as already cleared.
            if (!Directory.Exists(_cacheDirectory))
                return true;

            var directory = new DirectoryInfo(_cacheDirectory);
            
            // Delete all files first
            foreach (var file in directory.EnumerateFiles("*", SearchOption.AllDirectories))
            {
                try
                {
                    // Per-file failures are logged and skipped, so the method can return true
                    // while files remain.
                    file.Delete();
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "Failed to delete file during cache clear: {FilePath}", file.FullName);
                }
            }

            // Then delete empty directories (from deepest to shallowest)
            foreach (var subDir in directory.EnumerateDirectories("*", SearchOption.AllDirectories)
                .OrderByDescending(d => d.FullName.Length))
            {
                try
                {
                    // Folders still holding files that failed to delete are left in place rather
                    // than removed recursively.
                    if (!subDir.EnumerateFileSystemInfos().Any())
                    {
                        subDir.Delete();
                    }
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "Failed to delete empty directory during cache clear: {DirectoryPath}", subDir.FullName);
                }
            }

            // Invalidate file system cache after clearing all files
            _fileSystemCache.Clear();
            Log.Information("Cache cleared successfully");
            return true;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to clear cache");
            return false;
        }
    }

    /// <summary>
    /// Clears all files from a specific subfolder in the cache directory.
    /// </summary>
    /// <param name="subfolder">The subfolder to clear</param>
    /// <returns>True if cache subfolder was cleared successfully, false otherwise.</returns>
    public bool ClearCacheFolder(string subfolder)
    {
        try
        {
            if (string.IsNullOrEmpty(subfolder))
            {
                Log.Warning("Cannot clear cache folder: subfolder is null or empty");
                // Rejected because an empty name would make the combined path the cache root and
                // clear everything.
                return false;
            }

            var subfolderPath = Path.Combine(_cacheDirectory, subfolder);
            
            if (!Directory.Exists(subfolderPath))
            {
                Log.Debug("Cache subfolder does not exist: {SubfolderPath}", subfolderPath);
                // A missing subfolder is treated as success.
                return true; // Already clear
            }

            var directory = new DirectoryInfo(subfolderPath);
            
            // Delete all files first
            foreach (var file in directory.EnumerateFiles("*", SearchOption.AllDirectories))
            {
                try
                {
                    file.Delete();
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "Failed to delete file during subfolder cache clear: {FilePath}", file.FullName);
                }
            }

            // Then delete empty directories (from deepest to shallowest)
            foreach (var subDir in directory.EnumerateDirectories("*", SearchOption.AllDirectories)
                .OrderByDescending(d => d.FullName.Length))
            {
                try
                {
                    if (!subDir.EnumerateFileSystemInfos().Any())
                    {
                        subDir.Delete();
                    }
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "Failed to delete empty directory during subfolder cache clear: {DirectoryPath}", subDir.FullName);
                }
            }

            // Finally try to delete the subfolder itself if it's empty
            try
            {
                // Unlike ClearCache, the subfolder itself is removed when nothing is left in it.
                if (!directory.EnumerateFileSystemInfos().Any())
                {
                    directory.Delete();
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Failed to delete empty subfolder: {SubfolderPath}", subfolderPath);
            }

            // Invalidate file system cache for the cleared subfolder
            _fileSystemCache.InvalidateDirectory(subfolderPath);
            Log.Information("Cache subfolder cleared successfully: {Subfolder}", subfolder);
            return true;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to clear cache subfolder: {Subfolder}", subfolder);
            return false;
        }
    }

    /// <summary>
    /// Gets a unique temporary file path within the cache directory.
    /// </summary>
    /// <param name="prefix">Optional prefix for the temporary file name.</param>
    /// <returns>A unique temporary file path.</returns>
    public string GetTempFilePath(string? prefix = null)
    {
        var tempDir = Path.Combine(_cacheDirectory, "temp");
        // CreateDirectory also creates any missing parent, including the cache root.
        if (!Directory.Exists(tempDir))
            Directory.CreateDirectory(tempDir);

        // The GUID comes first so names stay unique whatever the prefix; for example prefix "pkg"
        // gives "{guid}_pkg.tmp". An empty prefix still adds the underscore.
        var fileName = prefix != null 
            ? $"{Guid.NewGuid()}_{prefix}.tmp"
            : $"{Guid.NewGuid()}.tmp";
            
        return Path.Combine(tempDir, fileName);
    }

    /// <summary>
    /// Cleans up all temporary files in the cache directory.
    /// </summary>
    /// <returns>True if cleanup was successful, false otherwise.</returns>
    public bool ClearTempFiles()
    {
        try
        {
            var tempDir = Path.Combine(_cacheDirectory, "temp");
            if (!Directory.Exists(tempDir))
            {
                Log.Debug("Temp directory does not exist: {TempDirectory}", tempDir);
                return true; // Already clean
            }

            var directory = new DirectoryInfo(tempDir);
            // Only files are removed; the temp folder and any subfolders stay in place.
            foreach (var file in directory.EnumerateFiles("*", SearchOption.AllDirectories))
            {
                try
                {
                    file.Delete();
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "Failed to delete temp file: {FilePath}", file.FullName);
                }
            }

            // Invalidate file system cache for temp directory
            _fileSystemCache.InvalidateDirectory(tempDir);
            Log.Information("Temp files cleared successfully");
            return true;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to clear temp files");
            return false;
        }
    }

    /// <summary>
    /// Scans the cache directory for extensionless files and verifies their MD5 hash.
    /// Files with hashes that don't match their filenames will be deleted.
    /// </summary>
    /// <param name="progress">Optional progress reporter for tracking scan progress.</param>
    /// <returns>True if all verified files were valid, false if any files were deleted due to hash mismatch.</returns>
    public bool ScanCacheIntegrity(IProgress<int>? progress)
    {
        try
        {
            if (!Directory.Exists(_cacheDirectory))
            {
                Log.Debug("Cache directory does not exist: {CacheDirectory}", _cacheDirectory);
                progress?.Report(100);
                return true; // No cache directory, consider valid
            }

            var directory = new DirectoryInfo(_cacheDirectory);
            // Only names without a dot are treated as hash-named cache files; temp ".tmp" files
            // and other files with extensions are never checked or deleted here.
            var extensionlessFiles = directory.EnumerateFiles("*", SearchOption.AllDirectories)
                .Where(file => !file.Name.Contains('.'))
                .ToList();

            if (!extensionlessFiles.Any())
            {
                Log.Information("No extensionless files found in cache directory");
                progress?.Report(100);
                return true;
            }

            bool allFilesValid = true;
            int totalFiles = extensionlessFiles.Count;

            int processed = 0;
            int validFiles = 0;
            int invalidFiles = 0;

            Log.Information("Starting cache integrity scan for {TotalFiles} extensionless files", totalFiles);

            // Compute a sensible degree of parallelism (prefer leaving one core free)
            var parallelOptions = new System.Threading.Tasks.ParallelOptions
            {
                MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount - 1)
            };

            // One lock guards all counters and the progress report, so reports come in processed
            // order and never go backwards.
            var countersLock = new object();

            System.Threading.Tasks.Parallel.ForEach(extensionlessFiles, parallelOptions, file =>
            {
                try
                {
                    var expectedMd5 = file.Name;
                    // The file name itself is the expected hash; a mismatch deletes the file
                    // inside this call.
                    bool isValid = HashVerifier.VerifyFileHash(file.FullName, expectedMd5, verifyHash: true, deleteOnFailure: true);

                    // Update shared counters in a thread-safe way
                    lock (countersLock)
                    {
                        if (isValid)
                        {
                            validFiles++;
                        }
                        else
                        {
                            invalidFiles++;
                            allFilesValid = false;
                        }

                        processed++;

                        // Report progress at intervals to avoid excessive overhead
                        if (processed % 10 == 0 || processed == totalFiles)
                        {
                            int progressPercentage = (int)Math.Round((processed * 100.0) / totalFiles);
                            progress?.Report(progressPercentage);
                        }
                    }

                    if (!isValid)
                    {
                        // HashVerifier already deletes the file on mismatch, log a warning for visibility
                        Log.Warning("File integrity check failed (file deleted): {FilePath}", file.FullName);
                    }
                }
                catch (Exception ex)
                {
                    // An exception counts as invalid, but the file may still exist because
                    // deletion only happens inside the verifier.
                    lock (countersLock)
                    {
                        invalidFiles++;
                        allFilesValid = false;
                        processed++;

                        if (processed % 10 == 0 || processed == totalFiles)
                        {
                            int progressPercentage = (int)Math.Round((processed * 100.0) / totalFiles);
                            progress?.Report(progressPercentage);
                        }
                    }

                    Log.Error(ex, "Error verifying file integrity: {FilePath}", file.FullName);
                }
            });

            // Ensure progress is reported as complete
            progress?.Report(100);

            // Invalidate file system cache if any files were deleted
            if (invalidFiles > 0)
            {
                // Invalidated once for the whole root after the parallel loop instead of per file
                // from inside the workers.
                _fileSystemCache.InvalidateDirectory(_cacheDirectory);
                Log.Debug("Invalidated file system cache after integrity scan deleted {InvalidFiles} files", invalidFiles);
            }

            Log.Information("Cache integrity scan completed. Valid: {ValidFiles}, Invalid: {InvalidFiles}, Total: {TotalFiles}",
                validFiles, invalidFiles, totalFiles);

            // False means at least one file failed or threw, not that the scan itself failed.
            return allFilesValid;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to scan cache integrity");
            progress?.Report(100); // Ensure progress is marked complete even on error
            return false;
        }
    }

    /// <summary>
    /// Attempts to cleanup an empty directory if it exists and is empty.
    /// </summary>
    /// <param name="directoryPath">Path to the directory to cleanup.</param>
    private void CleanupEmptyDirectory(string? directoryPath)
    {
        if (string.IsNullOrEmpty(directoryPath) || !Directory.Exists(directoryPath))
        {
            return;
        }

        try
        {
            // Don't clean up the main cache directory itself
            if (Path.GetFullPath(directoryPath).Equals(Path.GetFullPath(_cacheDirectory), StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // Check if directory is empty
            if (!Directory.EnumerateFileSystemEntries(directoryPath).Any())
            {
                Directory.Delete(directoryPath);
                Log.Debug("Cleaned up empty directory: {DirectoryPath}", directoryPath);
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Failed to cleanup empty directory: {DirectoryPath}", directoryPath);
        }
    }

    /// <summary>
    /// Clears cache files for only existing packages, preserving files for packages not currently installed.
    /// Only processes folders for packages that still exist.
    /// </summary>
    /// <param name="md5HashesByPackageId">Dictionary mapping package IDs to valid MD5 hashes (only for existing packages).</param>
    /// <param name="progress">Progress reporter (0-100).</param>
    /// <returns>Cleanup result with statistics.</returns>
    public async Task<CacheCleanupResult> ClearUnusedFilesAsync(
        Dictionary<int, HashSet<string>> md5HashesByPackageId,
        IProgress<int>? progress)
    {
        var result = new CacheCleanupResult
        {
            FoldersDeleted = 0,
            FilesDeleted = 0,
            BytesFreed = 0
        };

        try
        {
            if (!Directory.Exists(_cacheDirectory))
            {
                Log.Debug("Cache directory does not exist: {CacheDirectory}", _cacheDirectory);
                progress?.Report(100);
                return result;
            }

            // Run the actual cleanup on a background thread
            await Task.Run(() =>
            {
                var cacheDir = new DirectoryInfo(_cacheDirectory);
                // Only top-level folders whose names are all digits are package folders; "GEN",
                // "abs" and "temp" are never touched.
                var packageFolders = cacheDir.GetDirectories().Where(dir => dir.Name.All(char.IsDigit)).ToList();

                if (packageFolders.Count == 0)
                {
                    Log.Information("No package folders found in cache directory");
                    progress?.Report(100);
                    return;
                }

                Log.Information("Starting cache cleanup for {FolderCount} package folders", packageFolders.Count);

                // Process each package folder
                int processedFolders = 0;
                int totalFolders = packageFolders.Count;

                foreach (var packageFolder in packageFolders)
                {
                    try
                    {
                        // Digit-only names can still fail int parsing, for example when too long
                        // to fit in an int.
                        if (!int.TryParse(packageFolder.Name, out var packageId))
                        {
                            Log.Warning("Skipping folder with invalid package ID format: {FolderName}",
                                packageFolder.Name);
                            continue;
                        }

                        // A package missing from the dictionary is treated as uninstalled and its
                        // folder as orphaned.
                        if (!md5HashesByPackageId.ContainsKey(packageId))
                        {
                            ProcessOrphanedPackageFolder(packageFolder, packageId, result);
                            continue;
                        }

                        var validHashes = md5HashesByPackageId[packageId];
                        ProcessExistingPackageFolder(packageFolder, packageId, validHashes, result);
                    }
                    catch (Exception ex)
                    {
                        // One failing folder is logged and the loop moves on to the next.
                        Log.Error(ex, "Error processing package folder: {FolderName}", packageFolder.Name);
                    }
                    finally
                    {
                        processedFolders++;
                        // Report progress periodically
                        if (processedFolders % 5 == 0 || processedFolders == totalFolders)
                        {
                            // With 12 folders this reports 42, 83 and 100 percent.
                            int progressPercentage = (int)Math.Round((processedFolders * 100.0) / totalFolders);
                            progress?.Report(progressPercentage);
                        }
                    }
                }

                // Ensure progress is reported as complete
                progress?.Report(100);

                Log.Information(
                    "Cache cleanup completed. Folders deleted: {FoldersDeleted}, Files deleted: {FilesDeleted}, Bytes freed: {BytesFreed}",
                    result.FoldersDeleted, result.FilesDeleted, result.BytesFreed);
            });

            return result;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to clear unused cache files");
            progress?.Report(100); // Ensure progress is marked complete even on error
            // Unlike the other operations, this one rethrows after logging, so callers must handle
            // the exception.
            throw;
        }
    }

    /// <summary>
    /// Processes a package folder that has no corresponding package in the database.
    /// </summary>
    private void ProcessOrphanedPackageFolder(DirectoryInfo packageFolder, int packageId, CacheCleanupResult result)
    {
        var allFiles = packageFolder.GetFiles("*", SearchOption.AllDirectories);

        // The whole folder is removed only when every file in it passes the cache-file check, so
        // files of unknown kind are never deleted with it.
        if (allFiles.All(f => FileTransferUtility.IsValidCacheFile(f.FullName)))
        {
            DeleteEntirePackageFolder(packageFolder, packageId, result);
            return;
        }

        Log.Warning("Package folder {PackageId} contains non-cache files, skipping folder deletion for safety. Only valid orphaned cache files within this folder will be deleted.", 
            packageId);
        DeleteOrphanedCacheFilesInFolder(allFiles, packageId, result);
        // Only the top folder is checked for emptiness; emptied subfolders inside it stay.
        CleanupEmptyDirectory(packageFolder.FullName);
    }

    /// <summary>
    /// Deletes orphaned cache files from a folder that cannot be safely deleted as a whole.
    /// </summary>
    private void DeleteOrphanedCacheFilesInFolder(FileInfo[] files, int packageId, CacheCleanupResult result)
    {
        foreach (var file in files)
        {
            try
            {
                if (!FileTransferUtility.IsValidCacheFile(file.FullName))
                {
                    Log.Debug("Skipping non-cache file in orphaned package folder: {FilePath}", file.FullName);
                    continue;
                }

                // The size is read before the delete, because Length fails once the file is gone.
                long fileSize = file.Length;
                file.Delete();
                _fileSystemCache.InvalidatePath(file.FullName);
                result.FilesDeleted++;
                result.BytesFreed += fileSize;
                Log.Debug("Deleted orphaned cache file: {PackageId}/{FileName}, freed {Size} bytes", 
                    packageId, file.Name, fileSize);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Failed to delete file: {FilePath}", file.FullName);
            }
        }
    }

    /// <summary>
    /// Deletes an entire orphaned package folder.
    /// </summary>
    private void DeleteEntirePackageFolder(DirectoryInfo packageFolder, int packageId, CacheCleanupResult result)
    {
        Log.Information("Deleting orphaned package folder: {PackageId}", packageId);
        
        // Measured before deleting, since nothing is left to measure afterwards; the folder's
        // files are added to BytesFreed, not to FilesDeleted.
        long folderSize = CalculateDirectorySizeHelper(packageFolder.FullName);
        
        try
        {
            packageFolder.Delete(true);
            _fileSystemCache.InvalidateDirectory(packageFolder.FullName);
            result.FoldersDeleted++;
            result.BytesFreed += folderSize;
            
            Log.Information("Deleted package folder {PackageId}, freed {Size} bytes", packageId, folderSize);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to delete package folder: {PackageId}", packageId);
        }
    }

    /// <summary>
    /// Processes an existing package folder by cleaning up unused files.
    /// </summary>
    private void ProcessExistingPackageFolder(DirectoryInfo packageFolder, int packageId,
        HashSet<string> validHashes, CacheCleanupResult result)
    {
        // Only files directly in the package folder are checked; subfolders are left as they are.
        var files = packageFolder.GetFiles();
        
        foreach (var file in files)
        {
            try
            {
                if (!FileTransferUtility.IsValidCacheFile(file.FullName))
                {
                    Log.Debug("Skipping non-cache file in package {PackageId}: {FilePath}", 
                        packageId, file.FullName);
                    continue;
                }

                var fileName = file.Name;
                
                // Names are compared exactly as stored, so matching depends on the case used by
                // the dictionary's set and its comparer.
                if (!validHashes.Contains(fileName))
                {
                    long fileSize = file.Length;
                    file.Delete();
                    _fileSystemCache.InvalidatePath(file.FullName);
                    result.FilesDeleted++;
                    result.BytesFreed += fileSize;
                    
                    Log.Debug("Deleted orphaned cache file: {PackageId}/{FileName}, freed {Size} bytes", 
                        packageId, fileName, fileSize);
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Failed to delete file: {FilePath}", file.FullName);
            }
        }

        CleanupEmptyDirectory(packageFolder.FullName);
    }

    /// <summary>
    /// Calculates the total size of a directory in bytes.
    /// </summary>
    private static long CalculateDirectorySizeHelper(string directoryPath)
    {
        if (!Directory.Exists(directoryPath))
            return 0;

        long size = 0;
        try
        {
            var directory = new DirectoryInfo(directoryPath);
            foreach (var file in directory.EnumerateFiles("*", SearchOption.AllDirectories))
            {
                try
                {
                    // Inaccessible or vanished files are skipped, so the size may come out lower
                    // than the real folder.
                    size += file.Length;
                }
                catch (UnauthorizedAccessException)
                {
                    // Skip files we can't access
                }
                catch (FileNotFoundException)
                {
                    // File was deleted while we were calculating
                }
            }
        }
        catch (UnauthorizedAccessException)
        {
            // Skip directories we can't access
        }
        catch (DirectoryNotFoundException)
        {
            // Directory was deleted while we were calculating
        }

        return size;
    }
}
