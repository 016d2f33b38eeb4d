namespace BRIVENO.SimAtlas.Application.Services;

/// <summary>
/// Branch preloading: the low-priority downloads that fetch a branch ahead of use.
/// </summary>
public interface IBranchLifecycleService
{
    void CancelPreload();
}
