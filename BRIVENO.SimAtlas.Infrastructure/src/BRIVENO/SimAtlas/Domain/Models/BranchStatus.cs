namespace BRIVENO.SimAtlas.Domain.Models;

public enum BranchStatus
{
    CanEnable,
    CannotEnable,
    Enabled,
    RestartRequired
}
