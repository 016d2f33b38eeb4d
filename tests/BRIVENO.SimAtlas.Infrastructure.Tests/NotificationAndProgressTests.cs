using BRIVENO.SimAtlas.Domain.Models;
using BRIVENO.SimAtlas.Infrastructure.Services;

namespace BRIVENO.SimAtlas.Infrastructure.Tests;

public class NotificationAndProgressTests
{
    [Fact]
    public async Task Notifications_are_added_auto_dismissed_and_removed_by_type()
    {
        SynchronizationContext.SetSynchronizationContext(null);
        using var service = new NotificationService();
        var info = new Notification { Type = NotificationType.Info };
        var error = new Notification { Type = NotificationType.Error };
        var warning = new Notification { Type = NotificationType.Warning };
        var expired = new Notification
        {
            Type = NotificationType.Warning,
            AutoDismiss = true,
            AutoDismissDelay = TimeSpan.FromSeconds(1),
            CreatedAt = DateTime.UtcNow.AddMinutes(-1)
        };
        service.AddNotification(info);
        service.AddNotification(error);
        service.AddNotification(warning);
        service.AddNotification(expired);
        Assert.Equal(4, service.NotificationCount);

        service.RemoveNotificationsByType(NotificationType.Error);
        Assert.Null(service.GetNotificationById(error.Id));

        await TestEnvironment.WaitUntil(() => service.GetNotificationById(expired.Id) == null, 8000);
        Assert.Equal([info, warning], service.Notifications);

        // Without a context, auto-dismiss adds from many threads at once each replace the last.
        await Task.WhenAll(Enumerable.Range(0, 4).Select(_ => Task.Factory.StartNew(() =>
        {
            for (var i = 0; i < 5000; i++) service.AddNotification(new Notification { Type = NotificationType.Success, AutoDismiss = true });
        }, TaskCreationOptions.LongRunning)));
        Assert.Single(service.GetNotificationsByType(NotificationType.Success));
    }

    [Fact]
    public void Progress_is_throttled_but_completion_and_forced_reports_pass()
    {
        using var service = new ProgressReportingService();
        var details = new FileDownloadDetails { TotalBytes = 100, DownloadedBytes = 10 };
        var reported = 0;
        void Callback(FileDownloadDetails _) => reported++;

        service.ReportProgress(details, Callback);
        details.DownloadedBytes = 20;
        service.ReportProgress(details, Callback);
        Assert.Equal(1, reported);

        service.ForceReportProgress(details, Callback);
        details.DownloadedBytes = 100;
        service.ReportProgress(details, Callback);
        Assert.Equal(3, reported);
    }
}
