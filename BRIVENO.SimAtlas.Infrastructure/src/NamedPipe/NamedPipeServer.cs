/*
 * Runs a named-pipe server that accepts many clients at once, reads newline-delimited text from
 * each, and passes every line to the registered handler callbacks in order. StartAsync runs an
 * accept loop that creates a fresh server stream for each client, tracks it in a shared list under
 * a lock, and hands the connected stream to a background task. Handlers live in a separate list
 * with its own lock and can be added or removed while clients are being served, since each client
 * task snapshots the list for every message. Dispose cancels the shared token, waits briefly, then
 * disposes whatever streams are still tracked.
 */
using System.IO.Pipes;
using BRIVENO.SimAtlas.Application.NamedPipe;
using Serilog;

namespace BRIVENO.SimAtlas.Infrastructure.NamedPipe;

public class NamedPipeServer : INamedPipeServer, IDisposable
{
    /// <summary>
    /// Cancelled only by Dispose; both StartAsync overloads derive the accept loop's token from it.
    /// </summary>
    private CancellationTokenSource _cancellationTokenSource = new();
    /// <summary>
    /// Holds each server stream from its creation, before any client connects, until its client
    /// handler finishes, so Dispose can close pipes that are still waiting or serving; guarded by
    /// _lock.
    /// </summary>
    private readonly List<NamedPipeServerStream> _activeConnections = [];
    /// <summary>
    /// Guarded by locking on the list itself rather than _lock.
    /// </summary>
    private readonly List<Func<string, Task<MessageHandlerResult>>> _messageHandlers = [];
    private readonly object _lock = new();
    private readonly string _pipeName;
    private bool _disposed;
    /// <summary>
    /// Never cleared, so once set, later StartAsync calls only register their handler and return.
    /// </summary>
    private bool _isStarted;

    public event EventHandler? ClientConnected;

    public event EventHandler? ClientDisconnected;

    public event EventHandler<Exception>? ServerError;

    public NamedPipeServer(string pipeName)
    {
        _pipeName = pipeName;
    }
    
