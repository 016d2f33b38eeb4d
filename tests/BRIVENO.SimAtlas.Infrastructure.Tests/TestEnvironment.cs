using System.Runtime.CompilerServices;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace BRIVENO.SimAtlas.Infrastructure.Tests;

/// <summary>
/// Points the per-user folders (app data, simulator settings) at a fresh temporary home before any
/// test runs, so no test touches the real user's files.
/// </summary>
internal static class TestEnvironment
{
    public static string Home { get; private set; } = "";

    [ModuleInitializer]
    internal static void Init()
    {
        Home = Path.Combine(Path.GetTempPath(), "simatlas-tests-" + Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Home, "config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Home, "data"));
        Directory.CreateDirectory(Path.Combine(Home, "config"));
        Directory.CreateDirectory(Path.Combine(Home, "data"));
    }

    public static string NewFolder()
    {
        var path = Path.Combine(Home, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    public static async Task WaitUntil(Func<bool> condition, int timeoutMs = 10000)
    {
        var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("Condition not met in time");
            await Task.Delay(50);
        }
    }
}
