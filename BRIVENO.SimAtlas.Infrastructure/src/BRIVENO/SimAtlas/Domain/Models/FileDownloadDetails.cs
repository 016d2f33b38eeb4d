namespace BRIVENO.SimAtlas.Domain.Models;

/// <summary>
/// Progress of one download. Compared by reference, since it serves as a dictionary key.
/// </summary>
public class FileDownloadDetails
{
    public long TotalBytes { get; set; }
    public long DownloadedBytes { get; set; }
}
