// Replacement for the Downloader package, which is not served here: the members its caller uses,
// doing real HTTP downloads with HttpClient (one stream, no chunking).
using System.ComponentModel;

namespace Downloader;

public class DownloadConfiguration
{
    public int ChunkCount { get; set; } = 1;

    /// <summary>
    /// Milliseconds a request may take.
    /// </summary>
    public int Timeout { get; set; } = 100_000;

    public int BufferBlockSize { get; set; } = 8192;
}

public class DownloadProgressChangedEventArgs(long receivedBytesSize, long totalBytesToReceive) : EventArgs
{
    public long ReceivedBytesSize { get; } = receivedBytesSize;
    public long TotalBytesToReceive { get; } = totalBytesToReceive;
}

public interface IDownload : IDisposable
{
    Task<Stream> StartAsync(CancellationToken cancellationToken = default);
    void Stop();
}

public class DownloadBuilder
{
    private string _url = string.Empty;
    private DownloadConfiguration _configuration = new();

    public static DownloadBuilder New() => new();

    public DownloadBuilder WithUrl(string url)
    {
        _url = url;
        return this;
    }

    public DownloadBuilder WithConfiguration(DownloadConfiguration configuration)
    {
        _configuration = configuration;
        return this;
    }

    public IDownload Build() => new MemoryDownload(_url, new DownloadService(_configuration));

    private sealed class MemoryDownload(string url, DownloadService service) : IDownload
    {
        public async Task<Stream> StartAsync(CancellationToken cancellationToken = default)
        {
            var target = new MemoryStream();
            await service.CopyAsync(url, target, cancellationToken);
            target.Position = 0;
            return target;
        }

        public void Stop() => service.CancelAsync();

        public void Dispose() => service.Dispose();
    }
}

/// <summary>
/// Downloads to a file. Failures and cancellation are not thrown: they arrive through
/// DownloadFileCompleted, which is raised once per download.
/// </summary>
public class DownloadService : IDisposable
{
    private readonly DownloadConfiguration _configuration;
    private readonly HttpClient _client;
    private readonly CancellationTokenSource _stop = new();

    public DownloadService(DownloadConfiguration configuration)
    {
        _configuration = configuration;
        _client = new HttpClient { Timeout = TimeSpan.FromMilliseconds(configuration.Timeout) };
    }

    public event EventHandler<AsyncCompletedEventArgs>? DownloadFileCompleted;
    public event EventHandler<DownloadProgressChangedEventArgs>? DownloadProgressChanged;

    public async Task DownloadFileTaskAsync(string url, string fileName, CancellationToken cancellationToken = default)
    {
        Exception? error = null;
        var cancelled = false;
        try
        {
            await using var target = File.Create(fileName);
            await CopyAsync(url, target, cancellationToken);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested || _stop.IsCancellationRequested)
        {
            cancelled = true;
        }
        catch (Exception ex)
        {
            error = ex;
        }
        DownloadFileCompleted?.Invoke(this, new AsyncCompletedEventArgs(error, cancelled, null));
    }

    internal async Task CopyAsync(string url, Stream target, CancellationToken cancellationToken)
    {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _stop.Token);
        using var response = await _client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, linked.Token);
        response.EnsureSuccessStatusCode();
        var total = response.Content.Headers.ContentLength ?? -1;
        await using var source = await response.Content.ReadAsStreamAsync(linked.Token);
        var buffer = new byte[_configuration.BufferBlockSize];
        long received = 0;
        int read;
        while ((read = await source.ReadAsync(buffer, linked.Token)) > 0)
        {
            await target.WriteAsync(buffer.AsMemory(0, read), linked.Token);
            received += read;
            DownloadProgressChanged?.Invoke(this, new DownloadProgressChangedEventArgs(received, total));
        }
    }

    public void CancelAsync() => _stop.Cancel();

    public void Dispose()
    {
        _client.Dispose();
        _stop.Dispose();
    }
}
