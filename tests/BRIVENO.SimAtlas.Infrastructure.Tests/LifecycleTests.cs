using BRIVENO.SimAtlas.Application.Services;
using BRIVENO.SimAtlas.Domain.Models;
using BRIVENO.SimAtlas.Infrastructure.cbfs;
using BRIVENO.SimAtlas.Infrastructure.Services;
using Microsoft.Extensions.Logging.Abstractions;

namespace BRIVENO.SimAtlas.Infrastructure.Tests;

public class LifecycleTests
{
    /// <summary>
    /// The lifecycle service over a signed-in account with a temporary file in the cache and a
    /// preload download that the CDN holds open.
    /// </summary>
    private static async Task<(Delivery, ApplicationLifecycleService, string, Task, TestHttp)> Busy()
    {
        var delivery = await Delivery.Start();
        var gate = new TaskCompletionSource();
        var slowCdn = new TestHttp((_, _) => gate.Task);
        delivery.Accounts.Server.CdnBaseUrl = slowCdn.Url;
        var temp = delivery.Cache.GetTempFilePath("extract");
        File.WriteAllText(temp, "partial");
        var preload = delivery.Fetcher.DownloadAsync("RELEASES/REL1/FILE.AF", delivery.CacheFile("f"), new DownloadOptions { Priority = DownloadPriority.Low });
        await TestEnvironment.WaitUntil(() => slowCdn.Requests == 1);
        var drive = new vMount(delivery.Files, new SimulatorMonitorService(new SimulatorEnviromentService(delivery.Settings)), delivery.Settings, false);
        var lifecycle = new ApplicationLifecycleService(delivery.Accounts.Service, NullLogger<ApplicationLifecycleService>.Instance, drive,
            delivery.Downloader, delivery.Cache, new ProgressReportingService(), delivery.Fetcher);
        return (delivery, lifecycle, temp, preload, slowCdn);
    }

    [Fact]
    public async Task Logout_cancels_downloads_clears_temporary_files_and_signs_out()
    {
        var (delivery, lifecycle, temp, preload, slowCdn) = await Busy();
        using var _ = delivery;
        using var __ = slowCdn;

        await lifecycle.LogoutAsync();

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => preload.WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.False(File.Exists(temp));
        Assert.Null(delivery.Accounts.Service.CurrentUser);
        Assert.Equal(ApplicationLifecycleState.Logout, lifecycle.CurrentState);
    }

    [Fact]
    public async Task Shutdown_does_the_same_and_ends_logged_out()
    {
        var (delivery, lifecycle, temp, preload, slowCdn) = await Busy();
        using var _ = delivery;
        using var __ = slowCdn;
        var states = new List<ApplicationLifecycleState>();
        lifecycle.LifecycleStateChanged += (_, e) => states.Add(e.State);

        await lifecycle.ShutdownAsync();

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => preload.WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.False(File.Exists(temp));
        Assert.Null(delivery.Accounts.Service.CurrentUser);
        Assert.Equal([ApplicationLifecycleState.Shutdown, ApplicationLifecycleState.LoggingOut, ApplicationLifecycleState.Logout], states);
    }
}
