using System.Diagnostics;
using System.Text;
using BRIVENO.SimAtlas.Application.Services;
using BRIVENO.SimAtlas.Domain.Models;
using BRIVENO.SimAtlas.Infrastructure.cbfs;
using BRIVENO.SimAtlas.Infrastructure.Services;
using CbfsHelpers = BRIVENO.SimAtlas.Infrastructure.cbfs.CbfsHelpers;
using callback.CBFSConnect;

namespace BRIVENO.SimAtlas.Infrastructure.Tests;

public class DriveTests
{
    private static readonly string Cab = Path.Combine(TestEnvironment.Home, "cbfs.cab");

    /// <summary>
    /// A drive over the real file repository, with one release folder holding a manifest, a plain
    /// and an encrypted file, mounted at a folder of its own.
    /// </summary>
    private sealed class Drive : IDisposable
    {
        public Delivery Delivery { get; }
        public SimulatorMonitorService Monitor { get; }
        public vMount Mount { get; }
        public string MountingPoint { get; } = Path.Combine(TestEnvironment.NewFolder(), "drive");

        public Drive(Delivery delivery)
        {
            Delivery = delivery;
            Monitor = new SimulatorMonitorService(new SimulatorEnviromentService(delivery.Settings));
            Mount = new vMount(delivery.Files, Monitor, delivery.Settings);
            var release = new FolderNode("brv-airport-eddm");
            release.AddChild(delivery.Publish("manifest.json", Encoding.UTF8.GetBytes("{\"title\":\"EDDM\"}")));
            release.AddChild(delivery.Publish("layout.json", Encoding.UTF8.GetBytes("{\"layout\":true}")));
            release.AddChild(delivery.Publish("scenery.bgl", Encoding.UTF8.GetBytes("encrypted scenery"), encrypt: true));
            var simulator = new FolderNode("MSFS2020");
            simulator.AddChild(release);
            Mount.RootNode.AddChild(simulator);
            Mount.Initialize(new VolumeConfiguration { RootPath = TestEnvironment.NewFolder(), MountingPoint = MountingPoint });
        }

        public string Read(CBFS volume, string file, int processId)
        {
            var handle = volume.OpenFile(file, processId);
            try
            {
                return Encoding.UTF8.GetString(volume.ReadFile(handle, 0, 4096));
            }
            finally
            {
                volume.CloseFile(handle);
            }
        }

        public void Dispose()
        {
            Mount.Dispose();
            Monitor.Dispose();
            Delivery.Dispose();
        }
    }

    private static async Task<Drive> Mounted()
    {
        File.WriteAllText(Cab, "driver package");
        Assert.Equal(0, CbfsHelpers.InstallDriver(Cab));
        var drive = new Drive(await Delivery.Start());
        Assert.Equal(0, drive.Mount.Mount());
        return drive;
    }

    [Fact]
    public async Task The_drive_mounts_only_with_the_driver_installed_lists_completely_and_unmounts()
    {
        File.WriteAllText(Cab, "driver package");
        CbfsHelpers.UninstallDriver(Cab);
        using var drive = new Drive(await Delivery.Start());
        Assert.NotEqual(0, drive.Mount.Mount());

        Assert.Equal(0, CbfsHelpers.InstallDriver(Cab));
        Assert.NotEqual(0, CbfsHelpers.CheckDriverVersion());
        Assert.Equal(0, drive.Mount.Mount());
        var listing = Task.Run(() => CBFS.FindMounted(drive.MountingPoint)!.ListDirectory("\\MSFS2020\\brv-airport-eddm"));
        Assert.Equal(["manifest.json", "layout.json", "scenery.bgl"], await listing.WaitAsync(TimeSpan.FromSeconds(10)));

        Assert.Equal(0, drive.Mount.Unmount());
        Assert.Null(CBFS.FindMounted(drive.MountingPoint));
    }

    [Fact]
    public async Task Folders_are_listed_from_the_tree()
    {
        using var drive = await Mounted();
        var volume = CBFS.FindMounted(drive.MountingPoint)!;

        Assert.Equal(["MSFS2020"], volume.ListDirectory("\\"));
        Assert.Equal(["manifest.json", "layout.json", "scenery.bgl"], volume.ListDirectory("\\MSFS2020\\brv-airport-eddm"));
        Assert.Throws<CBFSConnectException>(() => volume.ListDirectory("\\MSFS2024"));
    }

    [Fact]
    public async Task Files_are_served_to_granted_processes_only_plain_and_decrypted()
    {
        using var drive = await Mounted();
        var volume = CBFS.FindMounted(drive.MountingPoint)!;
        const string folder = "\\MSFS2020\\brv-airport-eddm\\";
        const int stranger = 424242;

        Assert.Equal("{\"title\":\"EDDM\"}", drive.Read(volume, folder + "manifest.json", stranger));
        Assert.Equal(5, Assert.Throws<CBFSConnectException>(() => volume.OpenFile(folder + "layout.json", stranger)).Code);

        using var self = Process.GetCurrentProcess();
        drive.Mount.AddGrantedProcess(self);
        var held = volume.OpenFile(folder + "layout.json", self.Id);
        Assert.Equal(5, Assert.Throws<CBFSConnectException>(() => volume.OpenFile(folder + "layout.json", stranger)).Code);
        volume.CloseFile(held);
        Assert.Equal("{\"layout\":true}", drive.Read(volume, folder + "layout.json", self.Id));
        Assert.Equal("encrypted scenery", drive.Read(volume, folder + "scenery.bgl", self.Id));

        // Reads of one open file at once each get their own range.
        var scenery = volume.OpenFile(folder + "scenery.bgl", self.Id);
        var read = new char[4000];
        Parallel.For(0, read.Length, i => read[i] = (char)volume.ReadFile(scenery, i % 17, 1).Single());
        volume.CloseFile(scenery);
        Assert.Equal(Enumerable.Range(0, read.Length).Select(i => "encrypted scenery"[i % 17]), read);
    }

    [Fact]
    public async Task A_granted_simulator_loses_access_when_the_monitor_sees_it_close()
    {
        using var drive = await Mounted();
        var volume = CBFS.FindMounted(drive.MountingPoint)!;
        using var sim = new SimulatorMonitorTests.FakeSimulator();
        drive.Mount.AddGrantedProcess(sim.Process);
        const string layout = "\\MSFS2020\\brv-airport-eddm\\layout.json";
        Assert.Equal("{\"layout\":true}", drive.Read(volume, layout, sim.Process.Id));
        await TestEnvironment.WaitUntil(() => drive.Monitor.IsSimulatorRunning);
        // Raised after the drive's own handler, which was subscribed first.
        var closed = new TaskCompletionSource();
        drive.Monitor.SimulatorClosed += (_, _) => closed.TrySetResult();

        sim.Kill();
        await closed.Task.WaitAsync(TimeSpan.FromSeconds(10));

        Assert.Equal(5, Assert.Throws<CBFSConnectException>(() => volume.OpenFile(layout, sim.Process.Id)).Code);
    }
}
