/*
 * Resolves package files to readable streams. It downloads a file into a local cache when it is
 * absent, unpacks gzip content in place and wraps encrypted content in a decrypting stream. Cache
 * lookups and deletions go through the local cache service, download progress goes through the
 * file state service, and branch and key lookups go through the package manager. Failures that
 * IsRetryableException judges permanent are remembered per FileNode in _failedFiles, so later
 * ResolveFileAsync calls rethrow them at once until ClearFailedFiles removes them for that node's
 * branch. Some failures are also reported through FileAccessErrorOccurred when the node's branch
 * and simulator version resolve.
 */
using BRIVENO.SimAtlas.Application.Services;
using BRIVENO.SimAtlas.Domain.Models;
using BRIVENO.SimAtlas.Domain.Repositories;
using BRIVENO.SimAtlas.Domain.Events;
using BRIVENO.SimAtlas.Infrastructure.security;
using BRIVENO.SimAtlas.Shared;
using Serilog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace BRIVENO.SimAtlas.Infrastructure.Repositories;

public partial class FileRepository : IFileRepository
{
    private readonly ILocalCacheService _localCacheService;
    private readonly IRemoteFileFetcher _remoteFileFetcher;
    private readonly IFileNodePackageManager _fileNodePackageManager;
    private readonly IFileStateService _fileStateService;
    private readonly IBundleDownloadService _bundleDownloadService;
    /// <summary>
    /// Keyed by FileNode, so lookups depend on its equality. Entries are added with TryAdd, which
    /// keeps the first exception, and are removed only by ClearFailedFiles.
    /// </summary>
    private readonly ConcurrentDictionary<FileNode, Exception> _failedFiles = new();

    // Event for error notifications
    public event EventHandler<FileAccessErrorEventArgs>? FileAccessErrorOccurred;

    /// <summary>
    /// Every dependency is required; a null argument fails here rather than at first use.
    /// </summary>
    public FileRepository(
        ILocalCacheService localCacheService,
        IRemoteFileFetcher remoteFileFetcher,
        IFileNodePackageManager fileNodePackageManager,
        IFileStateService fileStateService,
        IBundleDownloadService bundleDownloadService)
    {
        _localCacheService = localCacheService ?? throw new ArgumentNullException(nameof(localCacheService));
        _remoteFileFetcher = remoteFileFetcher ?? throw new ArgumentNullException(nameof(remoteFileFetcher));
        _fileNodePackageManager = fileNodePackageManager ?? throw new ArgumentNullException(nameof(fileNodePackageManager));
        _fileStateService = fileStateService ?? throw new ArgumentNullException(nameof(fileStateService));
        _bundleDownloadService = bundleDownloadService ?? throw new ArgumentNullException(nameof(bundleDownloadService));
    }

    /// <summary>
    /// GetCacheFilePath yields the absolute path even on a miss, and that same path is the download
    /// target, so both branches return one location.
    /// </summary>
    public async Task<string> AssureFileAsync(string relativePath, DownloadPriority priority)
    {
        if (_localCacheService.GetCacheFilePath(relativePath, out var absolutePath))
        {
            return absolutePath;
        }

        var options = new DownloadOptions
        {
            Priority = priority
        };

        await _remoteFileFetcher.DownloadAsync(relativePath, absolutePath, options);

        return absolutePath; 
    }

    public async Task<string> AssureFileAsync(string relativePath)
    {
        return await AssureFileAsync(relativePath, DownloadPriority.Normal); // Default to Normal priority
    }

    public async Task<string> AssureFileAsync(FileNode node)
    {
        return await AssureFileAsync(node, DownloadPriority.Normal); // Default to Normal priority
    }

    public bool IsFileAvailOffline(FileNode node)
    {
        return _fileStateService.IsFileAvailableOffline(node);
    }

    public async Task<Stream> ResolveFileAsync(string relativePath, string keyIndex)
    {
        // Upper-casing before the lookup makes mixed-case callers share one cache entry: a/b.dat
        // and A/B.DAT both resolve to A/B.DAT.
        relativePath = relativePath.ToUpperInvariant();

        var absolutePath = await AssureFileAsync(relativePath);
        
        // Check if the file is gzipped and decompress it
        if (GzipUtils.IsGzipped(absolutePath))
        {
            try
            {
                // Source and destination are the same path, so the cached copy itself is replaced
                // by its decompressed content.
                GzipUtils.UnzipFile(absolutePath, absolutePath);
                Log.Debug("Successfully decompressed GZIP file at {AbsolutePath}", absolutePath);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to decompress GZIP file at {AbsolutePath}", absolutePath);
                throw;
            }
        }

        if (CryptoUtils.IsEncryptedFile(absolutePath))
        {
            throw new NotImplementedException("Decryption not implemented for this file type.");
        }
        
        // FileShare.Read lets several readers hold the same cached file open at once.
        return new FileStream(absolutePath, FileMode.Open, FileAccess.Read, FileShare.Read);
    }

