using System.Collections.Concurrent;
using BRIVENO.SimAtlas.Domain.Models;

namespace SimAtlas.utils;

/// <summary>
/// Passes progress on at most once per interval for each key; a finished download and a forced
/// report always pass.
/// </summary>
public class ProgressThrottler : IDisposable
{
    private static readonly TimeSpan Interval = TimeSpan.FromMilliseconds(250);
    private readonly ConcurrentDictionary<string, DateTime> _lastReported = new();

    public void ReportProgress(string key, FileDownloadDetails details, Action<FileDownloadDetails> callback)
    {
        var now = DateTime.UtcNow;
        var finished = details.TotalBytes > 0 && details.DownloadedBytes >= details.TotalBytes;
        if (!finished && _lastReported.TryGetValue(key, out var last) && now - last < Interval)
        {
            return;
        }
        _lastReported[key] = now;
        callback(details);
    }

    public void ForceReportProgress(string key, FileDownloadDetails details, Action<FileDownloadDetails> callback)
    {
        _lastReported[key] = DateTime.UtcNow;
        callback(details);
    }

    public void RemoveThrottleState(string key)
    {
        _lastReported.TryRemove(key, out _);
    }

    public void Dispose()
    {
        _lastReported.Clear();
    }
}
