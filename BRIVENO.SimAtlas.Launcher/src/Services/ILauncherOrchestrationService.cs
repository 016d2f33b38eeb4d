namespace BRIVENO.SimAtlas.Launcher.Services;

public interface ILauncherOrchestrationService : IDisposable
{
    event Action? CoreApplicationExited;

    Task HandleAutoStartAsync(CancellationToken cancellationToken);
    Task LaunchCoreApplicationAsync(bool isAutostart = false);
}
