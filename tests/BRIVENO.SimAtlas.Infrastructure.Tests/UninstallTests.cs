using BRIVENO.SimAtlas.Infrastructure.Services;
using BRIVENO.SimAtlas.Shared;

namespace BRIVENO.SimAtlas.Infrastructure.Tests;

public class UninstallTests
{
    [Fact]
    public void Uninstall_cleanup_wipes_the_auth_file()
    {
        var authFile = AppConstants.GetAuthFilePath();
        Directory.CreateDirectory(Path.GetDirectoryName(authFile)!);
        File.WriteAllText(authFile, "secret session");

        new UninstallService().PerformUninstallCleanup();

        Assert.False(File.Exists(authFile));
    }
}
