namespace BRIVENO.SimAtlas.Application.NamedPipe;

/// <summary>
/// What a pipe message handler asks of the server after it has handled a message.
/// </summary>
public enum MessageHandlerResult
{
    Continue,
    StopPipeServer,
    CloseConnection
}