    /// <summary>
    /// Awaits the accept loop, which runs until Dispose cancels it, so the returned task completes
    /// only at shutdown or on failure. Cancellation is logged and swallowed; any other exception
    /// raises ServerError and is rethrown.
    /// </summary>
    public async Task StartAsync(Func<string, Task<MessageHandlerResult>>? onMessageReceived)
    {
        if (onMessageReceived != null) RegisterMessageHandler(onMessageReceived);
        
        if (_isStarted)
        {
            Log.Debug("NamedPipeServer already started");
            return;
        }
        
        _isStarted = true;
        
        try
        {
            await StartServerLoopAsync(_cancellationTokenSource.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            Log.Debug("NamedPipeServer startup was cancelled");
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Unexpected error starting NamedPipeServer");
            ServerError?.Invoke(this, ex);
            throw;
        }
    }
    
    /// <summary>
    /// Behaves like the other overload, but the loop also stops when the caller's token is
    /// cancelled.
    /// </summary>
    public async Task StartAsync(Func<string, Task<MessageHandlerResult>>? onMessageReceived, CancellationToken cancellationToken)
    {
        if (onMessageReceived != null) RegisterMessageHandler(onMessageReceived);
        
        if (_isStarted)
        {
            Log.Debug("NamedPipeServer already started");
            return;
        }
        
        _isStarted = true;
        
        // The linked source registers with both parent tokens, so the finally block disposes it to
        // drop those registrations.
        var combinedSource = CancellationTokenSource.CreateLinkedTokenSource(
            _cancellationTokenSource.Token, cancellationToken);
        
        try
        {
            await StartServerLoopAsync(combinedSource.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            Log.Debug("NamedPipeServer startup was cancelled");
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Unexpected error starting NamedPipeServer");
            ServerError?.Invoke(this, ex);
            throw;
        }
        finally
        {
            combinedSource.Dispose();
        }
    }

    /// <summary>
    /// Each pass creates a new server instance, waits for one client, hands it to a background task
    /// and loops to create the next instance, so several clients are served at once.
    /// </summary>
    private async Task StartServerLoopAsync(CancellationToken cancellationToken)
    {
        Log.Information("Starting NamedPipeServer for pipe: {PipeName}", _pipeName);

        while (!cancellationToken.IsCancellationRequested && !_disposed)
        {
            NamedPipeServerStream? server = null;
            try
            {
                server = new NamedPipeServerStream(
                    _pipeName,
                    PipeDirection.InOut,
                    NamedPipeServerStream.MaxAllowedServerInstances,
                    PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous);

                // Dispose sets _disposed before it takes this lock to clear the list, so a stream
                // created during shutdown is either disposed here or caught by that clear.
                lock (_lock)
                {
                    if (_disposed)
                    {
                        server.Dispose();
                        break;
                    }
                    _activeConnections.Add(server);
                }

                await server.WaitForConnectionAsync(cancellationToken).ConfigureAwait(false);
                ClientConnected?.Invoke(this, EventArgs.Empty);

                // Handle client in background without blocking the server loop. The task starts
                // even after cancellation, so HandleClientAsync always disposes the pipe.
                _ = Task.Run(() => HandleClientAsync(server, cancellationToken));
            }
            catch (OperationCanceledException)
            {
                server?.Dispose();
                throw; // Propagate cancellation
            }
            catch (IOException ex) when (ex.Message.Contains("pipe") || ex.Message.Contains("Pipe"))
            {
                Log.Debug("Named pipe connection terminated (expected): {Message}", ex.Message);
                server?.Dispose();
                // If cancellation arrives during this delay, Task.Delay throws
                // OperationCanceledException, which leaves the loop and is logged by StartAsync.
                await Task.Delay(100, cancellationToken); // Brief delay before retrying
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Unexpected error in NamedPipeServer loop");
                server?.Dispose();
                ServerError?.Invoke(this, ex);
                await Task.Delay(1000, cancellationToken); // Longer delay for unexpected errors
            }
        }
    }
    
    /// <summary>
    /// Handlers run in registration order; adding the same delegate twice makes it run twice per
    /// message.
    /// </summary>
    public void RegisterMessageHandler(Func<string, Task<MessageHandlerResult>> onMessageReceived)
    {
        if (onMessageReceived == null)
        {
            throw new ArgumentNullException(nameof(onMessageReceived));
        }
        
        lock (_messageHandlers)
        {
            _messageHandlers.Add(onMessageReceived);
            Log.Debug("Message handler registered. Total handlers: {Count}", _messageHandlers.Count);
        }
    }
    
    /// <summary>
    /// List.Remove drops only the first matching entry, so a delegate registered twice needs two
    /// calls. The change affects only messages read after it, because clients snapshot the list for
    /// each message.
    /// </summary>
    public bool UnregisterMessageHandler(Func<string, Task<MessageHandlerResult>> onMessageReceived)
    {
        if (onMessageReceived == null) return false;
        
        lock (_messageHandlers)
        {
            var removed = _messageHandlers.Remove(onMessageReceived);
            if (removed)
            {
                Log.Debug("Message handler unregistered. Remaining handlers: {Count}", _messageHandlers.Count);
            }
            return removed;
        }
    }
    
    /// <summary>
    /// Owns the pipe: however the read loop ends, the finally block raises ClientDisconnected,
    /// removes the pipe from tracking and disposes it.
    /// </summary>
    private async Task HandleClientAsync(NamedPipeServerStream pipe, CancellationToken cancellationToken)
    {
        try
        {
            if (_disposed || cancellationToken.IsCancellationRequested)
                return;

            using var reader = new StreamReader(pipe);
            using var writer = new StreamWriter(pipe) { AutoFlush = true };

            while (pipe.IsConnected && !_disposed && !cancellationToken.IsCancellationRequested)
            {
                // Returns null when the client closes its end, which ends the loop without an
                // exception; cancellation ends the wait as well.
                var message = await reader.ReadLineAsync(cancellationToken);
                if (message == null) break;

                // Create a copy of handlers to avoid enumeration issues
                List<Func<string, Task<MessageHandlerResult>>> handlersCopy;
                lock (_messageHandlers)
                {
                    // The lock is not held while handlers are awaited, so a handler can register
                    // or unregister handlers without breaking this enumeration.
                    handlersCopy = [.. _messageHandlers];
                }

                // Process message with all registered handlers
                var shouldCloseConnection = false;
                // Example: with handlers A, B and C where B returns CloseConnection, A and B run,
                // C is skipped and the client is disconnected. If A throws instead, the error is
                // logged and B still runs.
                foreach (var handler in handlersCopy)
                {
                    try
                    {
                        var result = await handler(message);
                        if (result == MessageHandlerResult.CloseConnection)
                        {
                            shouldCloseConnection = true;
                            Log.Debug("Message handler requested connection closure for message: {Message}", message);
                            break; // Stop processing other handlers if one requests connection closure
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex, "Error in message handler processing message: {Message}", message);
                    }
                }
                
                // Close connection if requested by any handler
                if (shouldCloseConnection)
                {
                    Log.Debug("Closing connection as requested by message handler");
                    break;
                }
            }
        }
        catch (OperationCanceledException)
        {
            Log.Debug("Client handler cancelled");
        }
        catch (ObjectDisposedException)
        {
            Log.Debug("Client handler stopped due to disposed pipe");
        }
        catch (IOException ex)
        {
            Log.Debug("Client disconnected: {Message}", ex.Message);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Unexpected error handling client: {Message}", ex.Message);
        }
        finally
        {
            try
            {
                // Raised for every client that reached this method, including those ended by
                // cancellation, errors or an early return.
                ClientDisconnected?.Invoke(this, EventArgs.Empty);

                lock (_lock)
                {
                    _activeConnections.Remove(pipe);
                }

                pipe?.Dispose();
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "Error during client cleanup");
            }
        }
    }

    /// <summary>
    /// Repeated calls return at once. The synchronous 100 ms wait lets handler tasks that see the
    /// cancelled token dispose their own pipes before the remaining streams are force-closed.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;

        _disposed = true;
        _cancellationTokenSource.Cancel();

        // Give a moment for connections to close gracefully
        Task.Delay(100).Wait();

        // Close any remaining connections
        lock (_lock)
        {
            // ToList iterates a copy; the lock is already held, so handler tasks cannot remove
            // entries during this loop, and each dispose failure is logged without stopping the
            // others.
            foreach (var connection in _activeConnections.ToList())
            {
                try
                {
                    connection.Dispose();
                }
                catch (Exception ex)
                {
                    Log.Debug(ex, "Error disposing connection");
                }
            }

            _activeConnections.Clear();
        }

        _cancellationTokenSource.Dispose();
    }
}
