/*
 * Downloads files from a CDN by joining a token provider's base URL, the request path and the
 * token, then writing the result to a local target path through a download manager. Any number of
 * gzip layers are unpacked before the file is moved into place. Concurrent calls for one target
 * path share a single lazily started task. Low-priority downloads register a cancellation source
 * in _downloadTracking so CancelAllLowPriorityDownloads can stop them unless a later caller raised
 * their priority. Each download's temporary paths are collected in a bag, also registered per
 * target, and deleted when the download ends or the fetcher is disposed. DownloadToStreamAsync
 * unpacks in memory instead of on disk.
 */
using BRIVENO.SimAtlas.Application.Services;
using BRIVENO.SimAtlas.Domain.Models;
using BRIVENO.SimAtlas.Domain.Providers;
using BRIVENO.SimAtlas.Domain.Repositories;
using BRIVENO.SimAtlas.Shared;
using Serilog;
using System.Collections.Concurrent;
using System.Net.Http;

namespace BRIVENO.SimAtlas.Infrastructure.bunny;
/// <summary>
/// Serves both as the file fetcher and as the branch lifecycle hook whose preload cancellation is
/// routed to CancelAllLowPriorityDownloads.
/// </summary>
public class BunnyFileFetcher : IRemoteFileFetcher, IBranchLifecycleService, IDisposable
{
    private readonly IDownloadManager _downloadManager;
    private readonly ICdnTokenProvider _cdnTokenProvider;
    private readonly IAsyncFileService _asyncFileService;
    private readonly ILocalCacheService _localCacheService;
    /// <summary>
    /// GetOrAdd may build more than one Lazy when calls race, but only the stored one is ever read,
    /// so ProcessDownloadAsync starts once per target path.
    /// </summary>
    private readonly ConcurrentDictionary<string, Lazy<Task>> _activeDownloads = new();
    /// <summary>
    /// Lets Dispose reach the temp files of downloads that are still running; entries are dropped
    /// when the download that created them finishes.
    /// </summary>
    private readonly ConcurrentDictionary<string, ConcurrentBag<string>> _tempFileRegistry = new();
    /// <summary>
    /// Holds entries only for downloads that started at Low priority; priority can only be raised
    /// afterwards.
    /// </summary>
    private readonly ConcurrentDictionary<string, DownloadTrackingInfo> _downloadTracking = new();
    /// <summary>
    /// Caps the number of gzip layers peeled, in both the file and the stream paths.
    /// </summary>
    private const int MaxUnzipAttempts = 100;
    /// <summary>
    /// The loop runs while retryCount &lt;= 3, so there are up to four attempts, with backoff waits
    /// of 2, 4 and 8 seconds between them.
    /// </summary>
    private const int MaxDownloadRetries = 3;
    private bool _isDisposed;

    public BunnyFileFetcher(
        IDownloadManager downloadManager,
        ICdnTokenProvider cdnTokenProvider,
        IAsyncFileService asyncFileService,
        ILocalCacheService localCacheService)
    {
        // Every dependency is required; a null argument fails at construction rather than at the
        // first download.
        _downloadManager = downloadManager ?? throw new ArgumentNullException(nameof(downloadManager));
        _cdnTokenProvider = cdnTokenProvider ?? throw new ArgumentNullException(nameof(cdnTokenProvider));
        _asyncFileService = asyncFileService ?? throw new ArgumentNullException(nameof(asyncFileService));
        _localCacheService = localCacheService ?? throw new ArgumentNullException(nameof(localCacheService));
    }

    /// <inheritdoc/>
    public async Task DownloadAsync(string urlPath, string targetPath)
    {
        // Default options carry whatever priority DownloadOptions defaults to, which decides
        // whether the download can be cancelled as a preload.
        var options = new DownloadOptions();
        await InternalDownloadAsync(urlPath, targetPath, options);
    }

