namespace BRIVENO.SimAtlas.Application.Common;

public interface IUninstallService
{
    void PerformUninstallCleanup();
}
