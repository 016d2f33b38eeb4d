using System.Text.Json.Nodes;
using BRIVENO.SimAtlas.Domain.Models;
using BRIVENO.SimAtlas.Domain.Models.Server;
using BRIVENO.SimAtlas.Infrastructure.Services;
using BRIVENO.SimAtlas.Infrastructure.simconnect;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.FlightSimulator.SimConnect;

namespace BRIVENO.SimAtlas.Infrastructure.Tests;

public class UsageTests
{
    private static void Fly(double latitude, double longitude, double heightFt, bool slew = false)
    {
        SimulatedSimulator.Set("PLANE LATITUDE", latitude);
        SimulatedSimulator.Set("PLANE LONGITUDE", longitude);
        SimulatedSimulator.Set("PLANE ALTITUDE", heightFt + 1487);
        SimulatedSimulator.Set("PLANE ALT ABOVE GROUND MINUS CG", heightFt);
        SimulatedSimulator.Set("CAMERA STATE", 2);
        SimulatedSimulator.Set("IS SLEW ACTIVE", slew ? 1 : 0);
    }

    [Fact]
    public async Task Approaching_an_enabled_airport_is_counted_once_per_approach_or_flight_and_logged()
    {
        using var s = await Selection.Start();
        await s.Selector.EnableBranch(s.Branch("b-1"), SimulatorVersion.MSFS2020);
        using var sim = new SimulatorMonitorTests.FakeSimulator();
        await TestEnvironment.WaitUntil(() => s.Monitor.IsSimulatorRunning);
        SimulatedSimulator.Running = true;
        SimulatedSimulator.VersionMajor = 11;
        var log = s.Delivery.Accounts.Server.UsageLog;
        try
        {
            using var simConnect = new SimConnectService(NullLogger<SimConnectService>.Instance, s.Monitor);
            var usage = new PackageUsageTrackingService(s.Delivery.Accounts.Env);
            _ = new PackageProximityService(simConnect, s.Selector, s.Delivery.Accounts.Service, usage);

            Fly(48.36, 11.79, 500, slew: true);
            await TestEnvironment.WaitUntil(() => simConnect.ConnectedSimulator == SimulatorVersion.MSFS2020);
            await Task.Delay(500);
            Assert.Empty(log);

            Fly(48.36, 11.79, 500);
            await TestEnvironment.WaitUntil(() => log.Count == 1);
            await Task.Delay(500);
            Assert.Single(log);
            Assert.Equal(11, (int)JsonNode.Parse(log[0])!["airportId"]!);

            Fly(48.5, 11.79, 3000);
            await Task.Delay(300);
            Fly(48.36, 11.79, 500);
            await TestEnvironment.WaitUntil(() => log.Count == 2);

            SimulatedSimulator.Stop();
            await TestEnvironment.WaitUntil(() => simConnect.ConnectedSimulator == null);
            SimulatedSimulator.Running = true;
            Fly(48.36, 11.79, 500);
            await TestEnvironment.WaitUntil(() => log.Count == 3, 30000);
            Assert.Equal(3, usage.GetPackageUsages(SimulatorVersion.MSFS2020).Single().UsageCount);
        }
        finally
        {
            SimulatedSimulator.Stop();
        }
    }

    [Fact]
    public void Area_usage_is_counted_inside_the_circle_and_low_enough()
    {
        var package = new Package { Id = 5 };
        var area = new Area { Id = 1, RefLatitude = 47.0, RefLongitude = 11.0, RadiusKm = 50, Packages = [package] };
        PackageUsageTrackingService Record(double latitude, double heightFt)
        {
            var usage = new PackageUsageTrackingService(new AppEnvironmentService(TestEnvironment.NewFolder()));
            usage.RecordAreaSceneryUsage(new FlightData { Latitude = latitude, Longitude = 11.0, Height_ft = heightFt }, [area], SimulatorVersion.MSFS2024);
            return usage;
        }

        Assert.Equal(5, Record(47.3, 1000).GetPackageUsages(SimulatorVersion.MSFS2024).Single().PackageId);
        Assert.Empty(Record(48.0, 1000).GetPackageUsages(SimulatorVersion.MSFS2024));
        Assert.Empty(Record(47.3, 6000).GetPackageUsages(SimulatorVersion.MSFS2024));
    }

    [Fact]
    public void Usage_counters_are_saved_and_read_back_most_used_first()
    {
        var env = new AppEnvironmentService(TestEnvironment.NewFolder());
        var usage = new PackageUsageTrackingService(env);
        usage.RecordPackageUsage(1, SimulatorVersion.MSFS2020);
        usage.RecordPackageUsage(2, SimulatorVersion.MSFS2020);
        usage.RecordPackageUsage(2, SimulatorVersion.MSFS2020);

        var reloaded = new PackageUsageTrackingService(env).GetPackageUsages(SimulatorVersion.MSFS2020).ToList();

        Assert.Equal([(2, 2), (1, 1)], reloaded.Select(u => (u.PackageId, u.UsageCount)));
    }
}
