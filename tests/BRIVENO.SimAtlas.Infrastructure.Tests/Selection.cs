using System.Text.Json;
using BRIVENO.SimAtlas.Application.Services;
using BRIVENO.SimAtlas.Domain.Models;
using BRIVENO.SimAtlas.Domain.Models.Server;
using BRIVENO.SimAtlas.Infrastructure.cbfs;
using BRIVENO.SimAtlas.Infrastructure.Repositories;
using BRIVENO.SimAtlas.Infrastructure.Services;
using CdnStandIn;

namespace BRIVENO.SimAtlas.Infrastructure.Tests;

/// <summary>
/// Package selection composed as the program composes it: catalogue with one airport package and
/// two branches for MSFS 2020, its release on the private CDN, a simulator installation with a
/// Community folder, the monitor, the virtual drive and the saved choices.
/// </summary>
internal sealed class Selection : IDisposable
{
    public const string Folder = "brv-airport-eddm";

    public Delivery Delivery { get; }
    public string Community { get; }
    public StaticFileServer PublicCdn { get; }
    public FileNode Layout { get; }
    public SimulatorEnviromentService SimEnv { get; private set; } = null!;
    public SimulatorMonitorService Monitor { get; private set; } = null!;
    public vMount Drive { get; private set; } = null!;
    public EnabledPackagesService Enabled { get; private set; } = null!;
    public DatasetRepository Datasets { get; private set; } = null!;
    public PackageSelectorService Selector { get; private set; } = null!;

    private Selection(Delivery delivery)
    {
        Delivery = delivery;
        Community = SimulatorEnvironmentTests.InstallSimulator(SimulatorVersion.MSFS2020);
        delivery.Accounts.Server.SetBranches("MSFS2020", $"{{\"{Delivery.PackageId}\":[" +
            "{\"id\":\"b-1\",\"name\":\"Stable\",\"releaseName\":\"REL1\",\"isDefault\":true}," +
            "{\"id\":\"b-2\",\"name\":\"Beta\",\"releaseName\":\"REL2\"}]}");
        PublicCdn = new StaticFileServer(DeliveryTests.PublishCatalogue(
            [new { Id = Delivery.PackageId, Name = "Munich", Simulators = new[] { 0 }, AirportIds = new[] { 11 }, AreaIds = new[] { 21 }, DeveloperID = 3 }]));
        Environment.SetEnvironmentVariable("SIMATLAS_PUBLIC_CDN_URL", PublicCdn.Url);

        Layout = delivery.Publish("layout.json", "{\"layout\":true}"u8.ToArray());
        var gsxProfile = delivery.Publish("eddm-brv.ini", "[section]"u8.ToArray());
        var meta = new ReleaseMeta { CommunityContent = [new FolderNode(Folder) { Children = [Layout] }], GsxFiles = [gsxProfile] };
        delivery.WriteCdnFile("RELEASES/REL1/REL1.RMETA.GZ", Delivery.Gzip(JsonSerializer.SerializeToUtf8Bytes(meta)));
        // The drive shows the tree under the mount path; here real folders stand in for it.
        Directory.CreateDirectory(Path.Combine(delivery.Accounts.Env.MountPath, "MSFS2020", Folder));
    }

    public static async Task<Selection> Start()
    {
        var selection = new Selection(await Delivery.Start());
        await selection.Restart();
        return selection;
    }

    /// <summary>
    /// Composes the services again over the same app folder, as a new start of the program does,
    /// and loads the catalogue.
    /// </summary>
    public async Task Restart()
    {
        Monitor?.Dispose();
        var d = Delivery;
        SimEnv = new SimulatorEnviromentService(d.Settings);
        Monitor = new SimulatorMonitorService(SimEnv);
        Drive = new vMount(d.Files, Monitor, d.Settings);
        Enabled = new EnabledPackagesService(d.Accounts.Env);
        Datasets = new DatasetRepository(d.Fetcher, d.Accounts.Env, d.Accounts.Service, d.Settings);
        Selector = new PackageSelectorService(Datasets, Drive, Enabled, d.PackageManager, SimEnv, d.Accounts.Env, d.Files,
            d.Accounts.Service, Monitor, new GsxProfileService(d.Fetcher), d.Keys);
        await Datasets.UpdateDatasets();
    }

    public Branch Branch(string id) => Datasets.Packages.Single().Branches[SimulatorVersion.MSFS2020].Single(b => b.Id == id);

    public string Link => Path.Combine(Community, SimEnv.SymlinkPrefix + Folder);

    public void Dispose()
    {
        Monitor.Dispose();
        PublicCdn.Dispose();
        Delivery.Dispose();
        SimulatorEnvironmentTests.UninstallSimulator(SimulatorVersion.MSFS2020);
    }
}
