namespace BRIVENO.SimAtlas.Launcher.Services;

public interface IUpdateService
{
    Task CheckAndApplyUpdatesAsync(bool isAutostart);
}
