using System.Diagnostics;
using BRIVENO.SimAtlas.Application.Services;
using BRIVENO.SimAtlas.Domain.Models;
using BRIVENO.SimAtlas.Infrastructure;
using BRIVENO.SimAtlas.Infrastructure.Services;

namespace BRIVENO.SimAtlas.Infrastructure.Tests;

public class SimulatorMonitorTests
{
    /// <summary>
    /// A long sleep under the simulator's process name, the way the simulator shows up in the
    /// process list; disposing it ends it.
    /// </summary>
    internal sealed class FakeSimulator : IDisposable
    {
        public Process Process { get; }

        public FakeSimulator()
        {
            var exe = Path.Combine(TestEnvironment.NewFolder(), "FlightSimulator");
            File.Copy("/bin/sleep", exe);
            File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserExecute);
            Process = Process.Start(exe, "60");
        }

        public void Kill()
        {
            Process.Kill();
            Process.WaitForExit();
        }

        public void Dispose()
        {
            if (!Process.HasExited) Kill();
            Process.Dispose();
        }
    }

    [Fact]
    public async Task Simulator_start_and_stop_are_seen()
    {
        var env = new SimulatorEnviromentService(new UserSettingsService(new AppEnvironmentService(TestEnvironment.NewFolder())));
        using var monitor = new SimulatorMonitorService(env);
        var launched = new TaskCompletionSource<SimulatorVersion>();
        var launches = 0;
        var closed = new TaskCompletionSource<SimulatorVersion>();
        monitor.SimulatorLaunched += (_, e) => { launches++; launched.TrySetResult(e.Simulator!.Value); };
        monitor.SimulatorClosed += (_, e) => closed.TrySetResult(e.Simulator!.Value);
        monitor.StartMonitoring(100);

        using var sim = new FakeSimulator();
        Assert.Equal(SimulatorVersion.MSFS2020, await launched.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.True(monitor.IsSimulatorRunning);
        Assert.True(monitor.SimulatorHasBeenRunning(SimulatorVersion.MSFS2020));
        using var relaunch = new FakeSimulator();
        await TestEnvironment.WaitUntil(() => launches == 2);
        Assert.Equal(SimulatorVersion.MSFS2020, Assert.Single(monitor.RunningSimulators).Key);

        sim.Kill();
        relaunch.Kill();
        Assert.Equal(SimulatorVersion.MSFS2020, await closed.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        await TestEnvironment.WaitUntil(() => !monitor.IsSimulatorRunning);
        Assert.Null(monitor.RunningSimulator);
    }
}
