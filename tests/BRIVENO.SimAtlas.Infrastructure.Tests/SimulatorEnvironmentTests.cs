using BRIVENO.SimAtlas.Domain.Models;
using BRIVENO.SimAtlas.Infrastructure;
using BRIVENO.SimAtlas.Infrastructure.Services;

namespace BRIVENO.SimAtlas.Infrastructure.Tests;

public class SimulatorEnvironmentTests
{
    /// <summary>
    /// Writes a Steam UserCfg.opt for the simulator under the test home, pointing at a fresh
    /// packages folder with an empty Community folder in it.
    /// </summary>
    internal static string InstallSimulator(SimulatorVersion version)
    {
        var cfgDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            version == SimulatorVersion.MSFS2020 ? "Microsoft Flight Simulator" : "Microsoft Flight Simulator 2024");
        Directory.CreateDirectory(cfgDir);
        var packages = TestEnvironment.NewFolder();
        Directory.CreateDirectory(Path.Combine(packages, "Community"));
        File.WriteAllLines(Path.Combine(cfgDir, "UserCfg.opt"), ["{Graphics", "}", $"InstalledPackagesPath \"{packages}\""]);
        return Path.Combine(packages, "Community");
    }

    internal static void UninstallSimulator(SimulatorVersion version)
    {
        var cfg = SimulatorEnviromentService.FindUserCfgOpt(version);
        Directory.Delete(Path.GetDirectoryName(cfg)!, true);
    }

    private static SimulatorEnviromentService NewService() =>
        new(new UserSettingsService(new AppEnvironmentService(TestEnvironment.NewFolder())));

    [Fact]
    public void Community_folder_is_read_from_UserCfg_and_missing_when_not_installed()
    {
        var community = InstallSimulator(SimulatorVersion.MSFS2020);
        try
        {
            var service = NewService();
            Assert.Equal(community, service.GetCommunityFolderPath(SimulatorVersion.MSFS2020));
            Assert.False(service.TryGetCommunityFolderPath(SimulatorVersion.MSFS2024, out var none));
            Assert.Null(none);
        }
        finally
        {
            UninstallSimulator(SimulatorVersion.MSFS2020);
        }
    }

    [Fact]
    public void Links_are_added_refused_when_taken_removed_and_cleared()
    {
        var community = InstallSimulator(SimulatorVersion.MSFS2020);
        try
        {
            var service = NewService();
            var target = TestEnvironment.NewFolder();
            File.WriteAllText(Path.Combine(target, "layout.json"), "{}");

            service.AddSymlink(SimulatorVersion.MSFS2020, "brv-airport-eddm", target);
            var link = Path.Combine(community, "SimAtlas_brv-airport-eddm");
            Assert.True(File.Exists(Path.Combine(link, "layout.json")));
            Assert.Throws<IOException>(() => service.AddSymlink(SimulatorVersion.MSFS2020, "brv-airport-eddm", target));
            Assert.NotEqual(string.Empty, service.CanAddSymlink(SimulatorVersion.MSFS2020, "brv-airport-eddm", target));

            service.RemoveSymlink(SimulatorVersion.MSFS2020, "brv-airport-eddm");
            Assert.False(Directory.Exists(link));
            Assert.True(File.Exists(Path.Combine(target, "layout.json")));

            service.AddSymlink(SimulatorVersion.MSFS2020, "brv-airport-eddf", target);
            Directory.CreateDirectory(Path.Combine(community, "SimAtlas_own-folder"));
            service.ClearAllSymlinks(SimulatorVersion.MSFS2020);
            Assert.False(Directory.Exists(Path.Combine(community, "SimAtlas_brv-airport-eddf")));
            Assert.True(Directory.Exists(Path.Combine(community, "SimAtlas_own-folder")));
        }
        finally
        {
            UninstallSimulator(SimulatorVersion.MSFS2020);
        }
    }

    [Fact]
    public void Content_xml_entries_are_disabled_for_2024_only()
    {
        InstallSimulator(SimulatorVersion.MSFS2024);
        try
        {
            var cfgDir = Path.GetDirectoryName(SimulatorEnviromentService.FindUserCfgOpt(SimulatorVersion.MSFS2024))!;
            var contentXml = Path.Combine(cfgDir, "profile", "content.xml");
            Directory.CreateDirectory(Path.GetDirectoryName(contentXml)!);
            File.WriteAllText(contentXml, "<Content>\n<Package name=\"brv-airport-eddm\" active=\"Activated\"/>\n<Package name=\"other\" active=\"Activated\"/>\n</Content>");

            NewService().DisablePackagesInContentXml(["brv-airport-eddm"], SimulatorVersion.MSFS2024);

            var text = File.ReadAllText(contentXml);
            Assert.Contains("<Package name=\"brv-airport-eddm\" active=\"SystemDisabled\"/>", text);
            Assert.Contains("<Package name=\"other\" active=\"Activated\"/>", text);
        }
        finally
        {
            UninstallSimulator(SimulatorVersion.MSFS2024);
        }
    }
}
