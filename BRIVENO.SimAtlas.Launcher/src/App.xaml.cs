/*
 * Runs the launcher's startup and shutdown. OnStartup goes through a fixed series of steps and
 * keeps the name of the current one in a local, so any failure is logged and shown with that name
 * before the app shuts down with exit code 1. It builds the DI container, hands off to an already
 * running launcher when the startup service says so, runs the update check, and then starts a
 * named pipe server whose handler reacts to messages from the Core app and from later launcher
 * instances. In autostart mode it waits on the orchestration service with a token that the pipe
 * handler and OnExit can cancel, then wires the view model to the window and to the Core launch.
 * OnExit ends the session, disposes the services and flushes the log.
 */
using System;
using System.Configuration;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using BRIVENO.SimAtlas.Application.NamedPipe;
using BRIVENO.SimAtlas.Application.Services;
using BRIVENO.SimAtlas.Shared;
using BRIVENO.SimAtlas.Infrastructure.Services;
using BRIVENO.SimAtlas.Launcher.Configuration;
using BRIVENO.SimAtlas.Launcher.Services;
using BRIVENO.SimAtlas.Launcher.ViewModels;
using BRIVENO.SimAtlas.Infrastructure.NamedPipe;
using BRIVENO.SimAtlas.Infrastructure.supabase;
using BRIVENO.SimAtlas.Domain.Providers;
using Supabase;
using Serilog;
using Sentry;
using System.Diagnostics;
using System.IO;

namespace BRIVENO.SimAtlas.Launcher
{
using Application = System.Windows.Application;
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        private IServiceProvider? _serviceProvider;
        private LauncherWindow? _launcherWindow;
        private IStartupService? _startupService;
        private IUpdateService? _updateService;
        private IProcessCommunicationService? _processCommunicationService;
        private ILauncherOrchestrationService? _orchestrationService;

        /// <summary>
        /// Set from the command line and cleared when another instance starts. The launch handler
        /// built in ReInitialize reads it each time it runs, not when it is subscribed.
        /// </summary>
        private bool _autostart = false;
        /// <summary>
        /// Created with the App, so it exists before the pipe server starts. Three places share it:
        /// the autostart wait, the OtherInstanceStarted message, which cancels it, and OnExit,
        /// which cancels, disposes and clears it. Once cancelled it is never replaced, so any later
        /// wait on its token ends at once.
        /// </summary>
        private CancellationTokenSource? _waitForSimulatorCancellation = new();

