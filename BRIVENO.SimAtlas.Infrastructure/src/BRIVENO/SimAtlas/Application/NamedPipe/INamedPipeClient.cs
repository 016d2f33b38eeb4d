namespace BRIVENO.SimAtlas.Application.NamedPipe;

public interface INamedPipeClient
{
    event EventHandler? Connected;
    event EventHandler? Disconnected;

    Task SendAsync(string message, CancellationToken token);
    bool SendOneTimeMessage(string message, int timeoutMs = 3000);
}
