namespace BRIVENO.SimAtlas.Domain.Models;

public class NotificationEventArgs(Notification notification) : EventArgs
{
    public Notification Notification { get; } = notification;
}
