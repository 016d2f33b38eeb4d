namespace BRIVENO.SimAtlas.Application.Services;

public class ApplicationLifecycleEventArgs(ApplicationLifecycleState state, string? message, Exception? error) : EventArgs
{
    public ApplicationLifecycleState State { get; } = state;
    public string? Message { get; } = message;
    public Exception? Error { get; } = error;
}
