using System.ComponentModel;
using Downloader;
using BRIVENO.SimAtlas.Application.Services;
using BRIVENO.SimAtlas.Domain.Models;
using Serilog;

namespace BRIVENO.SimAtlas.Infrastructure.HttpDownload;

/// <summary>
/// Runs queued downloads to a file or to memory, highest priority first, with retries, optional
/// per-item timeouts and cancellation of queued or active work.
/// </summary>
public class BezzadDownloader : IDownloadManager, IDisposable
{
  private readonly IAsyncFileService _asyncFileService;

  /// <summary>
  /// One configuration instance is shared by every downloader this class creates. Its Timeout is
  /// separate from the per-item Options.Timeout, which is applied through cancellation tokens.
  /// </summary>
  private readonly DownloadConfiguration DefaultConfiguration = new()
  {
    ChunkCount = 1, // No chunking for simple file downloads
    Timeout = (int)TimeSpan.FromMinutes(10).TotalMilliseconds,
    BufferBlockSize = 8192, // Default buffer size
  };

  // Priority queue implementation using one ConcurrentQueue per priority
  private readonly System.Collections.Concurrent.ConcurrentDictionary<DownloadPriority, System.Collections.Concurrent.ConcurrentQueue<DownloadWorkItem>> _priorityQueues = new();
  private readonly object _queueLock = new();

  // Semaphore to limit concurrent downloads (max 14 parallel downloads)
  private readonly SemaphoreSlim _downloadSemaphore = new(14);

  // Track active downloads to prevent duplicate downloads for the same target path
  private readonly System.Collections.Concurrent.ConcurrentDictionary<string, Task> _downloadTasks = new();

  // Separate semaphore for queue processing to prevent multiple processors
  private readonly SemaphoreSlim _queueProcessorSemaphore = new(5);

  // Track active downloaders for proper event handling
  private readonly System.Collections.Concurrent.ConcurrentDictionary<object, DownloadAttempt> _activeDownloaders = new();

  // Cancellation token for stopping queue processing
  private readonly CancellationTokenSource _shutdownCts = new();

  // Cancellation token source for cancelling all downloads
  private CancellationTokenSource _cancelAllCts = new();
  /// <summary>
  /// Guards every read and swap of _cancelAllCts.
  /// </summary>
  private readonly object _cancelAllLock = new();

  // Thread-safe flag to prevent multiple queue processors
  private int _isProcessingQueue = 0;

  private bool _isDisposed = false;

  public BezzadDownloader(IAsyncFileService asyncFileService)
  {
    _asyncFileService = asyncFileService ?? throw new ArgumentNullException(nameof(asyncFileService));

    // Create one queue for each priority
    foreach (var priority in Enum.GetValues<DownloadPriority>())
    {
      // Every defined priority gets a queue here, so the Normal fallback on enqueue is reached
      // only for values outside the enum.
      _priorityQueues[priority] = new System.Collections.Concurrent.ConcurrentQueue<DownloadWorkItem>();
    }
  }

  public async Task DownloadFileAsync(
      string relativeUrl,
      string targetPath,
      DownloadOptions options,
      CancellationToken cancellationToken = default)
  {
    ThrowIfDisposed();

    // Ensure the target directory exists
    var directory = Path.GetDirectoryName(targetPath);
    // This runs before the duplicate check, so even a caller that ends up sharing an existing
    // download creates the directory. A bare file name yields an empty directory and is skipped.
    if (!string.IsNullOrEmpty(directory) && !await _asyncFileService.DirectoryExistsAsync(directory, cancellationToken))
    {
      await _asyncFileService.CreateDirectoryAsync(directory, cancellationToken);
    }

    // Check if there's already a download in progress for this target path
    var workItem = new DownloadWorkItem(relativeUrl, targetPath, options, cancellationToken);
    // Only the first request for a target path is enqueued. A later caller for the same path has
    // its URL, options and token discarded and shares the first request's outcome, including its
    // failure or cancellation.
    var existingTask = _downloadTasks.GetOrAdd(targetPath, _ => workItem.TaskCompletionSource.Task);

    // If this is the existing task (not our new task), just wait for it
    if (existingTask != workItem.TaskCompletionSource.Task)
    {
      await existingTask;
      return;
    }

    // This is our task, enqueue it for processing
    EnqueueDownload(workItem);

    // Ensure queue processing is running
    EnsureQueueProcessingStarted(_shutdownCts.Token);

    // Wait for completion
    await existingTask;
  }

