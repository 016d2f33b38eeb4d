namespace BRIVENO.SimAtlas.Domain.Models;

public class DownloadOptions
{
    public DownloadPriority Priority { get; set; } = DownloadPriority.Normal;

    /// <summary>
    /// Time allowed for one attempt; none means no limit of its own.
    /// </summary>
    public TimeSpan? Timeout { get; set; }

    /// <summary>
    /// Further attempts after a retryable failure.
    /// </summary>
    public int MaxRetries { get; set; } = 2;

    public Action<FileDownloadDetails>? ProgressReporter { get; set; }
}
