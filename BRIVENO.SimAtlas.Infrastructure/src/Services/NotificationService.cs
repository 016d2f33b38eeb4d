using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Timers;
using BRIVENO.SimAtlas.Application.Services;
using BRIVENO.SimAtlas.Domain.Models;

namespace BRIVENO.SimAtlas.Infrastructure.Services;

/// <summary>
/// Service for managing global toast notifications throughout the application.
/// </summary>
public class NotificationService : INotificationService, IDisposable
{
    private readonly ObservableCollection<Notification> _notifications;
    private readonly System.Timers.Timer _autoDismissTimer;
    private readonly SynchronizationContext? _syncContext;

    /// <summary>
    /// Initializes a new instance of the <see cref="NotificationService"/> class.
    /// </summary>
    /// <param name="synchronizationContext">Optional UI synchronization context for dispatching events.</param>
    public NotificationService(SynchronizationContext? synchronizationContext = null)
    {
        _notifications = new ObservableCollection<Notification>();
        // When no context is given, the one current at construction is captured; built off the UI
        // thread it is usually null and actions then run inline.
        _syncContext = synchronizationContext ?? SynchronizationContext.Current;
        
        // Timer for checking and removing auto-dismiss notifications every 5 seconds
        _autoDismissTimer = new System.Timers.Timer(TimeSpan.FromSeconds(5).TotalMilliseconds);
        // Elapsed fires on a thread-pool thread; the handler routes its work through PostToContext
        // before touching the collection.
        _autoDismissTimer.Elapsed += CheckForAutoDismiss;
        _autoDismissTimer.AutoReset = true;
        _autoDismissTimer.Start();
    }

    /// <summary>
    /// Gets the observable collection of active notifications for UI binding.
    /// </summary>
    public ObservableCollection<Notification> Notifications => _notifications;

    /// <summary>
    /// Gets a value indicating whether there are any notifications.
    /// </summary>
    public bool HasNotifications => _notifications.Count > 0;

    /// <summary>
    /// Gets the total number of active notifications.
    /// </summary>
    public int NotificationCount => _notifications.Count;

    /// <summary>
    /// Event fired when a notification is added.
    /// </summary>
    public event EventHandler<NotificationEventArgs>? NotificationAdded;

    /// <summary>
    /// Event fired when a notification is removed.
    /// </summary>
    public event EventHandler<NotificationEventArgs>? NotificationRemoved;

    /// <summary>
    /// Event fired when the notification collection changes.
    /// </summary>
    public event EventHandler? NotificationsChanged;


    /// <summary>
    /// Adds a new notification to the display queue.
    /// </summary>
    /// <param name="notification">The notification to add.</param>
    public void AddNotification(Notification notification)
    {
        if (notification == null)
            return;

        PostToContext(() =>
        {
            // Remove existing AutoDismiss notifications of the same type before adding the new one
            if (notification.AutoDismiss)
            {
                foreach (var existing in _notifications.Where(n => n.Type == notification.Type && n.AutoDismiss).ToList())
                    RemoveNotificationInternal(existing);
            }

            _notifications.Add(notification);
            NotificationAdded?.Invoke(this, new NotificationEventArgs(notification));
            NotificationsChanged?.Invoke(this, EventArgs.Empty);
        });
    }

    /// <summary>
    /// Removes a notification by its ID.
    /// </summary>
    /// <param name="notificationId">The ID of the notification to remove.</param>
    public void RemoveNotification(string notificationId)
    {
        // An empty ID is still looked up and simply matches nothing unless a notification has an
        // empty ID.
        if (notificationId == null)
            return;

        PostToContext(() =>
        {
            var notificationToRemove = _notifications.FirstOrDefault(n => n.Id == notificationId);
            if (notificationToRemove != null)
            {
                RemoveNotificationInternal(notificationToRemove);
            }
        });
    }

