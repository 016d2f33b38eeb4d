namespace BRIVENO.SimAtlas.Domain.Models;

public enum NetworkStatus
{
    Unknown,
    Online,
    Offline
}
