namespace BRIVENO.SimAtlas.Domain.Models;

/// <summary>
/// In the order the download queue serves them, lowest first.
/// </summary>
public enum DownloadPriority
{
    Low,
    Normal,
    Dependency,
    High
}