        /// <summary>
        /// async void: nothing awaits this method, so every failure has to be caught by its own
        /// try/catch below. The awaits inside let the dispatcher keep running while updates and
        /// autostart are pending.
        /// </summary>
        protected override async void OnStartup(StartupEventArgs e)
        {
            // Updated before each step so the catch block can report where startup stopped.
            string currentStep = "Unknown";
            
            try
            {
                // Step 1: Base startup
                currentStep = "Base OnStartup";
                base.OnStartup(e);
                
                // Parse command line arguments
                currentStep = "Parsing command line arguments";
                // This is a substring match, so any argument that contains the text counts. For
                // example, both "--autostart" and "noautostart" turn autostart mode on.
                _autostart = e.Args.Any(p => p.Contains("autostart"));
                Log.Information("OnStartup: Autostart mode = {AutoStart}, Args = [{Args}]", _autostart, string.Join(", ", e.Args));
                
                // Initialize startup service
                currentStep = "Initializing startup service";
                // Built by hand because the container does not exist yet. The container also
                // registers IStartupService, but as a separate instance; OnExit disposes this one.
                var configuration = new LauncherConfiguration();
                _startupService = new StartupService(configuration);
                Log.Debug("OnStartup: Startup service initialized");

                // Step 2: Build service provider for dependency injection
                currentStep = "Building DI container";

                // A throwaway provider whose only job is to construct AppEnvironmentService. That
                // instance is then passed into the real container, so both share one object.
                var appEnv = new ServiceCollection()
                    .AddSingleton<IAppEnvironmentService, AppEnvironmentService>()
                    .BuildServiceProvider()
                    .GetRequiredService<IAppEnvironmentService>();
                _serviceProvider = LauncherServiceRegistration.ConfigureServices(appEnv);
                if (_serviceProvider == null)
                {
                    throw new InvalidOperationException("Failed to build service provider - returned null");
                }
                Log.Debug("OnStartup: Service provider built successfully");

                // Step 3: Get critical services
                currentStep = "Getting process communication service";
                _processCommunicationService = _serviceProvider.GetRequiredService<IProcessCommunicationService>();
                if (_processCommunicationService == null)
                {
                    throw new InvalidOperationException("ProcessCommunicationService is null after DI resolution");
                }
                Log.Debug("OnStartup: Process communication service obtained");

                // Step 4: Check for existing instance
                currentStep = "Checking for existing instance";
                // A false result ends startup here. The early return means no pipe server, update
                // check or window is set up for this process.
                var canContinue = await _startupService.InitializeAsync(e.Args);
                if (!canContinue)
                {
                    Log.Information("OnStartup: Another instance detected, notifying and closing");
                    NotifyExistingProcessAndClose();
                    return;
                }
                Log.Debug("OnStartup: Single instance check passed");

                // Step 5: Get update service
                currentStep = "Getting update service";
                _updateService = _serviceProvider.GetRequiredService<IUpdateService>();
                if (_updateService == null)
                {
                    throw new InvalidOperationException("UpdateService is null after DI resolution");
                }
                Log.Debug("OnStartup: Update service obtained");

                // Step 6: Get orchestration service
                currentStep = "Getting orchestration service";
                _orchestrationService = _serviceProvider.GetRequiredService<ILauncherOrchestrationService>();
                if (_orchestrationService == null)
                {
                    throw new InvalidOperationException("OrchestrationService is null after DI resolution");
                }
                Log.Debug("OnStartup: Orchestration service obtained");

                // Step 7: Check for updates
                currentStep = "Checking for updates";
                // Awaited before the pipe server starts; a failed check is logged by the update
                // service and startup goes on.
                await _updateService.CheckAndApplyUpdatesAsync(_autostart);
                Log.Debug("OnStartup: Update check completed");

                // Step 8: Setup named pipe server for communication with Core app
                currentStep = "Setting up named pipe communication";
                // The handler's return value controls the server: Continue keeps listening and
                // StopPipeServer ends it. Every path that closes or restarts the app returns
                // StopPipeServer; everything else, including errors, returns Continue.
                _processCommunicationService.StartNamedPipeServer(async (message) =>
                {
                    try
                    {
                        // Input validation
                        if (string.IsNullOrEmpty(message))
                        {
                            Log.Warning("Received null or empty pipe message");
                            return MessageHandlerResult.Continue;
                        }
                        
                        // Messages longer than 1024 characters are dropped without action. A
                        // 1024-character message passes, a 1025-character one does not.
                        if (message.Length > 1024) // Reasonable limit for pipe messages
                        {
                            Log.Warning("Received oversized pipe message: {MessageLength} chars", message.Length);
                            return MessageHandlerResult.Continue;
                        }

                        // Matches exact constant strings only. Any other text skips every case and
                        // reaches the Continue at the end.
                        switch (message)
                        {
                            case PipeMessages.RequestLauncherPath:
                                // The reply goes out through the separate client pipe that targets
                                // the Core pipe name, not back through this server. It is sent
                                // only when the runtime can report the process path.
                                var namedPipeClient = _serviceProvider.GetRequiredService<INamedPipeClient>();
                                var mainModulePath = Environment.ProcessPath;
                                if (mainModulePath != null)
                                {
                                    namedPipeClient.SendOneTimeMessage(PipeMsgTemplates.LauncherPathTemplate(mainModulePath), 3000);
                                }
                                else
                                {
                                    Log.Warning("Unable to get main module filename for launcher path request");
                                }
                                break;
                                
                            case PipeMessages.WpfDesktopShuttingDown:
                                Log.Information("WpfDesktop is shutting down gracefully");
                                
                                // Only shutdown Launcher if auto-start is disabled
                                if (!Autostart.IsEnabled(AppConstants.LauncherName))
                                {
                                    Log.Information("Autostart is disabled - shutting down Launcher");
                                    // Dispatcher.Invoke runs the shutdown on the UI thread. If
                                    // Shutdown throws, Environment.Exit ends the process with code
                                    // 0.
                                    Dispatcher.Invoke(() =>
                                    {
                                        try
                                        {
                                            Application.Current.Shutdown();
                                        }
                                        catch
                                        {
                                            Environment.Exit(0);
                                        }
                                    });
                                }
                                else
                                {
                                    Log.Information("Autostart is enabled - keeping Launcher running");
                                }
                                return MessageHandlerResult.StopPipeServer;
                                
                            case PipeMessages.WpfDesktopRestartShutdown:
                                Log.Information("WpfDesktop is shutting down for restart - will restart Core application");
                                // Restart the Core application after a short delay
                                _ = Task.Run(async () =>
                                {
                                    try
                                    {
                                        // Wait a moment for Core app to fully shut down
                                        await Task.Delay(TimeSpan.FromSeconds(2));
                                        Log.Information("Restarting Core application...");
                                        await _orchestrationService.LaunchCoreApplicationAsync();
                                    }
                                    catch (Exception ex)
                                    {
                                        Log.Error(ex, "Failed to restart Core application");
                                    }
                                });
                                return MessageHandlerResult.StopPipeServer;
                                
                            case PipeMessages.InstantForceShutdown:
                                Log.Information("Received instant forced shutdown message");
                                Dispatcher.Invoke(() =>
                                {
                                    try
                                    {
                                        // Exit code 1 here, against 0 for the normal shutdown path
                                        // above; Environment.Exit(1) is the fallback if Shutdown
                                        // throws.
                                        Application.Current.Shutdown(1);
                                    }
                                    catch
                                    {
                                        Environment.Exit(1);
                                    }
                                });
                                return MessageHandlerResult.StopPipeServer;
                                
                            case PipeMessages.OtherInstanceStarted:
                                Log.Information("Another instance started - checking if Core app is running");
                                
                                // Disable autostart since user manually launched
                                _autostart = false;

                                // cancel wait for current WpfDesktop
                                _waitForSimulatorCancellation.Cancel();

                                // Check if Core app is already running, if not launch it
                                if (!_processCommunicationService.IsWpfDesktopRunning())
                                {
                                    Log.Information("Core app is not running - launching it");
                                    await _orchestrationService.LaunchCoreApplicationAsync();
                                }
                                else
                                {
                                    // send show message for current WpfDesktop
                                    Log.Information("Core app is running - sending ShowWindow message");
                                    _processCommunicationService.SendShowWindowMessage();
                                }
                                break;
                        }
                        
                        return MessageHandlerResult.Continue;
                    }
                    catch (Exception exception)
                    {
                        Log.Error(exception, "Error handling named pipe message: {Message}", message);
                        
                        // Add error context for debugging
                        SentrySdk.ConfigureScope(scope =>
                        {
                            scope.SetTag("component", "named_pipe_handler");
                            scope.SetTag("message_received", message ?? "null");
                            scope.SetExtra("message_length", message?.Length ?? 0);
                        });
                        SentrySdk.CaptureException(exception);
                        
                        // Continue processing messages despite this error
                        return MessageHandlerResult.Continue;
                    }
                });
                Log.Debug("OnStartup: Named pipe server started");

                // Step 9: Handle autostart scenario
                currentStep = "Handling autostart scenario";
                // Awaited before the window is resolved, so the view model setup waits until
                // autostart finishes, fails or is cancelled. Because the pipe server is already
                // running, an OtherInstanceStarted message can cancel this wait.
                if (_autostart)
                {
                    try
                    {
                        await _orchestrationService.HandleAutoStartAsync(_waitForSimulatorCancellation.Token);
                        Log.Debug("OnStartup: Autostart handling completed");
                    }
                    catch (OperationCanceledException)
                    {
                        Log.Debug("Autostart was cancelled");
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex, "Error during autostart handling");
                    }
                }

                // Step 10: Heartbeat monitoring removed - now using process-based monitoring
                Log.Debug("OnStartup: Heartbeat monitoring removed - using process-based monitoring");

                // Step 12: Subscribe to orchestration service events
                currentStep = "Setting up orchestration service events";
                _orchestrationService.CoreApplicationExited += () =>
                {
                };
                Log.Debug("OnStartup: Orchestration service events configured");

                // Step 13: Create and show main window
                currentStep = "Creating LauncherViewModel";
                // Registered as a singleton, so this is the same instance ReInitialize resolves
                // later. The event wiring here and the handler set there therefore reach one
                // object.
                var launcherViewModel = _serviceProvider.GetRequiredService<LauncherViewModel>();
                if (launcherViewModel == null)
                {
                    throw new InvalidOperationException("LauncherViewModel is null after DI resolution");
                }
                Log.Debug("OnStartup: LauncherViewModel created successfully");
                
                currentStep = "Resolving LauncherWindow";
                _launcherWindow = _serviceProvider.GetRequiredService<LauncherWindow>();
                if (_launcherWindow == null)
                {
                    throw new InvalidOperationException("LauncherWindow is null after DI resolution");
                }
                Log.Debug("OnStartup: LauncherWindow resolved successfully");

                // Step 14: Setup window visibility events
                currentStep = "Setting up window visibility events";
                // If the window is already visible it is brought to the front; otherwise it is
                // shown.
                launcherViewModel.ShowWindow += () =>
                {
                    if (_launcherWindow.IsVisible)
                    {
                        _launcherWindow.Activate();
                    }
                    else
                    {
                        _launcherWindow.Show();
                    }
                };

                launcherViewModel.HideWindow += () =>
                {
                    if (_launcherWindow.IsVisible)
                    {
                        _launcherWindow.Hide();
                    }
                };
                Log.Debug("OnStartup: Window visibility events configured");

                // Step 15: Start core application launch process
                currentStep = "Calling ReInitialize";
                // Runs last, after the window events are wired, because StartSetup may raise
                // ShowWindow.
                ReInitialize();
                Log.Information("OnStartup completed successfully");
                
            }
            catch (Exception ex)
            {
                var errorMessage = $"Critical error during application startup at step '{currentStep}': {ex.Message}";
                
                // Log detailed error information
                Log.Fatal(ex, "OnStartup failed at step: {CurrentStep}. Full exception details: {ExceptionType}: {ExceptionMessage}", 
                    currentStep, ex.GetType().Name, ex.Message);
                
                // Add inner exception details if available (limited depth)
                var innerEx = ex.InnerException;
                // Logs at most three levels of inner exceptions. With a chain of five, only levels
                // 1 to 3 are written.
                for (int level = 1; innerEx != null && level <= 3; level++)
                {
                    Log.Fatal("Inner Exception {Level}: {InnerExceptionType}: {InnerExceptionMessage}", 
                        level, innerEx.GetType().Name, innerEx.Message);
                    innerEx = innerEx.InnerException;
                }
                
                // Log system information for debugging
                Log.Fatal("System Info - OS: {OS}, Framework: {Framework}, Working Directory: {WorkingDirectory}", 
                    Environment.OSVersion, Environment.Version, Environment.CurrentDirectory);

                // Show user-friendly error message
                try
                {
                    MessageBox.Show($"SimAtlas Launcher failed to start.\n\n" +
                                   $"Error at: {currentStep}\n" +
                                   $"Details: {ex.Message}\n\n" +
                                   $"Please check the application logs for more details and contact support if the problem persists.",
                                   "SimAtlas Launcher - Startup Error", 
                                   MessageBoxButton.OK, 
                                   MessageBoxImage.Error);
                }
                catch
                {
                    // Even showing the message failed - log it (minimal message)
                    Log.Fatal("Could not display error message to user - system may be in critical state");
                }

                // Try graceful shutdown, forcibly if needed
                try
                {
                    // Exit code 1 signals a failed start; Environment.Exit(1) is the fallback if
                    // Shutdown throws.
                    Application.Current.Shutdown(1);
                }
                catch
                {
                    Environment.Exit(1);
                }
            }
        }

        /// <summary>
        /// Needs the provider, the orchestration service and the process communication service set,
        /// and throws if any is missing. It first removes every handler attached to
        /// LaunchCoreApplication, so after any number of calls exactly one launch handler remains,
        /// then starts the view model's setup on the UI thread.
        /// </summary>
        private void ReInitialize()
        {
            Log.Debug("ReInit()");
            if (_serviceProvider == null || _orchestrationService == null || _processCommunicationService == null)
            {
                throw new Exception("Could not reinitialize application - services are not available");
            }
            
            var launcherViewModel = _serviceProvider.GetRequiredService<LauncherViewModel>();

            // Clear existing event handlers to prevent duplicate subscriptions
            if (launcherViewModel.LaunchCoreApplication != null)
            {
                // Walks a snapshot of the invocation list, so removing handlers while looping does
                // not change what is being looped over.
                foreach (Delegate d in launcherViewModel.LaunchCoreApplication.GetInvocationList())
                {
                    launcherViewModel.LaunchCoreApplication -= (Action)d;
                }
            }

            launcherViewModel.LaunchCoreApplication += async () =>
            {
                await _orchestrationService.LaunchCoreApplicationAsync(_autostart);
            };

            // Start the UI
            Dispatcher.Invoke(() =>
            {
                // With OnExplicitShutdown, hiding or closing the window does not end the process.
                // Only the Shutdown calls in this class do.
                ShutdownMode = ShutdownMode.OnExplicitShutdown;
                launcherViewModel.StartSetup();
            });
        }

        private void HandleWpfDesktopConnectionLost()
        {
            Log.Information("Core application connection lost - shutting down launcher");
            Application.Current.Shutdown();
        }
        
        private async Task RestartCoreApplicationAsync()
        {
            try
            {
                // Wait a moment for Core app to fully shut down
                await Task.Delay(TimeSpan.FromSeconds(2));
                
                Log.Information("Restarting Core application...");
                await _orchestrationService.LaunchCoreApplicationAsync();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to restart Core application");
            }
        }

        /// <summary>
        /// Logs the exception, shows it and marks it handled, so the app keeps running. The Sentry
        /// session is still ended as Crashed. Shutdown with code 1 happens only for
        /// OutOfMemoryException or StackOverflowException.
        /// </summary>
        private void Application_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            Log.Fatal(e.Exception, "Unhandled exception in Launcher application");
            MessageBox.Show($"An unhandled exception occurred in the Launcher: {e.Exception.Message}", "SimAtlas Launcher Error", MessageBoxButton.OK, MessageBoxImage.Error);
            e.Handled = true;
            SentrySdk.EndSession(SessionEndStatus.Crashed);
            if (e.Exception is OutOfMemoryException || e.Exception is StackOverflowException)
            {
                Log.Fatal("Critical exception detected, shutting down application");
                Application.Current.Shutdown(1);
            }
        }

        /// <summary>
        /// Notify existing process and close.
        /// </summary>
        private void NotifyExistingProcessAndClose()
        {
            // Sends the notice to the running launcher before this process shuts down.
            _processCommunicationService?.NotifyExistingLauncherInstance();
            Application.Current.Shutdown();
        }

        /// <summary>
        /// Cancelling the token here ends any pending autostart wait, and the field is set to null
        /// after disposal. The services are disposed before the provider, and Log.CloseAndFlush
        /// runs last so log entries written during the disposals still reach the file.
        /// </summary>
        protected override void OnExit(ExitEventArgs e)
        {
            base.OnExit(e);

            Log.Information("--- SimAtlas Launcher exiting ---");

            try
            {
                SentrySdk.EndSession(SessionEndStatus.Exited);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Failed to end Sentry session during launcher shutdown");
            }

            if (_waitForSimulatorCancellation != null)
            {
                _waitForSimulatorCancellation.Cancel();
                _waitForSimulatorCancellation.Dispose();
                _waitForSimulatorCancellation = null;
            }

            _processCommunicationService?.Dispose();
            _startupService?.Dispose();
            _orchestrationService?.Dispose();
            (_serviceProvider as IDisposable)?.Dispose();

            Log.CloseAndFlush();
        }
    }
}
