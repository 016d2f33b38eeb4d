using BRIVENO.SimAtlas.Application.NamedPipe;

namespace BRIVENO.SimAtlas.Launcher.Services;

public interface IProcessCommunicationService : IDisposable
{
    void StartNamedPipeServer(Func<string, Task<MessageHandlerResult>> messageHandler);
    bool NotifyExistingLauncherInstance();
    bool SendShowWindowMessage();
    bool SendEnableWindowMessage();
    bool IsWpfDesktopRunning();
}