  public async Task<Stream> DownloadFileAsync(
      string relativeUrl,
      DownloadOptions options,
      CancellationToken cancellationToken = default)
  {
    ThrowIfDisposed();

    // Memory downloads have no target path, so they are never de-duplicated: each call is its own
    // work item.
    var workItem = new DownloadWorkItem(relativeUrl, options, cancellationToken);

    // Enqueue the download
    EnqueueDownload(workItem);

    // Ensure queue processing is running
    EnsureQueueProcessingStarted(_shutdownCts.Token);

    // ResultStream is assigned before TrySetResult, so it can be read once this await returns.
    await workItem.TaskCompletionSource.Task;

    // Return the result stream
    return workItem.ResultStream ?? throw new InvalidOperationException("Download completed successfully but no stream was returned. This indicates an internal error in the download manager.");
  }

  /// <summary>
  /// Adds a download work item to the appropriate priority queue
  /// </summary>
  /// <param name="workItem">The work item to enqueue</param>
  private void EnqueueDownload(DownloadWorkItem workItem)
  {
    var priority = workItem.Options.Priority;

    // Add to the appropriate priority queue
    if (_priorityQueues.TryGetValue(priority, out var queue))
    {
      queue.Enqueue(workItem);
    }
    else
    {
      // Fallback to normal priority if queue not found
      _priorityQueues[DownloadPriority.Normal].Enqueue(workItem);
    }
  }

  /// <summary>
  /// Ensures that queue processing is started if it's not already running
  /// </summary>
  /// <param name="cancellationToken">Cancellation token for the processing</param>
  private void EnsureQueueProcessingStarted(CancellationToken cancellationToken)
  {
    // Use interlocked compare exchange to ensure only one queue processor runs
    if (Interlocked.CompareExchange(ref _isProcessingQueue, 1, 0) == 0)
    {
      // Start processing in a background task
      _ = Task.Run(() => ProcessQueueAsync(cancellationToken), cancellationToken);
    }
  }

  /// <summary>
  /// Continuously processes the download queue with priority ordering
  /// </summary>
  /// <param name="cancellationToken">Cancellation token to stop processing</param>
  private async Task ProcessQueueAsync(CancellationToken cancellationToken)
  {
    try
    {
      // The loop does not stop when the queues are empty. It polls every 50 ms and ends only on
      // shutdown or an unexpected exception.
      while (!cancellationToken.IsCancellationRequested)
      {
        // Manually implement priority ordering since ConcurrentQueue doesn't support PriorityQueue interface
        var workItem = DequeueByPriority();

        if (workItem != null)
        {
          // Process multiple items concurrently using the queue processor semaphore
          // This allows parallel processing with proper priority ordering
          try
          {
            await _queueProcessorSemaphore.WaitAsync(cancellationToken);
          }
          catch (OperationCanceledException)
          {
            // The dequeued item is cancelled rather than dropped, so its caller stops waiting
            workItem.TaskCompletionSource.TrySetCanceled();
            throw;
          }

          // Process in background without blocking the queue loop. The task is started even after
          // cancellation, so ProcessWorkItemAsync completes the item and releases the slot.
          _ = Task.Run(async () =>
          {
            try
            {
              await ProcessWorkItemAsync(workItem, cancellationToken);
            }
            finally
            {
              _queueProcessorSemaphore.Release();
            }
          });
        }
        else
        {
          // No items in queue, wait a bit before checking again
          await Task.Delay(50, cancellationToken);
        }
      }
    }
    catch (OperationCanceledException)
    {
      // Expected when cancellation is requested
    }
    catch (Exception ex)
    {
      Log.Error(ex, "Error in queue processing");
    }
    finally
    {
      // Reset the processing flag so new queue processors can be started
      Interlocked.Exchange(ref _isProcessingQueue, 0);

      // Check if there are more items in the queue and restart processing if needed
      // This prevents items from being stuck if they were enqueued while processing was shutting down
      if (!AreAllQueuesEmpty() && !_shutdownCts.Token.IsCancellationRequested)
      {
        // Restart only if work remains and shutdown was not requested, so a loop that ended on an
        // exception does not leave queued items with no processor.
        EnsureQueueProcessingStarted(cancellationToken);
      }
    }
  }

