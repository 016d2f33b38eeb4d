namespace BRIVENO.SimAtlas.Domain.Models;

public enum AirportUsageType
{
    Proximity
}
