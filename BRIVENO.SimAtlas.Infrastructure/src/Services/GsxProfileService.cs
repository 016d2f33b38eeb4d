using BRIVENO.SimAtlas.Application.Services;
using BRIVENO.SimAtlas.Domain.Models;

namespace BRIVENO.SimAtlas.Infrastructure.Services;

/// <summary>
/// Installs the GSX ground-service profiles a release ships into the folder GSX reads its MSFS
/// airport profiles from.
/// </summary>
public class GsxProfileService(IRemoteFileFetcher remoteFileFetcher)
{
    public static string ProfileFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Virtuali", "GSX", "MSFS");

    /// <summary>
    /// Fetches the profile from the release's folder on the CDN and replaces any older copy;
    /// false when that fails.
    /// </summary>
    public async Task<bool> TryInstallGsxProfile(string releaseName, FileNode gsxFile)
    {
        var target = Path.Combine(ProfileFolder, gsxFile.Name);
        try
        {
            Directory.CreateDirectory(ProfileFolder);
            File.Delete(target);
            await remoteFileFetcher.DownloadAsync($"RELEASES/{releaseName}/{gsxFile.MD5.ToUpperInvariant()}.AF", target);
            Log.Information("Installed GSX profile {Profile} of release {Release}", gsxFile.Name, releaseName);
            return true;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Could not install GSX profile {Profile} of release {Release}", gsxFile.Name, releaseName);
            return false;
        }
    }
}