  /// <summary>
  /// Processes a single work item (downloads the file)
  /// </summary>
  private async Task ProcessWorkItemAsync(DownloadWorkItem workItem, CancellationToken queueProcessorToken)
  {
    // Get current cancel-all token
    CancellationToken cancelAllToken;
    // CancelAllDownloadsAsync swaps _cancelAllCts, so the token is read under the same lock. The
    // snapshot is taken once, so an item started after a cancel-all links to the new source and is
    // unaffected by it.
    lock (_cancelAllLock)
    {
      cancelAllToken = _cancelAllCts.Token;
    }

    // Combine cancellation tokens
    using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(
        workItem.CancellationToken,
        queueProcessorToken,
        _shutdownCts.Token,
        cancelAllToken);

    var combinedToken = linkedCts.Token;

    // WaitAsync can throw on cancellation before a slot is taken, and the finally must release
    // only a slot that was actually acquired.
    bool semaphoreAcquired = false;
    try
    {
      // Wait for download semaphore
      await _downloadSemaphore.WaitAsync(combinedToken);
      semaphoreAcquired = true;

      // Perform the download
      if (workItem.TargetPath != null)
      {
        await DownloadWithRetryAsync(workItem, combinedToken);
      }
      else
      {
        await DownloadToMemoryWithRetryAsync(workItem, combinedToken);
      }
    }
    catch (OperationCanceledException)
    {
      // Determine the cause of cancellation for better logging
      var cancellationReason = DetermineCancellationReason(
          null, // We don't have access to the timeout token here
          workItem.CancellationToken,
          _shutdownCts.Token,
          cancelAllToken,
          queueProcessorToken,
          workItem.Options.Timeout);

      Log.Debug("Download cancelled for {Url}: {Reason}", workItem.RelativeUrl, cancellationReason);
      // TrySetCanceled does nothing if the retry loop has already set a result or exception.
      workItem.TaskCompletionSource.TrySetCanceled();
    }
    catch (Exception ex)
    {
      workItem.TaskCompletionSource.TrySetException(ex);
    }
    finally
    {
      if (semaphoreAcquired)
      {
        _downloadSemaphore.Release();
      }

      // Remove from active downloads tracking
      if (workItem.TargetPath != null)
      {
        // Removing the path entry lets a later call for the same path start a fresh download
        // instead of awaiting this finished task.
        _downloadTasks.TryRemove(workItem.TargetPath, out _);
      }
    }
  }

