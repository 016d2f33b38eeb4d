/*
 * Builds the launcher's DI container. Every service here is registered as a singleton, so each
 * resolve returns the same object. The environment service passed in is registered as that exact
 * instance. The pipe server listens on the launcher pipe name while the pipe client targets the
 * Core pipe name, and the Supabase client is built right away, at registration time, rather than
 * on first use.
 */
using BRIVENO.SimAtlas.Domain.Services;
using BRIVENO.SimAtlas.Application.NamedPipe;
using BRIVENO.SimAtlas.Domain.Providers;
using BRIVENO.SimAtlas.Infrastructure;
using BRIVENO.SimAtlas.Infrastructure.NamedPipe;
using BRIVENO.SimAtlas.Infrastructure.Services;
using BRIVENO.SimAtlas.Infrastructure.supabase;
using BRIVENO.SimAtlas.Launcher.Configuration;
using BRIVENO.SimAtlas.Launcher.Services;
using BRIVENO.SimAtlas.Launcher.ViewModels;
using BRIVENO.SimAtlas.Shared;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using Supabase;
using BRIVENO.SimAtlas.Application.Services;

namespace BRIVENO.SimAtlas.Launcher
{
    internal class LauncherServiceRegistration
    {
        public static IServiceProvider ConfigureServices(IAppEnvironmentService appEnv)
        {
            var serviceCollection = new ServiceCollection();

            serviceCollection.AddSingleton<IAppEnvironmentService>(appEnv);

            // Sends Microsoft.Extensions.Logging output to Serilog's static logger.
            serviceCollection.AddLogging(builder => builder.AddSerilog());

            serviceCollection.AddSingleton<LauncherConfiguration>();

            serviceCollection.AddSingleton<ISecurityMonitorService, SecurityDummyService>();

            serviceCollection.AddSingleton<ISimulatorEnviromentService, SimulatorEnviromentService>();

            serviceCollection.AddSingleton<IUserSettingsService, UserSettingsService>();

            // A factory is used so the pipe name can be passed to the constructor.
            serviceCollection.AddSingleton<BRIVENO.SimAtlas.Application.NamedPipe.INamedPipeServer>(sp =>
                new BRIVENO.SimAtlas.Infrastructure.NamedPipe.NamedPipeServer(AppConstants.LauncherPipeName));

            serviceCollection.AddSingleton<INamedPipeClient>(sp =>
                new NamedPipeClient(AppConstants.CorePipeName));

            serviceCollection.AddSingleton(new Client(SupabaseSetup.SupabaseUrl, SupabaseSetup.SupabaseAnon, SupabaseSetup.supabaseOptions));
            serviceCollection.AddSingleton<ISupabaseService, SupabaseService>();
            serviceCollection.AddSingleton<ICdnTokenProvider, SupabaseCndTokenProvider>();

            serviceCollection.AddSingleton<ISimulatorMonitorService, BRIVENO.SimAtlas.Application.Services.SimulatorMonitorService>();

            // Register Launcher-specific services
            serviceCollection.AddSingleton<IStartupService, StartupService>();
            serviceCollection.AddSingleton<IUpdateService, UpdateService>();
            serviceCollection.AddSingleton<IProcessCommunicationService, ProcessCommunicationService>();
            serviceCollection.AddSingleton<ILauncherOrchestrationService, LauncherOrchestrationService>();

            // Register ViewModels
            serviceCollection.AddSingleton<LauncherViewModel>();

            // Register main window
            serviceCollection.AddSingleton<LauncherWindow>();

            // The caller owns the returned provider; App disposes it in OnExit.
            return serviceCollection.BuildServiceProvider();
        }
    }
}
