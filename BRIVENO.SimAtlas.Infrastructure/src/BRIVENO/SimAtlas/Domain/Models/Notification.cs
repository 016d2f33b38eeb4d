namespace BRIVENO.SimAtlas.Domain.Models;

public class Notification
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public NotificationType Type { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public bool AutoDismiss { get; set; }
    public TimeSpan? AutoDismissDelay { get; set; }
}