    /// <inheritdoc/>
    public async Task DownloadAsync(string urlPath, string targetPath, DownloadOptions options)
    {
        await InternalDownloadAsync(urlPath, targetPath, options);
    }

    /// <summary>
    /// Neither public overload passes a hash, so through them expectedHash is null and any existing
    /// target file counts as already downloaded.
    /// </summary>
    private async Task InternalDownloadAsync(string urlPath, string targetPath, DownloadOptions options, string? expectedHash = null)
    {
        // The existence check comes before ThrowIfDisposed, so a request for an existing file
        // returns without error even after disposal.
        bool fileExists = await _asyncFileService.ExistsAsync(targetPath);

        if (fileExists)
        {
            // With no hash the file is accepted as is; otherwise hashing runs on the thread pool,
            // and a mismatch falls through to a fresh download.
            bool isValid = expectedHash == null || await Task.Run(() => HashVerifier.VerifyFileHash(targetPath, expectedHash, throwOnMismatch: false, logHashes: true));

            if (isValid)
                return;
        }

        ThrowIfDisposed();

        // Raising CurrentPriority is enough to make CancelAllLowPriorityDownloads skip this entry;
        // the running download keeps the options it started with.
        if (_downloadTracking.TryGetValue(targetPath, out var existingInfo))
        {
            if (options.Priority > existingInfo.CurrentPriority)
            {
                // Only record the upgrade if the existing download could theoretically be cancelled
                // (i.e., we're upgrading the priority meaningfully)
                existingInfo.CurrentPriority = options.Priority;
                Log.Debug("Upgraded download priority for {TargetPath} from {OldPriority} to {NewPriority}",
                    targetPath, existingInfo.OriginalPriority, options.Priority);
            }
        }

        // Concurrent calls for the same target path share one download task, which the Lazy starts
        // once. The first caller to finish clears the entries, unless a newer download has
        // replaced them.
        var downloadTask = _activeDownloads.GetOrAdd(targetPath, _ => new(() =>
            ProcessDownloadAsync(urlPath, targetPath, options, expectedHash)));

        try
        {
            // A failure or cancellation of the shared task is rethrown to every caller awaiting
            // it.
            await downloadTask.Value;
        }
        finally
        {
            if (_activeDownloads.TryRemove(KeyValuePair.Create(targetPath, downloadTask)))
            {
                // ProcessDownloadAsync has already deleted the temp files in its finally, so
                // removing the bag here only drops the registry entry.
                _tempFileRegistry.TryRemove(targetPath, out _);
                _downloadTracking.TryRemove(targetPath, out _);
            }
        }
    }

