/*
 * Carries the launcher's inter-process messages. It runs the launcher's named pipe server in the
 * background, sends one-shot messages to an earlier launcher instance or to the desktop
 * application, and detects a running desktop application through its named mutex. One
 * CancellationTokenSource ties the background server task and the error-recovery delay to the
 * service's lifetime, and Dispose cancels it before disposing the server.
 */
using BRIVENO.SimAtlas.Application.NamedPipe;
using BRIVENO.SimAtlas.Application.Services;
using BRIVENO.SimAtlas.Launcher.Configuration;
using BRIVENO.SimAtlas.Shared;
using Serilog;
using Microsoft.Extensions.DependencyInjection;

namespace BRIVENO.SimAtlas.Launcher.Services;

public class ProcessCommunicationService : IProcessCommunicationService, IDisposable
{
    private readonly LauncherConfiguration _configuration;
    private readonly IServiceProvider _serviceProvider;
    private readonly INamedPipeServer _namedPipeServer;
    private readonly INamedPipeClient _namedPipeClient;
    private readonly IUserSettingsService _userSettingsService;
    private bool _disposed = false;
    /// <summary>
    /// Shared by the server task and the delay in OnServerError; cancelled and disposed once in
    /// Dispose and never recreated.
    /// </summary>
    private CancellationTokenSource _cancellationTokenSource = new();

    public ProcessCommunicationService(
        LauncherConfiguration configuration,
        IServiceProvider serviceProvider,
        INamedPipeServer namedPipeServer,
        INamedPipeClient namedPipeClient,
        IUserSettingsService userSettingsService)
    {
        _configuration = configuration;
        _serviceProvider = serviceProvider;
        _namedPipeServer = namedPipeServer;
        _namedPipeClient = namedPipeClient;
        _userSettingsService = userSettingsService;
        
        // Subscribed for the service's lifetime and removed again in Dispose.
        _namedPipeServer.ServerError += OnServerError;
    }

    public void StartNamedPipeServer(Func<string, Task<MessageHandlerResult>> messageHandler)
    {
        // Returns at once; a failure to start or a cancellation is only logged, so the caller gets
        // no signal that the server is not listening.
        _ = Task.Run(async () => // Fire-and-forget is intentional, async operation runs in background
        {
            try
            {
                await _namedPipeServer.StartAsync(messageHandler, _cancellationTokenSource.Token);
            }
            catch (OperationCanceledException)
            {
                Log.Debug("Named pipe server was cancelled");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to start named pipe server");
            }
        });
    }

    private void OnServerError(object? sender, Exception ex)
    {
        Log.Warning(ex, "Named pipe server encountered an error, attempting restart...");
        
        _ = Task.Run(async () => // Fire-and-forget is intentional, recovery runs in background
        {
            try
            {
                // The one-second delay observes the shared token, so a Dispose during the wait
                // ends in the OperationCanceledException branch; the _disposed and token checks
                // cover a disposal that lands just after the delay.
                await Task.Delay(1000, _cancellationTokenSource.Token);
                if (!_disposed && !_cancellationTokenSource.Token.IsCancellationRequested)
                {
                    Log.Information("Restarting named pipe server...");
                }
            }
            catch (OperationCanceledException)
            {
                Log.Debug("Server restart was cancelled");
            }
            catch (Exception restartEx)
            {
                Log.Error(restartEx, "Failed to restart named pipe server");
            }
        });
    }

    /// <summary>
    /// Blocks the calling thread with Thread.Sleep: one PipeRetryDelay before the first attempt and
    /// one after each failure. With NotificationRetryCount 3 that is at most three attempts and
    /// four sleeps; a count of 0 or less sends nothing and returns false.
    /// </summary>
    public bool NotifyExistingLauncherInstance()
    {
        try
        {
            Log.Information("Another instance is already running. Sending message and closing.");

            Thread.Sleep(_configuration.PipeRetryDelay);

            var retryCount = _configuration.NotificationRetryCount;
            var messageSent = false;

            while (!messageSent && retryCount > 0)
            {
                // A new client on the launcher pipe for each attempt, disposed at the end of each
                // loop pass, rather than the injected _namedPipeClient.
                using var client = new Infrastructure.NamedPipe.NamedPipeClient(AppConstants.LauncherPipeName);
                messageSent = client.SendOneTimeMessage(PipeMessages.OtherInstanceStarted);
                
                if (messageSent)
                {
                    Log.Information("Message sent successfully to existing instance.");
                    break;
                }

                // The logged count is the value before the decrement, so the first failure with a
                // count of 3 reports 3.
                Log.Warning($"Failed to send message to existing instance, retrying ({retryCount} attempts left)");
                retryCount--;
                
                Thread.Sleep(_configuration.PipeRetryDelay);
            }

            if (!messageSent)
            {
                Log.Error("All attempts to communicate with existing instance failed.");
            }
            
            return messageSent;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to send message to existing application via named pipe.");
            return false;
        }
    }

    public bool SendShowWindowMessage()
    {
        try
        {
            Log.Information("Sending ShowWindow message to WpfDesktop...");
            var messageSent = _namedPipeClient.SendOneTimeMessage("ShowWindow");
            
            if (messageSent)
            {
                Log.Information("Successfully sent ShowWindow message to WpfDesktop");
            }
            else
            {
                Log.Warning("Failed to send ShowWindow message to WpfDesktop");
            }
            
            return messageSent;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error sending ShowWindow message to WpfDesktop");
            return false;
        }
    }

    /// <summary>
    /// Uses the injected client, whose target pipe is chosen outside this class; an exception is
    /// logged and reported as false, the same as a failed send.
    /// </summary>
    public bool SendEnableWindowMessage()
    {
        try
        {
            Log.Information("Sending EnableWindow message to WpfDesktop...");
            var messageSent = _namedPipeClient.SendOneTimeMessage("EnableWindow");
            
            if (messageSent)
            {
                Log.Information("Successfully sent EnableWindow message to WpfDesktop");
            }
            else
            {
                Log.Warning("Failed to send EnableWindow message to WpfDesktop");
            }
            
            return messageSent;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error sending EnableWindow message to WpfDesktop");
            return false;
        }
    }

    public bool IsWpfDesktopRunning()
    {
        try
        {
            // Check if the WpfDesktop mutex exists by trying to create it
            // If it already exists, WpfDesktop is running
            using var mutex = new Mutex(false, AppConstants.CoreAppMutex, out var createdNew);
            // The named mutex is opened without taking ownership; if it already existed, another
            // process created it, which is read as the desktop application running. Disposing at
            // the end of the using closes only this handle.
            return !createdNew;
        }
        catch (Exception ex)
        {
            // Any error answers false, which makes the caller launch a new instance.
            Log.Error(ex, "Error checking if WpfDesktop is running");
            // If we can't determine, assume it's not running to be safe
            return false;
        }
    }

    public void Dispose()
    {
        // Guarded by _disposed so a second call does nothing; the token is cancelled before the
        // server is disposed so the background StartAsync sees the cancellation first.
        if (!_disposed)
        {
            _disposed = true;
            _cancellationTokenSource.Cancel();
            
            _namedPipeServer.ServerError -= OnServerError;
            _namedPipeServer?.Dispose();
            _cancellationTokenSource?.Dispose();
        }
    }
}