  /// <summary>
  /// Downloads a file with retry logic
  /// </summary>
  private async Task DownloadWithRetryAsync(DownloadWorkItem workItem, CancellationToken cancellationToken)
  {
    // Attempts, not retries: MaxRetries = 0 still gives one attempt.
    int retriesLeft = workItem.Options.MaxRetries + 1;
    Exception? lastException = null;
    CancellationToken? currentTimeoutToken = null;

    while (retriesLeft > 0 && !cancellationToken.IsCancellationRequested)
    {
      retriesLeft--;
      DownloadService? downloader = null;

      try
      {
        // Create a new downloader for this attempt with default configuration
        downloader = new DownloadService(DefaultConfiguration);

        // Create a TaskCompletionSource to track this specific download attempt
        var completionTcs = new TaskCompletionSource<AsyncCompletedEventArgs>();

        // Track this download attempt
        var downloadAttempt = new DownloadAttempt
        {
          WorkItem = workItem,
          CompletionTcs = completionTcs,
        };
        // The completion event handler is shared by all downloaders and finds the attempt through
        // its sender. The downloader must be registered here before the download starts, or its
        // completion cannot reach completionTcs.
        _activeDownloaders[downloader] = downloadAttempt;

        // Register cancellation to stop the downloader
        using var cancellationRegistration = cancellationToken.Register(() =>
        {
          try
          {
            downloader.CancelAsync();
          }
          catch (ObjectDisposedException)
          {
            // Downloader already disposed, ignore
          }
          catch (Exception ex)
          {
            Log.Debug(ex, "Error during download cancellation for {Url}", workItem.RelativeUrl);
          }
        });

        // Subscribe to download events (no Progress reporting here - handled in service layer)
        downloader.DownloadFileCompleted += Downloader_DownloadFileCompleted;

        // Subscribe to progress events for service-level progress reporting
        if (workItem.Options.ProgressReporter != null)
        {
          var lastProgressUpdate = DateTime.MinValue;
          // lastProgressUpdate is local to this attempt. Starting at DateTime.MinValue makes the
          // first progress event always pass the throttle.
          downloader.DownloadProgressChanged += (object? s, DownloadProgressChangedEventArgs e) =>
          {
            try
            {
              // Throttle progress updates to avoid overwhelming the UI with too many updates
              var now = DateTime.UtcNow;
              // Events closer than 100 ms to the last reported one are dropped. With events at 0,
              // 40, 90 and 130 ms, only those at 0 and 130 ms are reported.
              if ((now - lastProgressUpdate).TotalMilliseconds >= 100)
              { // Update at most every 100ms
                lastProgressUpdate = now;

                // Create FileDownloadDetails with progress information
                var progressDetails = new FileDownloadDetails
                {
                  TotalBytes = e.TotalBytesToReceive,
                  DownloadedBytes = e.ReceivedBytesSize,
                };

                // Report progress through the service-provided callback
                workItem.Options.ProgressReporter(progressDetails);
              }
            }
            catch
            {
              // Progress reporting failures shouldn't break downloads
              // Ignore all exceptions from progress reporting
            }
          };
        }

        // Apply timeout if configured - using a simple cancellation token approach
        CancellationTokenSource? timeoutCts = null;
        try
        {
          if (workItem.Options.Timeout.HasValue)
          {
            // Create a linked cancellation token that includes the timeout
            timeoutCts = new CancellationTokenSource(workItem.Options.Timeout.Value);
            currentTimeoutToken = timeoutCts.Token;
            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(timeoutCts.Token, cancellationToken);

            // Start the download with the timeout-aware cancellation token
            await downloader.DownloadFileTaskAsync(
                workItem.RelativeUrl,
                workItem.TargetPath!,
                linkedCts.Token);
          }
          else
          {
            // Clear the timeout token reference if no timeout is configured
            currentTimeoutToken = null;

            // Start the download as usual if no timeout is configured
            await downloader.DownloadFileTaskAsync(
                workItem.RelativeUrl,
                workItem.TargetPath!,
                cancellationToken);
          }

          // The download completion is handled in the event handler
          // Wait for the completion event to be raised
          var completionResult = await completionTcs.Task;

          // Check if the download was cancelled
          if (completionResult.Cancelled)
          {
            // A cancellation reported by the completion event becomes an
            // OperationCanceledException, so it takes the non-retrying path below instead of the
            // retry classification.
            throw new OperationCanceledException("Download was cancelled");
          }

          // Check if there was an error
          if (completionResult.Error != null)
          {
            // Errors reported through the event go to the general catch, where
            // IsRetryableException decides whether another attempt runs.
            throw completionResult.Error;
          }

          // Returning here still runs the finally, which unhooks the event, unregisters and
          // disposes this attempt's downloader.
          workItem.TaskCompletionSource.TrySetResult();
          return;
        }
        finally
        {
          timeoutCts?.Dispose();
        }
      }
      catch (OperationCanceledException)
      {
        // A timed-out attempt is rethrown rather than retried, so a timeout ends the whole
        // download and ProcessWorkItemAsync marks it cancelled.
        if (currentTimeoutToken?.IsCancellationRequested is true)
        {
          // Timeout occurred - provide specific timeout message
          var timeoutMessage = workItem.Options.Timeout.HasValue
              ? $"{workItem.Options.Timeout.Value.TotalMinutes:F1}m"
              : "unknown";
          Log.Debug(
              "Download attempt timed out for {Url} (Timeout: {Timeout})",
              workItem.RelativeUrl,
              timeoutMessage);
        }

        // Re-throw to be handled by the calling method
        throw;
      }
      catch (Exception ex)
      {
        // Retry delays grow linearly. With MaxRetries = 3 there are four attempts, and the waits
        // after attempts one, two and three are 1000, 2000 and 3000 ms. No wait follows the last
        // attempt because retriesLeft is then 0.
        lastException = ex;

        // Check if this is a retryable exception
        if (IsRetryableException(ex) && retriesLeft > 0 && !cancellationToken.IsCancellationRequested)
        {
          // Wait before retrying with linearly increasing backoff
          await Task.Delay(1000 * (workItem.Options.MaxRetries - retriesLeft + 1), cancellationToken);
          continue;
        }

        // If it's not retryable or we're out of retries, break out of the loop
        if (!IsRetryableException(ex))
        {
          Log.Debug("Non-retryable error for {Url}: {Error}", workItem.RelativeUrl, ex.Message);
          break;
        }
      }
      finally
      {
        if (downloader != null)
        {
          downloader.DownloadFileCompleted -= Downloader_DownloadFileCompleted;
          _activeDownloaders.TryRemove(downloader, out _);
          downloader.Dispose();
        }
      }
    }

    // All retries failed, set appropriate result
    if (lastException != null)
    {
      // An exhausted run of retryable errors, or a non-retryable one, surfaces as the last
      // exception. A loop ended only by cancellation surfaces as cancelled.
      workItem.TaskCompletionSource.TrySetException(lastException);
    }
    else
    {
      workItem.TaskCompletionSource.TrySetCanceled();
    }
  }