    /// <summary>
    /// Runs once per shared Lazy: it validates, rechecks the target, builds the URL, then
    /// downloads, unpacks, verifies and moves with retries.
    /// </summary>
    private async Task ProcessDownloadAsync(string urlPath, string targetPath, DownloadOptions options, string? expectedHash = null)
    {
        // Validation runs inside the shared task, so the ArgumentException reaches every waiter
        // through the awaited task.
        if (string.IsNullOrWhiteSpace(urlPath))
            throw new ArgumentException("URL path cannot be null or whitespace.", nameof(urlPath));

        ThrowIfDisposed();

        // Linked to CancellationToken.None, this source is cancelled only by an explicit Cancel
        // from CancelAllLowPriorityDownloads or Dispose; the using disposes it when the method
        // ends.
        using var downloadCts = CancellationTokenSource.CreateLinkedTokenSource(CancellationToken.None);

        // Normal- and high-priority downloads get no tracking entry, so nothing can cancel them
        // mid-transfer.
        if (options.Priority == DownloadPriority.Low)
        {
            _downloadTracking[targetPath] = new DownloadTrackingInfo
            {
                Cts = downloadCts,
                OriginalPriority = DownloadPriority.Low,
                CurrentPriority = DownloadPriority.Low
            };
        }

        var cdnToken = await _cdnTokenProvider.GetTokenAsync();
        if (!cdnToken.IsValid)
            throw new InvalidOperationException("CDN token is invalid or expired.");

        // Without a hash, any existing target ends the download. With a hash, a matching file ends
        // it and a mismatching one is deleted so the fresh copy can take its place.
        if (await _asyncFileService.ExistsAsync(targetPath))
        {
            if (expectedHash != null)
            {
                bool isValid = await Task.Run(() => HashVerifier.VerifyFileHash(targetPath, expectedHash, throwOnMismatch: false, logHashes: true));

                if (isValid)
                    return;

                try
                {
                    await _asyncFileService.DeleteAsync(targetPath);
                }
                catch
                {
                    // If deletion fails, continue with the download which will overwrite the file
                }
            }
            else
            {
                return;
            }
        }

        // Example: BaseUrl "B/" and urlPath "\\maps\\a.bin" give "B/maps/a.bin" with the token
        // text appended directly, so any separator such as '?' has to come from the token itself.
        urlPath = urlPath.Replace('\\', '/');
        var baseUrl = cdnToken.BaseUrl.TrimEnd('/');
        var fullUrl = $"{baseUrl}/{urlPath.TrimStart('/')}{cdnToken.Token}";

        int retryCount = 0;
        bool success = false;

        // TryAdd fails if a bag is already registered for this path; the local bag is still
        // cleaned up by this method's finally.
        var tempFiles = new ConcurrentBag<string>();
        _tempFileRegistry.TryAdd(targetPath, tempFiles);

        try
        {
            while (!success && retryCount <= MaxDownloadRetries)
            {
                // Temp files live in the target's directory under random names so the final move
                // stays within that directory; a null directory yields a bare name relative to the
                // working directory.
                string tempDownloadPath = Path.Combine(
                    Path.GetDirectoryName(targetPath) ?? string.Empty,
                    Path.GetRandomFileName() + "_download_temp");

                // Registered before downloading, so a partial file from a failed or cancelled
                // attempt is deleted in the finally.
                tempFiles.Add(tempDownloadPath);

                try
                {
                    // Passing the tracked token lets a preload cancellation abort the transfer,
                    // which surfaces as OperationCanceledException.
                    await _downloadManager.DownloadFileAsync(fullUrl, tempDownloadPath, options, downloadCts.Token);

                    if (!await WaitForFileAvailabilityAsync(tempDownloadPath, cancellationToken: downloadCts.Token))
                    {
                        // FileNotFoundException derives from IOException, so a missing or
                        // still-empty download counts as retryable and starts another attempt.
                        throw new FileNotFoundException($"Downloaded file not found or not accessible at {tempDownloadPath}");
                    }

                    // With a hash, the data is unpacked to a separate file, verified, and only
                    // then moved over the target. Without a hash, it is unpacked straight into the
                    // target.
                    if (expectedHash != null)
                    {
                        string processedTempPath = Path.Combine(
                            Path.GetDirectoryName(tempDownloadPath) ?? string.Empty,
                            Path.GetRandomFileName() + "_processed_temp");

                        // The downloaded file is either moved to processedTempPath unchanged or,
                        // when gzipped, unpacked layer by layer, with the downloaded copy deleted
                        // afterwards.
                        await HandlePossiblyMultiLayeredGzip(tempDownloadPath, processedTempPath, tempFiles);

                        // Registered only once it holds the data: the unpacking's own cleanup
                        // deletes every registered file but the layer it moves.
                        tempFiles.Add(processedTempPath);

                        // The hash is checked against the unpacked content, not the bytes as
                        // transferred.
                        if (!await Task.Run(() => HashVerifier.VerifyFileHash(processedTempPath, expectedHash, throwOnMismatch: true, logHashes: false)))
                        {
                            try
                            {
                                if (await _asyncFileService.ExistsAsync(tempDownloadPath))
                                {
                                    await _asyncFileService.DeleteAsync(tempDownloadPath);
                                }
                            }
                            catch
                            {
                                // Ignore deletion errors
                            }

                            // InvalidDataException is neither an HTTP, timeout, cancellation nor
                            // IO exception, so a hash mismatch is logged as non-retryable and ends
                            // the loop.
                            throw new InvalidDataException($"Hash verification failed for {urlPath}. File hash does not match expected hash.");
                        }

                        // Clears any existing target first so the move never meets an occupied
                        // path.
                        if (await _asyncFileService.ExistsAsync(targetPath))
                        {
                            await _asyncFileService.DeleteAsync(targetPath);
                        }

                        await _asyncFileService.MoveAsync(processedTempPath, targetPath);
                    }
                    else
                    {
                        // If the target appeared meanwhile, the unpack step returns at once and
                        // the untouched download is removed by the finally.
                        await HandlePossiblyMultiLayeredGzip(tempDownloadPath, targetPath, tempFiles);
                    }

                    success = true;
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is never retried; it is logged at debug level and rethrown to
                    // every caller sharing this task.
                    var timeoutInfo = options.Timeout.HasValue
                        ? $" (Timeout: {options.Timeout.Value.TotalMinutes:F1}m)"
                        : "";
                    var priorityInfo = $"Priority: {options.Priority}";
                    Log.Debug("File download cancelled for {UrlPath} -> {TargetPath}. {Priority}{TimeoutInfo}",
                        urlPath, targetPath, priorityInfo, timeoutInfo);
                    throw;
                }
                catch (Exception ex)
                {
                    retryCount++;

                    bool isRetryableException = IsRetryableException(ex);

                    if (isRetryableException && retryCount <= MaxDownloadRetries)
                    {
                        Log.Warning(
                            "Retry {RetryCount}/{MaxRetries}: Failed to download file from {Url} to {TargetPath}. Error: {ErrorMessage}",
                            retryCount, MaxDownloadRetries, fullUrl, targetPath, ex.Message);

                        // The wait grows as 2^retryCount seconds: 2, 4, then 8.
                        await Task.Delay(TimeSpan.FromSeconds(Math.Pow(2, retryCount)));
                    }
                    else
                    {
                        if (!isRetryableException)
                        {
                            Log.Error(ex, "Non-retryable error downloading file from {Url} to {TargetPath}: {ErrorMessage}",
                                fullUrl, targetPath, ex.Message);
                        }
                        else
                        {
                            Log.Error(ex, "Failed to download file from {Url} to {TargetPath} after {RetryCount} attempts",
                                fullUrl, targetPath, retryCount);
                        }
                        // A bare throw keeps the original exception and stack for the callers
                        // awaiting the shared task.
                        throw;
                    }
                }
            }
        }
        finally
        {
            // Deletes every path registered in this download, including those already moved or
            // deleted; each path is checked for existence first.
            await CleanupRegisteredTempFiles(tempFiles);
        }
    }

