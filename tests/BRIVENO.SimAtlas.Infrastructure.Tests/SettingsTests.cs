using BRIVENO.SimAtlas.Domain.Models;
using BRIVENO.SimAtlas.Infrastructure.Services;

namespace BRIVENO.SimAtlas.Infrastructure.Tests;

public class SettingsTests
{
    [Fact]
    public void User_settings_round_trip_and_a_corrupt_file_gives_defaults()
    {
        var env = new AppEnvironmentService(TestEnvironment.NewFolder());
        var service = new UserSettingsService(env);
        Assert.False(service.Exists());

        var settings = new UserSettings { CachePath = "/data/simatlas" };
        settings.CommunityFolders[SimulatorVersion.MSFS2024] = "/sim/Community";
        var changed = 0;
        service.SettingsChanged += (_, _) => changed++;
        service.Update(settings);

        var reloaded = new UserSettingsService(env).Current;
        Assert.Equal(1, changed);
        Assert.Equal("/data/simatlas", reloaded.CachePath);
        Assert.Equal("/sim/Community", reloaded.CommunityFolders[SimulatorVersion.MSFS2024]);

        File.WriteAllText(Path.Combine(env.RootPath, "config.json"), "{ not json");
        Assert.Equal(string.Empty, new UserSettingsService(env).Current.CachePath);
    }

    [Fact]
    public async Task Config_cache_clear_empties_the_folder()
    {
        var env = new AppEnvironmentService(TestEnvironment.NewFolder());
        Directory.CreateDirectory(env.ConfigCachePath);
        File.WriteAllText(Path.Combine(env.ConfigCachePath, "builtin.json"), "{}");

        await env.ClearConfigCacheAsync();

        Assert.True(Directory.Exists(env.ConfigCachePath));
        Assert.Empty(Directory.GetFileSystemEntries(env.ConfigCachePath));
    }
}