  /// <summary>
  /// Handles download completion events
  /// </summary>
  private void Downloader_DownloadFileCompleted(object? sender, AsyncCompletedEventArgs e)
  {
    // Events from a sender that is not in _activeDownloaders are ignored.
    if (sender == null || !_activeDownloaders.TryGetValue(sender, out var downloadAttempt))
    {
      Log.Warning("Download completed event received but no associated download attempt found");
      return;
    }

    try
    {
      var workItem = downloadAttempt.WorkItem;

      // On successful completion, report final progress for file downloads
      if (!e.Cancelled && e.Error == null && workItem.Options.ProgressReporter != null && workItem.TargetPath != null)
      {
        try
        {
          // Get the actual file size if available
          var progressDetails = new FileDownloadDetails
          {
            TotalBytes = 0,
            DownloadedBytes = 0,
          };
          // If the file cannot be found or read, the final progress report carries 0 for both byte
          // counts.
          if (File.Exists(workItem.TargetPath))
          {
            try
            {
              var fileInfo = new FileInfo(workItem.TargetPath);
              progressDetails.TotalBytes = fileInfo.Length;
              progressDetails.DownloadedBytes = fileInfo.Length;
            }
            catch (Exception ex)
            {
              // Could not get file size for final progress - continue without exact bytes
              Log.Debug(ex, "Could not get file size for final progress report: {TargetPath}", workItem.TargetPath);
            }
          }

          // Report final progress through the service-provided callback
          workItem.Options.ProgressReporter(progressDetails);
        }
        catch (Exception ex)
        {
          Log.Debug(ex, "Error reporting final progress for {TargetPath}", workItem.TargetPath);
        }
      }

      // Set the result directly on the download's TaskCompletionSource
      if (e.Error != null)
      {
        Log.Debug(e.Error, "Download completed with error for {Url}", workItem.RelativeUrl);
      }
      else if (e.Cancelled)
      {
        var timeoutInfo = workItem.Options.Timeout.HasValue
            ? $" (Timeout configured: {workItem.Options.Timeout.Value.TotalMinutes:F1}m)"
            : "";
        Log.Debug("Download was cancelled for {Url}{TimeoutInfo}", workItem.RelativeUrl, timeoutInfo);
      }

      // The attempt awaiting completionTcs resumes only from here or from the catch below, so both
      // paths must complete it whether or not final progress reporting failed.
      downloadAttempt.CompletionTcs.TrySetResult(e);
    }
    catch (Exception ex)
    {
      Log.Error(ex, "Error in download completed event handler");
      downloadAttempt.CompletionTcs.TrySetResult(e);
    }
  }

