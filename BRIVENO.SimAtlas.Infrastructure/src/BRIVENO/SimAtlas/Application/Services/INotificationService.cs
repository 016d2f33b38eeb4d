using System.Collections.ObjectModel;
using BRIVENO.SimAtlas.Domain.Models;

namespace BRIVENO.SimAtlas.Application.Services;

public interface INotificationService
{
    ObservableCollection<Notification> Notifications { get; }
    bool HasNotifications { get; }
    int NotificationCount { get; }

    event EventHandler<NotificationEventArgs>? NotificationAdded;
    event EventHandler<NotificationEventArgs>? NotificationRemoved;
    event EventHandler? NotificationsChanged;

    void AddNotification(Notification notification);
    void RemoveNotification(string notificationId);
    void RemoveNotification(Notification notification);
    void RemoveNotificationsByType(NotificationType type);
    void ClearAllNotifications();
    Notification? GetNotificationById(string id);
    IEnumerable<Notification> GetNotificationsByType(NotificationType type);
}
