namespace BRIVENO.SimAtlas.Application.Services;

public enum ApplicationLifecycleState
{
    Idle,
    Cleanup,
    LoggingOut,
    Logout,
    Shutdown
}