  /// <summary>
  /// Downloads a file to memory stream with retry logic
  /// </summary>
  private async Task DownloadToMemoryWithRetryAsync(DownloadWorkItem workItem, CancellationToken cancellationToken)
  {
    int retriesLeft = workItem.Options.MaxRetries + 1;
    Exception? lastException = null;
    CancellationToken? currentTimeoutToken = null;

    while (retriesLeft > 0 && !cancellationToken.IsCancellationRequested)
    {
      retriesLeft--;
      IDownload? downloadService = null;

      try
      {
        // Use timeout configuration if available
        if (workItem.Options.Timeout.HasValue)
        {
          // Create a cancellation token with timeout
          using var timeoutCts = new CancellationTokenSource(workItem.Options.Timeout.Value);
          currentTimeoutToken = timeoutCts.Token;

          // Create a linked cancellation token that includes both the original token and the timeout
          using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(timeoutCts.Token, cancellationToken);

          downloadService = DownloadBuilder.New()
              .WithUrl(workItem.RelativeUrl)
              .WithConfiguration(DefaultConfiguration)
              .Build();

          // Register cancellation to stop the download
          using var cancellationRegistration = cancellationToken.Register(() =>
          {
            try
            {
              downloadService.Stop();
            }
            catch (ObjectDisposedException)
            {
              // Download service already disposed, ignore
            }
            catch (Exception ex)
            {
              Log.Debug(ex, "Error during memory download cancellation for {Url}", workItem.RelativeUrl);
            }
          });

          // The linked token stops the download either on the item's timeout or on any of the
          // outer cancellation sources. The result stream is stored directly in the work item.
          workItem.ResultStream = await downloadService.StartAsync(linkedCts.Token);
        }
        else
        {
          // Clear the timeout token reference if no timeout is configured
          currentTimeoutToken = null;

          // Proceed without timeout
          downloadService = DownloadBuilder.New()
              .WithUrl(workItem.RelativeUrl)
              .WithConfiguration(DefaultConfiguration)
              .Build();

          // Register cancellation to stop the download
          using var cancellationRegistration = cancellationToken.Register(() =>
          {
            try
            {
              downloadService.Stop();
            }
            catch (ObjectDisposedException)
            {
              // Download service already disposed, ignore
            }
            catch (Exception ex)
            {
              Log.Debug(ex, "Error during memory download cancellation for {Url}", workItem.RelativeUrl);
            }
          });

          // Download the file to memory and store the result stream directly in the work item
          workItem.ResultStream = await downloadService.StartAsync(cancellationToken);
        }

        // Success - set the TaskCompletionSource result
        workItem.TaskCompletionSource.TrySetResult();
        return;
      }
      catch (OperationCanceledException)
      {
        if (currentTimeoutToken?.IsCancellationRequested is true)
        {
          // Timeout occurred - provide specific timeout message
          var timeoutMessage = workItem.Options.Timeout.HasValue
              ? $"{workItem.Options.Timeout.Value.TotalMinutes:F1}m"
              : "unknown";
          Log.Debug(
              "Memory download attempt timed out for {Url} (Timeout: {Timeout})",
              workItem.RelativeUrl,
              timeoutMessage);
        }

        // Re-throw to be handled by the calling method
        throw;
      }
      catch (Exception ex)
      {
        lastException = ex;

        // Check if this is a retryable exception
        if (IsRetryableException(ex) && retriesLeft > 0 && !cancellationToken.IsCancellationRequested)
        {
          // Wait before retrying with linearly increasing backoff
          await Task.Delay(1000 * (workItem.Options.MaxRetries - retriesLeft + 1), cancellationToken);
          continue;
        }

        // If it's not retryable or we're out of retries, break out of the loop
        if (!IsRetryableException(ex))
        {
          Log.Debug("Non-retryable error for {Url}: {Error}", workItem.RelativeUrl, ex.Message);
          break;
        }
      }
      finally
      {
        downloadService?.Dispose();
      }
    }

    // All retries failed, set appropriate result
    if (lastException != null)
    {
      workItem.TaskCompletionSource.TrySetException(lastException);
    }
    else
    {
      workItem.TaskCompletionSource.TrySetCanceled();
    }
  }

  /// <summary>
  /// Manually dequeues the highest priority item from the priority queues
  /// </summary>
  /// <returns>The highest priority work item, or null if all queues are empty</returns>
  private DownloadWorkItem? DequeueByPriority()
  {
    // Check queues in priority order: High -> Dependency -> Normal -> Low
    var priorityOrder = new[] { DownloadPriority.High, DownloadPriority.Dependency, DownloadPriority.Normal, DownloadPriority.Low };

    foreach (var priority in priorityOrder)
    {
      if (_priorityQueues.TryGetValue(priority, out var queue) && queue.TryDequeue(out var workItem))
      {
        return workItem;
      }
    }

    return null;
  }

  private bool AreAllQueuesEmpty()
  {
    foreach (var queue in _priorityQueues.Values)
    {
      if (!queue.IsEmpty)
      {
        return false;
      }
    }

    return true;
  }

  public void ClearLowPriorityQueue()
  {
    if (!_priorityQueues.TryGetValue(DownloadPriority.Low, out var lowQueue))
    {
      Log.Debug("Low priority queue not found");
      return;
    }

    // Dequeue and cancel all work items in the low priority queue
    int clearedCount = 0;
    var workItemsToCancel = new List<DownloadWorkItem>();

    // Only items still queued are removed. Low-priority items already taken by the processor keep
    // running.
    while (lowQueue.TryDequeue(out var workItem))
    {
      workItemsToCancel.Add(workItem);
      clearedCount++;
    }

    // Cancel all the dequeued work items
    foreach (var workItem in workItemsToCancel)
    {
      try
      {
        // Cancel the work item
        workItem.TaskCompletionSource.TrySetCanceled();

        // Remove from active downloads tracking
        if (workItem.TargetPath != null)
        {
          _downloadTasks.TryRemove(workItem.TargetPath, out _);
        }
      }
      catch (Exception ex)
      {
        Log.Warning(ex, "Error cancelling queued download: {TargetPath}", workItem.TargetPath);
      }
    }

    if (clearedCount > 0)
    {
      Log.Information("Cleared {ClearedCount} queued low-priority downloads from the download queue", clearedCount);
    }
    else
    {
      Log.Debug("No queued low-priority downloads to clear");
    }
  }

