namespace BRIVENO.SimAtlas.Application.NamedPipe;

public interface INamedPipeServer : IDisposable
{
    event EventHandler? ClientConnected;
    event EventHandler? ClientDisconnected;
    event EventHandler<Exception>? ServerError;

    Task StartAsync(Func<string, Task<MessageHandlerResult>>? onMessageReceived);
    Task StartAsync(Func<string, Task<MessageHandlerResult>>? onMessageReceived, CancellationToken cancellationToken);
    void RegisterMessageHandler(Func<string, Task<MessageHandlerResult>> onMessageReceived);
    bool UnregisterMessageHandler(Func<string, Task<MessageHandlerResult>> onMessageReceived);
}
