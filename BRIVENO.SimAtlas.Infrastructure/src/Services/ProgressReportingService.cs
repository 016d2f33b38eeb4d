using System.Collections.Concurrent;
using BRIVENO.SimAtlas.Application.Services;
using BRIVENO.SimAtlas.Domain.Models;
using BRIVENO.SimAtlas.Shared;

namespace BRIVENO.SimAtlas.Infrastructure.Services;

/// <summary>
/// Infrastructure service that handles throttled progress reporting using SimAtlas's ProgressThrottler utility.
/// </summary>
public class ProgressReportingService : IProgressReportingService, IDisposable
{
    private readonly ProgressThrottler _progressThrottler;
    /// <summary>
    /// Entries are only removed by CleanupProgress or Dispose; downloads never cleaned up keep
    /// their key for the service's lifetime.
    /// </summary>
    private readonly ConcurrentDictionary<FileDownloadDetails, string> _detailsToKeyMap = new();
    private bool _disposed;

    public ProgressReportingService()
    {
        _progressThrottler = new ProgressThrottler();
    }

    /// <summary>
    /// Reports download progress with throttling and optimization to prevent excessive UI/log updates.
    /// </summary>
    public void ReportProgress(FileDownloadDetails details, Action<FileDownloadDetails> callback)
    {
        // Calls after Dispose are silently ignored rather than throwing.
        if (_disposed || details == null || callback == null)
            return;

        // Use a stable key per details object
        // This ensures each download gets its own throttle state
        var key = GetOrCreateKey(details);

        _progressThrottler.ReportProgress(key, details, callback);
    }

    /// <summary>
    /// Forces immediate progress reporting regardless of throttling (useful for important milestones).
    /// </summary>
    /// <param name="details">The progress details to report</param>
    /// <param name="callback">The callback to invoke for progress reporting</param>
    public void ForceReportProgress(FileDownloadDetails details, Action<FileDownloadDetails> callback)
    {
        if (_disposed || details == null || callback == null)
            return;

        var key = GetOrCreateKey(details);

        _progressThrottler.ForceReportProgress(key, details, callback);
    }

    /// <summary>
    /// Cleans up tracking state for a download that is no longer active.
    /// </summary>
    public void CleanupProgress(FileDownloadDetails details)
    {
        if (_disposed || details == null)
            return;

        if (_detailsToKeyMap.TryRemove(details, out var key))
        {
            _progressThrottler.RemoveThrottleState(key);
        }
    }

    /// <summary>
    /// Gets or creates a stable key for the given download details.
    /// </summary>
    private string GetOrCreateKey(FileDownloadDetails details)
    {
        // GetOrAdd may run the factory more than once under contention, but only one key is stored
        // and returned to all callers.
        return _detailsToKeyMap.GetOrAdd(details, _ => Guid.NewGuid().ToString());
    }

    public void Dispose()
    {
        if (!_disposed)
        {
            // Set before disposing the throttler so concurrent report calls stop reaching it.
            _disposed = true;
            _progressThrottler?.Dispose();
            _detailsToKeyMap.Clear();
        }
    }
}
