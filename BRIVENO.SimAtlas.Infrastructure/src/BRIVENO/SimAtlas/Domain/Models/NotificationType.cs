namespace BRIVENO.SimAtlas.Domain.Models;

public enum NotificationType
{
    Info,
    Success,
    Warning,
    Error
}