    /// <summary>
    /// The early rethrow sits outside the try, so a remembered failure neither re-enters the error
    /// handling below nor raises FileAccessErrorOccurred again.
    /// </summary>
    public async Task<Stream> ResolveFileAsync(FileNode node)
    {
        // Check if this file has previously failed with a non-retryable error
        if (_failedFiles.TryGetValue(node, out var previousException))
        {
            Log.Debug("File {FileName} previously failed with non-retryable error, not retrying", node.Name);
            throw previousException;
        }

        try
        {
            var absolutePath = await AssureFileAsync(node);
            
            // Check if the file is gzipped and decompress it
            if (GzipUtils.IsGzipped(absolutePath))
            {
                try
                {
                    GzipUtils.UnzipFile(absolutePath, absolutePath);
                    Log.Debug("Successfully decompressed GZIP file at {AbsolutePath} for FileNode {MD5}", absolutePath, node.MD5);
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Failed to decompress GZIP file at {AbsolutePath} for FileNode {MD5}", absolutePath, node.MD5);
                    throw;
                }
            }

            // The node's Encrypted flag decides decryption here, whereas the path overload
            // inspects the file contents.
            if (node.Encrypted)
            {
                try
                {
                    // The key is disposed when this block is left, after its bytes have been taken
                    // with ToArray for the decrypting stream.
                    using var key = await _fileNodePackageManager.GetDecryptionKey(node);

                    if (key is null)
                    {
                        throw new InvalidOperationException("Decryption key is null for the file node.");
                    }

                    return new OnDemandDecryptionStreamNI(
                        new FileStream(absolutePath, FileMode.Open, FileAccess.Read, FileShare.Read),
                        key.Data.ToArray());
                }
                catch (InvalidOperationException ex) when (ex.Message.Contains("Decryption failed") || ex.Message.Contains("success header not found"))
                {
                    // These are non-retryable errors - the file is corrupted or has incompatible encryption
                    _failedFiles.TryAdd(node, ex);
                    // Because the node is now in _failedFiles, the outer catch that receives the
                    // rethrow neither caches it again nor raises a second event.
                    Log.Error(ex, "VFS: Failed to resolve file {FileName} - added to failed files cache", node.GetFullRelativePath());
                    
                    // Notify error for UI display
                    var branch = _fileNodePackageManager.GetBranch(node);
                    // The event needs both a branch and a simulator version; without either, the
                    // failure is only logged.
                    if (branch is not null)
                    {
                        var simulatorVersion = GetSimulatorVersionForBranch(branch);
                        if (simulatorVersion.HasValue)
                        {
                            FileAccessErrorOccurred?.Invoke(this, new FileAccessErrorEventArgs(
                                branch,
                                ex,
                                node.GetFullRelativePath(),
                                simulatorVersion.Value));
                        }
                    }
                    
                    throw;
                }
            }

            return new FileStream(absolutePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        }
        catch (Exception ex)
        {
            // Cache non-retryable errors to prevent repeated attempts
            if (!_failedFiles.ContainsKey(node) && !IsRetryableException(ex))
            {
                // For example, an HttpRequestException whose message contains 404 is cached here,
                // while an IOException is not.
                _failedFiles.TryAdd(node, ex);
                Log.Error(ex, "VFS: Failed to resolve file {FileName} - added to failed files cache", node.GetFullRelativePath());
            }
            
            // If the error was not cached as non-retryable, notify the UI
            if (!_failedFiles.ContainsKey(node))
            {
                // Only errors left out of _failedFiles reach this point, that is, retryable ones;
                // a non-retryable error cached just above is logged but not raised as an event.
                var branch = _fileNodePackageManager.GetBranch(node);
                if (branch is not null)
                {
                    var simulatorVersion = GetSimulatorVersionForBranch(branch);
                    if (simulatorVersion.HasValue)
                    {
                        FileAccessErrorOccurred?.Invoke(this, new FileAccessErrorEventArgs(
                            branch,
                            ex,
                            node.GetFullRelativePath(),
                            simulatorVersion.Value));
                    }
                }
            }
            
            // The original exception propagates in every case; the caching only affects later
            // calls.
            throw;
        }
    }

    public FileDownloadDetails GetDownloadDetails(FileNode node)
    {
        return _fileStateService.GetFileState(node);
    }

    public void RefreshDownloadDetailsCache()
    {
        _fileStateService.RefreshFileStates();
    }

    public IDictionary<FileNode, FileDownloadDetails> GetAllDownloadDetails()
    {
        return _fileStateService.GetAllFileStates();
    }

    public bool DeleteCachedFile(FileNode node)
    {
        try
        {
            // Throws through AssurePackageId when the node has no branch; the catch turns that
            // into a false return.
            var success = _localCacheService.DeleteCacheFile(node, AssurePackageId(node));
            // File state is reset only after the cache service reports success, so a failed delete
            // leaves the recorded progress intact.
            if (success)
            {
                _fileStateService.MarkFileDeleted(node);
                Log.Information("Successfully deleted cached file and reset progress for FileNode: {MD5}", node.MD5);
            }
            return success;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to delete cached file for FileNode: {MD5}", node.MD5);
            return false;
        }
    }

    public bool DeleteCachedFile(string relativePath)
    {
        try
        {
            // Unlike the FileNode overload, this does not update file states; any exception
            // becomes false.
            return _localCacheService.DeleteCacheFile(relativePath);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to delete cached file for relative path: {RelativePath}", relativePath);
            return false;
        }
    }

    public long GetCacheSize()
    {
        return _localCacheService.GetCacheSize();
    }

    public bool ClearCache()
    {
        try
        {
            var success = _localCacheService.ClearCache();
            if (success)
            {
                // Download states are cleared only after the cache reports success; this method
                // does not touch _failedFiles.
                _fileStateService.ClearAllFileStates();
                Log.Information("Successfully cleared cache and reset all download progress");
            }
            return success;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to clear cache");
            return false;
        }
    }

    /// <summary>
    /// Returns the package id of the node's branch as a string. A node with no branch gives null
    /// and the first exception; the second check only catches an id whose ToString is empty.
    /// </summary>
    private string AssurePackageId(FileNode node)
    {
        var packageId = _fileNodePackageManager.GetBranch(node)?.Package.Id.ToString();
        if (packageId is null)
        {
            throw new InvalidOperationException("Package ID is not set for the file node.");
        }
        if (string.IsNullOrEmpty(packageId))
        {
            throw new InvalidOperationException("Release ID is not set for the file node.");
        }
        return packageId;
    }

    /// <summary>
    /// Determines the simulator version for a given branch by checking which simulator versions contain this branch.
    /// </summary>
    /// <param name="branch">The branch to check.</param>
    /// <returns>The simulator version, or null if not found.</returns>
    private SimulatorVersion? GetSimulatorVersionForBranch(Domain.Models.Server.Branch branch)
    {
        // Package.Branches maps simulator versions to branch collections, and the first version
        // whose collection contains this branch wins. If one branch is listed under two versions,
        // the dictionary's enumeration order decides.
        foreach (var kvp in branch.Package.Branches)
        {
            if (kvp.Value.Contains(branch))
            {
                return kvp.Key;
            }
        }
        return null;
    }

    /// <summary>
    /// Determines if an exception is retryable (transient errors like network issues).
    /// Non-retryable errors like 404, decryption failures, etc. should not be retried.
    /// </summary>
    /// <param name="ex">The exception to check.</param>
    /// <returns>True if the error is retryable, false otherwise.</returns>
    private static bool IsRetryableException(Exception ex)
    {
        // Check for decryption-related errors first (these are non-retryable)
        if (ex is InvalidOperationException invalidOpEx)
        {
            // These phrases match the catch filter in ResolveFileAsync; other
            // InvalidOperationException messages fall through to the checks below.
            if (invalidOpEx.Message.Contains("Decryption failed") || 
                invalidOpEx.Message.Contains("success header not found"))
            {
                return false;
            }
            
            // If it's wrapping another exception, check the inner exception
            if (invalidOpEx.InnerException != null)
            {
                // Only one level is unwrapped. An InvalidOperationException wrapping an
                // IOException counts as retryable, while one with no inner exception falls to the
                // default arm and does not.
                ex = invalidOpEx.InnerException;
            }
        }
        
        // HTTP errors are judged by message text: a message containing 404 hits the first arm and
        // is permanent, while one with 503 matches none and is retried. Any unlisted type,
        // including an OperationCanceledException that is not a TaskCanceledException, is
        // permanent.
        return ex switch
        {
            HttpRequestException httpEx => httpEx.Message switch
            {
                var msg when msg.Contains("404") || msg.Contains("Not Found") => false,
                var msg when msg.Contains("403") || msg.Contains("Forbidden") => false,
                var msg when msg.Contains("401") || msg.Contains("Unauthorized") => false,
                var msg when msg.Contains("400") || msg.Contains("Bad Request") => false,
                _ => true
            },
            TaskCanceledException => true,
            TimeoutException => true,
            IOException => true,
            _ => false
        };
    }

    /// <summary>
    /// Clears the failed files cache for a specific branch, allowing retry of failed files.
    /// This should be called when switching branches or manually refreshing failed files.
    /// </summary>
    /// <param name="branch">The branch to clear failed files for.</param>
    public void ClearFailedFiles(Domain.Models.Server.Branch branch)
    {
        if (branch is null) throw new ArgumentNullException(nameof(branch));

        // Keys are copied with ToList before anything is removed. A node matches when its branch
        // resolves to the same Id, so nodes whose branch no longer resolves stay in the cache.
        var branchFiles = _failedFiles.Keys
            .Where(node => _fileNodePackageManager.GetBranch(node)?.Id == branch.Id)
            .ToList();

        foreach (var node in branchFiles)
        {
            if (_failedFiles.TryRemove(node, out _))
            {
                Log.Information("Cleared failed file {FileName} from cache for branch {BranchName}", node.Name, branch.Name);
            }
        }

        // The count is of matched nodes, including any that another thread removed first.
        if (branchFiles.Count > 0)
        {
            Log.Information("Cleared {Count} failed files for branch {BranchName}", branchFiles.Count, branch.Name);
        }
    }
}
