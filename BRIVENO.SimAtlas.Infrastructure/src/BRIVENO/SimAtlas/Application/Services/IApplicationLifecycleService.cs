namespace BRIVENO.SimAtlas.Application.Services;

public interface IApplicationLifecycleService
{
    ApplicationLifecycleState CurrentState { get; }
    bool IsRestarting { get; }
    event EventHandler<ApplicationLifecycleEventArgs>? LifecycleStateChanged;

    Task LogoutAsync();
    Task ShutdownAsync();
    Task RestartAsync();
    Task CleanupResourcesAsync();
}