    /// <summary>
    /// Removes a specific notification.
    /// </summary>
    /// <param name="notification">The notification to remove.</param>
    public void RemoveNotification(Notification notification)
    {
        if (notification == null)
            return;

        PostToContext(() =>
        {
            RemoveNotificationInternal(notification);
        });
    }

    /// <summary>
    /// Removes all notifications of a specific type.
    /// </summary>
    /// <param name="type">The type of notifications to remove.</param>
    public void RemoveNotificationsByType(NotificationType type)
    {
        PostToContext(() =>
        {
            RemoveNotificationsByTypeInternal(type);
        });
    }

    /// <summary>
    /// Clears all notifications.
    /// </summary>
    public void ClearAllNotifications()
    {
        PostToContext(() =>
        {
            // Copied first, because removing while enumerating the ObservableCollection would
            // throw.
            var notificationsToRemove = _notifications.ToList();
            foreach (var notification in notificationsToRemove)
            {
                RemoveNotificationInternal(notification);
            }
        });
    }

    /// <summary>
    /// Gets a notification by its ID.
    /// </summary>
    /// <param name="id">The notification ID.</param>
    /// <returns>The notification if found, null otherwise.</returns>
    public Notification? GetNotificationById(string id)
    {
        // Reads the collection directly without posting to the context, so it can run at the same
        // time as a pending change.
        return _notifications.FirstOrDefault(n => n.Id == id);
    }

    /// <summary>
    /// Gets all notifications of a specific type.
    /// </summary>
    /// <param name="type">The notification type to filter by.</param>
    /// <returns>All matching notifications.</returns>
    public IEnumerable<Notification> GetNotificationsByType(NotificationType type)
    {
        // Deferred query: it is evaluated when enumerated, and throws if the collection changes
        // during that enumeration.
        return _notifications.Where(n => n.Type == type);
    }

    /// <summary>
    /// Checks for AutoDismiss notifications that have exceeded their delay and removes them.
    /// </summary>
    private void CheckForAutoDismiss(object? sender, ElapsedEventArgs? e)
    {
        PostToContext(() =>
        {
            var now = DateTime.UtcNow;
            var notificationsToRemove = _notifications
                .Where(n =>
                    n.AutoDismiss &&
                    n.AutoDismissDelay.HasValue &&
                    (now - n.CreatedAt) > n.AutoDismissDelay.Value)
                .ToList();

            if (notificationsToRemove.Count <= 0)
            {
                return;
            }

            foreach (var notification in notificationsToRemove)
            {
                RemoveNotificationInternal(notification);
            }
        });
    }

    /// <summary>
    /// Internal method to remove a notification from the collection.
    /// </summary>
    private void RemoveNotificationInternal(Notification notification)
    {
        // Events only fire when something was actually removed, so posting the same removal twice
        // raises them once.
        if (notification != null && _notifications.Remove(notification))
        {
            NotificationRemoved?.Invoke(this, new NotificationEventArgs(notification));
            NotificationsChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Internal method to remove notifications of a specific type.
    /// </summary>
    private void RemoveNotificationsByTypeInternal(NotificationType type)
    {
        var notificationsToRemove = _notifications.Where(n => n.Type == type).ToList();
        foreach (var notification in notificationsToRemove)
        {
            RemoveNotificationInternal(notification);
        }
    }

    /// <summary>
    /// With a context, the work is queued and runs later, so changes are not yet visible when the
    /// public method returns. Without one, it runs at once under a lock, since callers and timer
    /// ticks then change the collection from their own threads.
    /// </summary>
    private void PostToContext(Action action)
    {
        var syncContext = _syncContext;
        if (syncContext != null)
        {
            syncContext.Post(_ => action(), null);
        }
        else
        {
            lock (_notifications)
            {
                action();
            }
        }
    }

    /// <summary>
    /// Disposes the notification service and stops the timer.
    /// </summary>
    public void Dispose()
    {
        // Stopping does not cancel a tick already running, and work already posted to the context
        // can still run after disposal.
        _autoDismissTimer?.Stop();
        _autoDismissTimer?.Dispose();
    }
}
