namespace BRIVENO.SimAtlas.Domain.Models;

/// <summary>
/// Where the virtual drive is mounted, and the local folder its volume information is taken from.
/// </summary>
public class VolumeConfiguration
{
    public string RootPath { get; set; } = string.Empty;
    public string MountingPoint { get; set; } = string.Empty;
}