  /// <summary>
  /// Cancels all active and queued downloads
  /// </summary>
  /// <returns>A task that completes when all downloads are cancelled</returns>
  public async Task CancelAllDownloadsAsync()
  {
    ThrowIfDisposed();

    Log.Information("Cancelling all downloads");

    // Create new cancellation token source for future downloads
    var newCts = new CancellationTokenSource();
    CancellationTokenSource oldCts;

    // Replace the cancellation token source
    lock (_cancelAllLock)
    {
      // The source is swapped before it is cancelled, so only work that captured the old token is
      // stopped and later downloads use the new one.
      oldCts = _cancelAllCts;
      _cancelAllCts = newCts;
    }

    // Cancel the old token source to stop all active downloads
    try
    {
      oldCts.Cancel();
    }
    catch (Exception ex)
    {
      Log.Warning(ex, "Error cancelling downloads");
    }

    // Clear all queued download items
    var clearedCount = 0;
    foreach (var queue in _priorityQueues.Values)
    {
      var itemsToCancel = new List<DownloadWorkItem>();
      // Queues are drained completely before any item is cancelled, so cancelling does not race
      // with items still visible to the processor.
      while (queue.TryDequeue(out var workItem))
      {
        itemsToCancel.Add(workItem);
        clearedCount++;
      }

      // Cancel all the dequeued work items
      foreach (var workItem in itemsToCancel)
      {
        try
        {
          workItem.TaskCompletionSource.TrySetCanceled();

          // Remove from active downloads tracking
          if (workItem.TargetPath != null)
          {
            _downloadTasks.TryRemove(workItem.TargetPath, out _);
          }
        }
        catch (Exception ex)
        {
          Log.Warning(ex, "Error cancelling queued download: {TargetPath}", workItem.TargetPath);
        }
      }
    }

    if (clearedCount > 0)
    {
      Log.Information("Cleared {ClearedCount} queued downloads", clearedCount);
    }

    // Wait for active downloads to complete cancellation (with timeout)
    var activeDownloadTasks = _downloadTasks.Values.ToArray();
    // After the queues are cleared, the remaining entries are path downloads already in progress.
    // Memory downloads are never tracked here and are not waited for.
    if (activeDownloadTasks.Length > 0)
    {
      Log.Information("Waiting for {ActiveCount} active downloads to cancel", activeDownloadTasks.Length);

      try
      {
        // Waits at most 10 seconds. Cancelled tasks make WhenAll throw, which the general catch
        // below treats as expected.
        await Task.WhenAll(activeDownloadTasks).WaitAsync(TimeSpan.FromSeconds(10));
      }
      catch (TimeoutException)
      {
        Log.Warning("Timeout waiting for downloads to cancel, {RemainingCount} downloads may still be active", _downloadTasks.Count);
      }
      catch (Exception ex)
      {
        // Expected - downloads were cancelled
        Log.Debug(ex, "Downloads cancelled with exceptions (expected)");
      }
    }

    // Dispose old cancellation token source
    try
    {
      // Disposed only after the wait, so in-flight work has had time to observe the cancellation.
      oldCts.Dispose();
    }
    catch (Exception ex)
    {
      Log.Warning(ex, "Error disposing old cancellation token source");
    }

    Log.Information("All downloads cancelled successfully");
  }

  /// <summary>
  /// Disposes the download manager and releases resources
  /// </summary>
  public void Dispose()
  {
    Dispose(true);
    GC.SuppressFinalize(this);
  }

