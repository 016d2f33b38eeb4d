namespace BRIVENO.SimAtlas.Domain.Models;

public class UserSettings
{
    /// <summary>
    /// The data folder chosen at setup; blank until setup has been saved.
    /// </summary>
    public string CachePath { get; set; } = string.Empty;

    /// <summary>
    /// Community folders the user chose in place of the detected ones.
    /// </summary>
    public Dictionary<SimulatorVersion, string> CommunityFolders { get; set; } = new();
}
