namespace BRIVENO.SimAtlas.Domain.Models;

public enum BranchEnableFailureType
{
    Unknown,
    AuthenticationRequired,
    ConflictingBranch,
    BranchNotSupported,
    NotFoundInDatabase,
    AlreadyInstalled,
    SystemError
}