  /// <summary>
  /// Protected dispose method for inheritance support
  /// </summary>
  /// <param name="disposing">Whether disposing managed resources</param>
  protected virtual void Dispose(bool disposing)
  {
    if (_isDisposed)
    {
      return;
    }

    if (disposing)
    {
      try
      {
        // Cancel all ongoing tasks with grace period
        _shutdownCts.Cancel();

        // Items still queued are cancelled too, so no caller waits on them
        foreach (var queue in _priorityQueues.Values)
        {
          while (queue.TryDequeue(out var queuedItem))
          {
            queuedItem.TaskCompletionSource.TrySetCanceled();
          }
        }

        // Wait for download tasks to complete gracefully
        var activeTasks = _downloadTasks.Values.ToArray();
        if (activeTasks.Length > 0)
        {
          try
          {
            // WaitAll with a timeout returns false instead of throwing when time runs out. It
            // throws AggregateException when any task faulted or was cancelled.
            Task.WaitAll(activeTasks, TimeSpan.FromSeconds(30));
          }
          catch (AggregateException)
          {
            // Expected when cancellation is requested
          }
          catch (Exception)
          {
            // Timeout or other exception - continue with disposal
          }
        }
      }
      catch
      {
        // Ignore shutdown exceptions - expected during cleanup
      }

      // Dispose of semaphores
      _downloadSemaphore.Dispose();
      _queueProcessorSemaphore.Dispose();

      // Dispose of cancellation token sources
      _shutdownCts.Dispose();
      lock (_cancelAllLock)
      {
        _cancelAllCts.Dispose();
      }
    }

    // The flag is set even when disposing is false, so later public calls throw
    // ObjectDisposedException.
    _isDisposed = true;
  }

  /// <summary>
  /// Throws if the manager has been disposed
  /// </summary>
  private void ThrowIfDisposed()
  {
    if (_isDisposed)
    {
      throw new ObjectDisposedException(nameof(BezzadDownloader));
    }
  }

  /// <summary>
  /// Helper method to determine which cancellation token was triggered
  /// </summary>
  /// <param name="timeoutToken">Timeout cancellation token</param>
  /// <param name="userToken">User/caller cancellation token</param>
  /// <param name="shutdownToken">Shutdown cancellation token</param>
  /// <param name="cancelAllToken">Cancel-all cancellation token</param>
  /// <param name="queueProcessorToken">Queue processor cancellation token</param>
  /// <param name="configuredTimeout">The timeout that was configured (if any)</param>
  /// <returns>A string describing the cancellation reason</returns>
  private static string DetermineCancellationReason(
      CancellationToken? timeoutToken,
      CancellationToken? userToken,
      CancellationToken? shutdownToken,
      CancellationToken? cancelAllToken,
      CancellationToken? queueProcessorToken,
      TimeSpan? configuredTimeout)
  {
    var reasons = new List<string>();

    if (timeoutToken?.IsCancellationRequested == true)
    {
      var timeoutMessage = configuredTimeout.HasValue
          ? $"{configuredTimeout.Value.TotalMinutes:F1}m"
          : "unknown";
      reasons.Add($"Timeout ({timeoutMessage})");
    }

    if (userToken?.IsCancellationRequested == true)
    {
      reasons.Add("User/Caller cancelled");
    }

    if (shutdownToken?.IsCancellationRequested == true)
    {
      reasons.Add("Shutdown");
    }

    if (cancelAllToken?.IsCancellationRequested == true)
    {
      reasons.Add("Cancel-all");
    }

    if (queueProcessorToken?.IsCancellationRequested == true)
    {
      reasons.Add("Queue shutdown");
    }

    // Returned when none of the given tokens reports cancellation.
    return reasons.Count > 0 ? string.Join(", ", reasons) : "Unknown cancellation source";
  }

  /// <summary>
  /// Determines if an exception is retryable (network errors, timeouts, etc.)
  /// </summary>
  /// <param name="ex">The exception to check</param>
  /// <returns>True if the exception should trigger a retry</returns>
  private static bool IsRetryableException(Exception ex)
  {
    // HTTP failures are classified by message text. A message mentioning 400, 401, 403 or 404 or
    // their reason phrases ends the retries. Exceptions of any other type not listed here are
    // never retried.
    return ex switch
    {
      // Network-related exceptions that are retryable
      HttpRequestException httpEx =>
                // HTTP errors like 500, 502, 503, 504 are retryable, but 404, 403 are not
                !httpEx.Message.Contains("404") &&
                !httpEx.Message.Contains("Not Found") &&
                !httpEx.Message.Contains("403") &&
                !httpEx.Message.Contains("Forbidden") &&
                !httpEx.Message.Contains("401") &&
                !httpEx.Message.Contains("Unauthorized") &&
                !httpEx.Message.Contains("400") &&
                !httpEx.Message.Contains("Bad Request"),
      TaskCanceledException _ => true, // Timeouts are retryable
      TimeoutException _ => true, // Timeouts are retryable
      IOException _ => true, // Network I/O issues are retryable
      _ => false, // Other exceptions are not retryable by default
    };
  }
}
