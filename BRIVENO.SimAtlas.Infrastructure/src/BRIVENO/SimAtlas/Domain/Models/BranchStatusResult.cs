namespace BRIVENO.SimAtlas.Domain.Models;

public record BranchStatusResult(BranchStatus Status, string? Message = null, BranchEnableFailureType? FailureType = null)
{
    public bool IsSuccess => Status is BranchStatus.CanEnable or BranchStatus.Enabled;

    public static BranchStatusResult CanEnable() => new(BranchStatus.CanEnable);
    public static BranchStatusResult Enabled() => new(BranchStatus.Enabled);
    public static BranchStatusResult CannotEnable(string message, BranchEnableFailureType failureType) => new(BranchStatus.CannotEnable, message, failureType);
    public static BranchStatusResult WithMessage(BranchStatus status, string message) => new(status, message);
}
