using BRIVENO.SimAtlas.Domain.Models;

namespace BRIVENO.SimAtlas.Application.Services;

public interface ISimulatorEnviromentService
{
    string SymlinkPrefix { get; }
    void AddSymlink(SimulatorVersion version, string communityFolderName, string targetPath);
    void RemoveSymlink(SimulatorVersion version, string communityFolderName);
    void ClearAllSymlinks(SimulatorVersion version);
    string CanAddSymlink(SimulatorVersion version, string communityFolderName, string targetPath);
    string GetUserCfgDirectory(SimulatorVersion version, SimulatorPublishPlatfrom? platform = null);
    bool TryGetCommunityFolderPath(SimulatorVersion version, out string? communityFolderPath, SimulatorPublishPlatfrom? platform = null);
    string GetCommunityFolderPath(SimulatorVersion version, SimulatorPublishPlatfrom? platform = null);
    void DisablePackagesInContentXml(List<string> disablePackages, SimulatorVersion version);
}