    /// <summary>
    /// Example with a twice-gzipped file: layer 1 goes to "_unzipped_1_temp" and the source is
    /// kept; layer 2 goes to "_unzipped_2_temp" and layer 1 is deleted; the third check finds no
    /// gzip, so "_unzipped_2_temp" is moved to the target and cleanup deletes the source.
    /// </summary>
    private async Task HandlePossiblyMultiLayeredGzip(string sourceFilePath, string targetPath, ConcurrentBag<string> tempFiles)
    {
        // An existing target means no work is done, and the source file is left in place.
        if (await _asyncFileService.ExistsAsync(targetPath))
            return;

        if (!await _asyncFileService.ExistsAsync(sourceFilePath))
            throw new FileNotFoundException("Source file not found", sourceFilePath);

        string currentPath = sourceFilePath;
        bool isGzipped = false;
        int unzipAttempts = 0;

        try
        {
            do
            {
                await Task.Yield(); // Allow other tasks to run

                try
                {
                    // If the check itself fails, peeling stops and the current layer is moved to
                    // the target as it is.
                    isGzipped = GzipUtils.IsGzipped(currentPath);
                }
                catch (FileNotFoundException ex)
                {
                    Log.Warning(ex, "Could not check if file is gzipped, file not found: {CurrentPath}", currentPath);
                    break;
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "Error checking if file is gzipped: {CurrentPath}", currentPath);
                    break;
                }

                if (isGzipped)
                {
                    unzipAttempts++;

                    string tempUnzippedPath = Path.Combine(
                        Path.GetDirectoryName(targetPath) ?? string.Empty,
                        Path.GetRandomFileName() + $"_unzipped_{unzipAttempts}_temp");

                    // Registered before writing, so a partially unpacked layer is deleted if
                    // unpacking fails.
                    tempFiles.Add(tempUnzippedPath);

                    try
                    {
                        await Task.Yield(); // Allow other tasks to run

                        // GzipUtils is given the directory of the cache service's temp file path
                        // as its working location.
                        var tempPath = Path.GetDirectoryName(_localCacheService.GetTempFilePath(null));
                        GzipUtils.UnzipFile(currentPath, tempUnzippedPath, tempPath);

                        // Each intermediate layer is deleted as soon as the next one exists; the
                        // original source is kept until CleanupTempFiles runs.
                        if (currentPath != sourceFilePath && await _asyncFileService.ExistsAsync(currentPath))
                        {
                            await _asyncFileService.DeleteAsync(currentPath);
                        }

                        currentPath = tempUnzippedPath;

                        if (unzipAttempts > 1)
                        {
                            Log.Warning(
                                "File had to be unzipped multiple times ({Count} times so far): {OriginalPath}",
                                unzipAttempts, sourceFilePath);
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex, "Failed to unzip file from {SourcePath} to {TargetPath} (attempt {Attempt})",
                            currentPath, tempUnzippedPath, unzipAttempts);
                        throw;
                    }
                }
            } while (isGzipped && unzipAttempts < MaxUnzipAttempts);

            // Hitting the limit is only logged, and the still-compressed layer is moved to the
            // target anyway.
            if (unzipAttempts >= MaxUnzipAttempts && isGzipped)
            {
                Log.Error("File is still gzipped after maximum unzip attempts ({MaxAttempts}): {OriginalPath}",
                    MaxUnzipAttempts, sourceFilePath);
            }

            await _asyncFileService.MoveAsync(currentPath, targetPath);
            // currentPath is excluded from deletion because it is the file that was just moved.
            await CleanupTempFiles(sourceFilePath, tempFiles, currentPath);
        }
        catch (Exception ex)
        {
            await CleanupTempFiles(sourceFilePath, tempFiles, currentPath);
            // Every failure, including a missing source, is wrapped in a plain Exception, which
            // IsRetryableException rejects, so unpack errors end the download's retry loop.
            throw new Exception($"Error processing possibly multi-layered gzip file: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Unlike CleanupRegisteredTempFiles, a single delete error here stops the rest of the loop and
    /// is only logged as a warning.
    /// </summary>
    private async Task CleanupTempFiles(string sourceFilePath, ConcurrentBag<string> tempFiles, string currentPath)
    {
        try
        {
            if (sourceFilePath != currentPath && await _asyncFileService.ExistsAsync(sourceFilePath))
            {
                await _asyncFileService.DeleteAsync(sourceFilePath);
            }

            foreach (string tempFile in tempFiles)
            {
                if (tempFile != currentPath && await _asyncFileService.ExistsAsync(tempFile))
                {
                    await _asyncFileService.DeleteAsync(tempFile);
                }
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Error cleaning up temporary files during file download");
        }
    }

    /// <inheritdoc/>
    public async Task<Stream> DownloadToStreamAsync(string urlPath)
    {
        // This path has no sharing, tracking or retries; it always uses High priority and
        // CancellationToken.None, so preload cancellation never affects it.
        if (string.IsNullOrWhiteSpace(urlPath))
            throw new ArgumentException("URL path cannot be null or whitespace.", nameof(urlPath));

        var cdnToken = await _cdnTokenProvider.GetTokenAsync();
        if (!cdnToken.IsValid)
            throw new InvalidOperationException("CDN token is invalid or expired.");

        urlPath = urlPath.Replace('\\', '/');
        var baseUrl = cdnToken.BaseUrl.TrimEnd('/');
        var fullUrl = $"{baseUrl}/{urlPath.TrimStart('/')}{cdnToken.Token}";

        var options = new DownloadOptions
        {
            Priority = DownloadPriority.High
        };

        try
        {
            Stream resultStream = await _downloadManager.DownloadFileAsync(fullUrl, options, CancellationToken.None);
            // The returned stream may be a different one from resultStream once gzip layers have
            // been unpacked.
            return HandlePossiblyMultiLayeredGzipStream(resultStream);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Every failure except cancellation is wrapped with the requested path, including
            // errors from unreadable gzip layers.
            throw new InvalidOperationException($"Failed to download stream from path '{urlPath}'. Error: {ex.Message}", ex);
        }
    }

    private Stream HandlePossiblyMultiLayeredGzipStream(Stream inputStream)
    {
        // Null and empty streams are returned unchanged without any gzip check.
        if (inputStream == null || inputStream.Length == 0)
            return inputStream;

        Stream currentStream = inputStream;
        int unzipAttempts = 0;
        bool isGzipped = false;

        do
        {
            try
            {
                isGzipped = GzipUtils.IsGzipped(currentStream);

                if (isGzipped)
                {
                    unzipAttempts++;
                    // Each unpacked layer replaces currentStream, so the next check reads the
                    // inner content.
                    currentStream = GzipUtils.UnzipFile(currentStream);

                    if (unzipAttempts > 1)
                    {
                        Log.Warning(
                            "Stream had to be unzipped multiple times ({Count} times so far)",
                            unzipAttempts);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error handling possibly multi-layered gzip stream (attempt {Attempt})", unzipAttempts);
                // A layer that cannot be read is an error, not content.
                throw;
            }
        } while (isGzipped && unzipAttempts < MaxUnzipAttempts);

        // Unlike the file variant, reaching the limit here is only a warning, and the
        // still-compressed stream is returned.
        if (unzipAttempts >= MaxUnzipAttempts && isGzipped)
        {
            Log.Warning(
                "Stream is still gzipped after maximum unzip attempts ({MaxAttempts})",
                MaxUnzipAttempts);
        }

        return currentStream;
    }

    /// <summary>
    /// The file counts as available once it exists, is non-empty (unless expectedSize is 0),
    /// matches expectedSize when one is given, and can be opened for reading. Failed checks wait
    /// delays[attempt] milliseconds; the twelfth check returns false without waiting, giving about
    /// 12.75 seconds of total wait.
    /// </summary>
    private async Task<bool> WaitForFileAvailabilityAsync(
        string filePath,
        long? expectedSize = null,
        CancellationToken cancellationToken = default)
    {
        int[] delays = { 50, 100, 200, 400, 800, 1000, 1200, 1500, 2000, 2500, 3000, 3500 };

        for (int attempt = 0; attempt < 12; attempt++)
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();

                bool exists = await _asyncFileService.ExistsAsync(filePath);

                if (!exists)
                {
                    if (attempt < 11)
                    {
                        await Task.Delay(delays[attempt], cancellationToken);
                        continue;
                    }
                    return false;
                }

                try
                {
                    var fileInfo = new FileInfo(filePath);

                    // The only caller passes no expectedSize, so an empty file is treated as not
                    // yet written until the attempts run out.
                    if (fileInfo.Length == 0 && (!expectedSize.HasValue || expectedSize.Value > 0))
                    {
                        if (attempt < 11)
                        {
                            await Task.Delay(delays[attempt], cancellationToken);
                            continue;
                        }
                        return false;
                    }

                    if (expectedSize.HasValue && fileInfo.Length != expectedSize.Value)
                    {
                        if (attempt < 11)
                        {
                            await Task.Delay(delays[attempt], cancellationToken);
                            continue;
                        }
                        Log.Warning(
                            "File size mismatch for {FilePath}. Expected: {ExpectedSize}, Actual: {ActualSize}",
                            filePath, expectedSize.Value, fileInfo.Length);
                        return false;
                    }

                    // Opening with FileShare.Read fails with IOException while another handle
                    // holds write access, so a file still being written is retried.
                    using var fs = fileInfo.Open(FileMode.Open, FileAccess.Read, FileShare.Read);
                    return true;
                }
                catch (UnauthorizedAccessException)
                {
                    if (attempt < 11)
                    {
                        await Task.Delay(delays[attempt], cancellationToken);
                        continue;
                    }
                    return false;
                }
                catch (IOException)
                {
                    if (attempt < 11)
                    {
                        await Task.Delay(delays[attempt], cancellationToken);
                        continue;
                    }
                    return false;
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation from the check or from Task.Delay in the inner handlers propagates
                // instead of being counted as a failed attempt.
                throw;
            }
            catch (Exception ex)
            {
                // Any other error, for example from ExistsAsync, is logged with a 1-based attempt
                // number and retried like the other cases.
                Log.Warning(ex, "Unexpected error while waiting for file availability: {FilePath}, attempt {Attempt}",
                    filePath, attempt + 1);

                if (attempt < 11)
                {
                    await Task.Delay(delays[attempt], cancellationToken);
                    continue;
                }
                return false;
            }
        }

        return false;
    }

    /// <summary>
    /// Each path is handled independently, so one failed delete is logged and the remaining paths
    /// are still tried.
    /// </summary>
    private async Task CleanupRegisteredTempFiles(ConcurrentBag<string> tempFiles)
    {
        foreach (string tempFile in tempFiles)
        {
            try
            {
                if (await _asyncFileService.ExistsAsync(tempFile))
                {
                    await _asyncFileService.DeleteAsync(tempFile);
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Error cleaning up registered temp file: {TempFile}", tempFile);
            }
        }
    }

    /// <summary>
    /// HTTP errors are classed by message text: 404, 403, 401 and 400, or their reason phrases, are
    /// permanent, and any other HTTP failure, such as a 503, is retried.
    /// </summary>
    private static bool IsRetryableException(Exception ex)
    {
        if (ex is HttpRequestException httpEx)
        {
            string message = httpEx.Message;

            if (message.Contains("404") || message.Contains("Not Found"))
                return false;

            if (message.Contains("403") || message.Contains("Forbidden"))
                return false;

            if (message.Contains("401") || message.Contains("Unauthorized"))
                return false;

            if (message.Contains("400") || message.Contains("Bad Request"))
                return false;

            return true;
        }

        // Outside HTTP, only timeouts, task cancellations and IO errors (including
        // FileNotFoundException) are retryable.
        return ex is TaskCanceledException || ex is TimeoutException || ex is IOException;
    }

    private void ThrowIfDisposed()
    {
        if (_isDisposed)
        {
            throw new ObjectDisposedException(nameof(BunnyFileFetcher));
        }
    }

    /// <summary>
    /// Explicit implementation that maps the lifecycle's preload cancellation onto the public
    /// method.
    /// </summary>
    void IBranchLifecycleService.CancelPreload() => CancelAllLowPriorityDownloads();

    public void CancelAllLowPriorityDownloads()
    {
        var cancelledCount = 0;
        var upgradedCount = 0;

        // A snapshot is iterated because finishing downloads remove their entries concurrently.
        foreach (var kvp in _downloadTracking.ToArray())
        {
            var trackingInfo = kvp.Value;

            // Use the CURRENT priority for the decision.
            // Since we no longer recreate tasks for upgrades, the CTS here IS the one being used.
            if (trackingInfo.CurrentPriority == DownloadPriority.Low)
            {
                try
                {
                    // The shared task then fails with OperationCanceledException for all its
                    // waiters; the entry itself is removed by InternalDownloadAsync's finally, not
                    // here.
                    trackingInfo.Cts.Cancel();
                    cancelledCount++;
                    Log.Debug("Cancelled preload download: {TargetPath}", kvp.Key);
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "Failed to cancel preload download: {TargetPath}", kvp.Key);
                }
            }
            else
            {
                // Entries are only created at Low and only raised later, so every non-Low entry
                // counts as an upgraded download.
                upgradedCount++;
                Log.Debug("Skipped cancelling upgraded download: {TargetPath} (Priority: {Priority})",
                    kvp.Key, trackingInfo.CurrentPriority);
            }
        }

        Log.Information(
            "Cancelled {CancelledCount} active preload downloads, skipped {UpgradedCount} upgraded downloads",
            cancelledCount, upgradedCount);

        // Clear the queue too
        try
        {
            // Also asks the download manager to drop its queued low-priority work; a failure is
            // logged and not rethrown.
            _downloadManager.ClearLowPriorityQueue();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to clear low-priority download queue");
        }
    }

    // Helper class
    private class DownloadTrackingInfo
    {
        /// <summary>
        /// The download's linked source, which the using in ProcessDownloadAsync owns and disposes.
        /// </summary>
        public CancellationTokenSource Cts { get; set; } = null!;
        /// <summary>
        /// Always Low when set; it is read only for the upgrade log message.
        /// </summary>
        public DownloadPriority OriginalPriority { get; set; }
        public DownloadPriority CurrentPriority { get; set; }
    }

    public void Dispose()
    {
        // Runs managed cleanup, then suppresses finalization.
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Cleanup order: cancel tracked downloads, wait up to 30 seconds for all active tasks, delete
    /// registered temp files, then clear both maps.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (_isDisposed)
            return;

        if (disposing)
        {
            foreach (var trackingInfo in _downloadTracking.Values)
            {
                try
                {
                    // Only low-priority downloads have a tracked source, so other downloads are
                    // not cancelled and are simply waited for below.
                    trackingInfo.Cts?.Cancel();
                    trackingInfo.Cts?.Dispose();
                }
                catch
                {
                    // Ignore errors during disposal
                }
            }
            _downloadTracking.Clear();
            // Reading Value starts any Lazy whose task had not started yet.
            var activeDownloadTasks = _activeDownloads.Values.Select(download => download.Value).ToArray();
            if (activeDownloadTasks.Length > 0)
            {
                try
                {
                    // Faulted or cancelled tasks make WaitAll throw, and the exception is
                    // swallowed; a timeout just lets disposal continue.
                    Task.WaitAll(activeDownloadTasks, TimeSpan.FromSeconds(30));
                }
                catch
                {
                    // Ignore errors during disposal
                }
            }

            // Clean up temp files
            foreach (var tempFileBag in _tempFileRegistry.Values)
            {
                foreach (string tempFile in tempFileBag)
                {
                    try
                    {
                        // Synchronous file APIs are used here rather than the async file service.
                        if (File.Exists(tempFile))
                        {
                            File.Delete(tempFile);
                        }
                    }
                    catch
                    {
                        // Ignore errors during disposal
                    }
                }
            }

            _activeDownloads.Clear();
            _tempFileRegistry.Clear();
        }

        // Set only after cleanup, so calls made during disposal still pass ThrowIfDisposed.
        _isDisposed = true;
    }
}
