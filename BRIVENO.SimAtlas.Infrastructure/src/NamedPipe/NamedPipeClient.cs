/*
 * Keeps one outgoing named-pipe connection to a server on the local machine and writes text lines
 * to it. It also has a separate path that opens a throwaway connection, writes one line and closes
 * it. SendAsync always goes through EnsureConnectedAsync. That method tears down a stale stream,
 * raises Disconnected, then retries connecting until it succeeds or is cancelled, and raises
 * Connected on success. The persistent stream and its writer live in _client and _writer; only
 * EnsureConnectedAsync replaces them and Dispose releases them, while SendOneTimeMessage never
 * touches them.
 */
using BRIVENO.SimAtlas.Application.NamedPipe;
using Serilog;
using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;

namespace BRIVENO.SimAtlas.Infrastructure.NamedPipe
{
    public class NamedPipeClient : INamedPipeClient, IDisposable
    {
        private readonly string _targetPipe;
        /// <summary>
        /// Null until the first successful connect, and replaced whenever EnsureConnectedAsync
        /// finds it no longer connected.
        /// </summary>
        private NamedPipeClientStream? _client;
        /// <summary>
        /// Wraps _client with AutoFlush on, so each WriteLineAsync reaches the pipe without an
        /// explicit flush; it is set and cleared together with _client.
        /// </summary>
        private StreamWriter? _writer;

        /// <summary>
        /// Pause between failed connect attempts in EnsureConnectedAsync.
        /// </summary>
        private const int ReconnectDelayMilliseconds = 2000;
        /// <summary>
        /// Used only by SendOneTimeMessage; the persistent connection uses its own 5000 ms limit
        /// per attempt.
        /// </summary>
        private const int DefaultTimeoutMilliseconds = 3000;

        /// <summary>
        /// Checked only by the two send methods, which then do nothing or return false instead of
        /// connecting.
        /// </summary>
        private bool _disposed = false;

        public event EventHandler? Connected;
        public event EventHandler? Disconnected;

        public NamedPipeClient(string targetPipe)
        {
            _targetPipe = targetPipe;
        }

        /// <summary>
        /// The token only governs connecting; the write itself is not given it. If connecting is
        /// cancelled, EnsureConnectedAsync throws OperationCanceledException and nothing is
        /// written.
        /// </summary>
        public async Task SendAsync(string message, CancellationToken token)
        {
            if (_disposed) return;

            await EnsureConnectedAsync(token);

            // No need to check _client.IsConnected here, EnsureConnectedAsync handles it.
            if (_writer is not null)
            {
                // An exception from a failed write reaches the caller; recovery happens on the
                // next call, when EnsureConnectedAsync sees that _client is not connected.
                await _writer.WriteLineAsync(message);
            }
        }

        /// <summary>
        /// One‑time connect → write → dispose, with an optional timeout (default = 3 sec).
        /// </summary>
        /// <param name="message">The message to send.</param>
        /// <param name="timeoutMs">Connection timeout in ms (defaults to 3 sec).</param>
        /// <returns>True if send succeeded; false if timed out or error.</returns>
        public bool SendOneTimeMessage(string message, int timeoutMs = DefaultTimeoutMilliseconds)
        {
            if (_disposed) return false;

            try
            {
                // Uses its own stream, so a one-time send neither opens nor disturbs the
                // persistent connection and raises no Connected or Disconnected event.
                using var tempClient = new NamedPipeClientStream(
                    ".", _targetPipe, PipeDirection.Out, PipeOptions.Asynchronous);

                // Blocks for up to timeoutMs; a timeout or any other connect error throws, and the
                // catch turns it into false.
                tempClient.Connect(timeoutMs);

                // Declared after tempClient, so it is disposed first and flushes before the stream
                // closes.
                using var tempWriter = new StreamWriter(tempClient)
                {
                    AutoFlush = true
                };
                tempWriter.WriteLine(message);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Loops until connected or cancelled; an IOException or a timeout waits
        /// ReconnectDelayMilliseconds and tries again, and any other error is rethrown.
        /// </summary>
        private async Task EnsureConnectedAsync(CancellationToken token)
        {
            if (_client?.IsConnected == true) return;

            // A non-null but disconnected client is torn down first; Disconnected is raised even
            // if disposal threw, because that error is only logged.
            if (_client is not null)
            {
                try
                {
                    _writer?.Dispose();
                    _writer = null;
                    _client.Dispose();
                    _client = null;
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, $"[{_targetPipe} Client] Error disposing previous connection");
                }
                Disconnected?.Invoke(this, EventArgs.Empty);
            }

            NamedPipeClientStream? tempClient = null;
            try
            {
                // This one stream object is reused for every attempt in the loop below.
                tempClient = new NamedPipeClientStream(
                    ".", _targetPipe, PipeDirection.Out, PipeOptions.Asynchronous);

                int attempt = 0;
                while (!token.IsCancellationRequested)
                {
                    try
                    {
                        // Each attempt waits at most 5000 ms for the server; a timeout shows up as
                        // TimeoutException and is retried like an IOException.
                        await tempClient.ConnectAsync(5000, token);

                        _writer = new StreamWriter(tempClient) { AutoFlush = true };
                        _client = tempClient;
                        // Ownership passes to _client here; nulling tempClient keeps the finally
                        // block from disposing the live stream.
                        tempClient = null;

                        Log.Information($"[{_targetPipe} Client] Connected successfully.");
                        Connected?.Invoke(this, EventArgs.Empty);
                        return;
                    }
                    catch (Exception ex) when (ex is IOException or TimeoutException) // Pipe server might not be running yet
                    {
                        // After three failures the log reads attempt 3; with the 5000 ms connect
                        // limit and the 2000 ms delay, each failed round can take about seven
                        // seconds.
                        attempt++;
                        Log.Warning($"[{_targetPipe} Client] Connection attempt {attempt} failed. Retrying in {ReconnectDelayMilliseconds}ms...");
                        if (token.IsCancellationRequested) break;

                        try
                        {
                            await Task.Delay(ReconnectDelayMilliseconds, token);
                        }
                        catch (OperationCanceledException)
                        {
                            break;
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        Log.Information($"[{_targetPipe} Client] Connection operation was canceled.");
                        break;
                    }
                    catch (Exception ex)
                    {
                        Log.Warning(ex, $"[{_targetPipe} Client] Unexpected error connecting to pipe");
                        // Any error other than IO, timeout or cancellation ends the loop and
                        // reaches the caller; the finally block still disposes the unconnected
                        // stream.
                        throw;
                    }
                }
            }
            finally
            {
                tempClient?.Dispose();
            }
            
            // If the loop ended because the token was cancelled, the caller gets
            // OperationCanceledException rather than a normal return.
            if (token.IsCancellationRequested)
            {
                Log.Information($"[{_targetPipe} Client] Connection attempts canceled");
                throw new OperationCanceledException(token);
            }
        }

        public void Dispose()
        {
            // Set before the streams are released so that later sends return early; Disconnected
            // is not raised here.
            _disposed = true;
            _writer?.Dispose();
            _client?.Dispose();
        }
    }
}
