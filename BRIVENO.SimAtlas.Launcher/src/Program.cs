using Microsoft.Extensions.DependencyInjection;
using BRIVENO.SimAtlas.Launcher.Services;
using Serilog;
using BRIVENO.SimAtlas.Launcher.Configuration;
using BRIVENO.SimAtlas.Infrastructure.Services;
using Velopack;
using NuGet.Versioning;
using System.Runtime.CompilerServices;
using BRIVENO.SimAtlas.Shared;
using System.Diagnostics;
using System.IO;

namespace BRIVENO.SimAtlas.Launcher
{
    public class Program
    {
        [STAThread]
        private static void Main()
        {
            // Initialize Velopack FIRST, before any other code runs
            VelopackApp.Build()
                .OnBeforeUninstallFastCallback(v => {
                    // Kill running SimAtlas processes before uninstall to prevent file locks
                    KillSimAtlasProcesses();
                    var uninstaller = new UninstallService();
                    uninstaller.PerformUninstallCleanup();
                })
                .OnAfterUpdateFastCallback(v =>
                {
                    // Clear appsettings & userSettings cache after update to pick up new builtin.json
                    var appEnv = new AppEnvironmentService();
                    // Fast callbacks are synchronous, so the async cache clear is blocked on until
                    // it finishes.
                    appEnv.ClearConfigCacheAsync().GetAwaiter().GetResult();
                })
                .OnAfterInstallFastCallback(v =>
                {
                    // Also clear cache after fresh install for consistency
                    var appEnv = new AppEnvironmentService();
                    appEnv.ClearConfigCacheAsync().GetAwaiter().GetResult();
                })
                .OnBeforeUpdateFastCallback(v => {
                    // Kill running SimAtlas processes before update to prevent file locks
                    KillSimAtlasProcesses();
                })
                .Run();

            // After Velopack is initialized, run WPF application
            RunApp();
        }
        
        /// <summary>
        /// Keeps WPF types out of Main, so they are only loaded after Velopack has finished its
        /// checks.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoOptimization | MethodImplOptions.NoInlining)]
        private static void RunApp()
        {
            // The error dialogs send the user to these logs.
            Log.Logger = new LoggerConfiguration()
                .MinimumLevel.Debug()
                .WriteTo.File(Path.Combine(new AppEnvironmentService().RootPath, "logs", "launcher-.log"),
                    rollingInterval: RollingInterval.Day, retainedFileCountLimit: 7)
                .CreateLogger();

            var app = new App();
            app.InitializeComponent();
            app.Run();
        }
        
        /// <summary>
        /// Kill running SimAtlas processes to prevent file locks during Velopack operations
        /// </summary>
        private static void KillSimAtlasProcesses()
        {
            // Get current process to avoid killing ourselves
            var currentProcessId = Process.GetCurrentProcess().Id;

            // Kill Launcher processes
            var launcherProcesses = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(AppConstants.LauncherExecutableName));
            foreach (var process in launcherProcesses)
            {
                try
                {
                    // The current process is skipped because the launcher itself runs these hooks
                    // and would otherwise kill itself.
                    if (process.Id != currentProcessId)
                    {
                        process.Kill();
                    }
                }
                catch
                {
                    // Ignore individual process kill failures
                }
                finally
                {
                    process.Dispose();
                }
            }

            // Kill Core App processes
            var coreProcesses = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(AppConstants.CoreAppExecutableName));
            foreach (var process in coreProcesses)
            {
                try
                {
                    if (process.Id != currentProcessId)
                    {
                        process.Kill();
                    }
                }
                catch
                {
                    // Ignore individual process kill failures
                }
                finally
                {
                    process.Dispose();
                }
            }

            // Brief delay to ensure processes fully terminate
            Task.Delay(2000).Wait();
        }
    }
}
