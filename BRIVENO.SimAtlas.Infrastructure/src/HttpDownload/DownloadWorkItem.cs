/*
 * Describes one HTTP download request: a relative URL, an optional target path, options, a
 * cancellation token, and a per-item completion signal with a settable result stream;
 * DownloadAttempt pairs such an item with a completion source that carries
 * AsyncCompletedEventArgs.
 */
using System.ComponentModel;
using BRIVENO.SimAtlas.Domain.Models;

namespace BRIVENO.SimAtlas.Infrastructure.HttpDownload;

public class DownloadWorkItem
{
    public DownloadWorkItem(string relativeUrl, string targetPath, DownloadOptions options, CancellationToken cancellationToken)
    {
        RelativeUrl = relativeUrl;
        TargetPath = targetPath;
        Options = options;
        CancellationToken = cancellationToken;
    }

    /// <summary>
    /// Leaves TargetPath at its null! default, so code reading TargetPath must handle null for
    /// items built this way.
    /// </summary>
    public DownloadWorkItem(string relativeUrl, DownloadOptions options, CancellationToken cancellationToken)
    {
        RelativeUrl = relativeUrl;
        Options = options;
        CancellationToken = cancellationToken;
    }
    
    public string RelativeUrl { get; }
    public string TargetPath { get; } = null!;
    public DownloadOptions Options { get; }
    /// <summary>
    /// Created with the item, so each work item owns its own completion signal that waiters can
    /// await through its Task.
    /// </summary>
    public TaskCompletionSource TaskCompletionSource { get; } = new();
    public Stream? ResultStream { get; set; } 
    public CancellationToken CancellationToken { get; }
}

internal class DownloadAttempt
{
    public required DownloadWorkItem WorkItem { get; init; }
    public required TaskCompletionSource<AsyncCompletedEventArgs> CompletionTcs { get; init; }
}
