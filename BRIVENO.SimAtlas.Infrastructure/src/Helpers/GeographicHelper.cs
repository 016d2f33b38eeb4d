using BRIVENO.SimAtlas.Shared.Utils;

namespace BRIVENO.SimAtlas.Infrastructure.Helpers;

public static class GeographicHelper
{
    /// <summary>
    /// Whether a point lies within radiusKm of a circle's centre, all in degrees latitude first.
    /// </summary>
    public static bool IsPointInCircle(double latitude, double longitude, double centerLatitude, double centerLongitude, double radiusKm) =>
        GeoCalculator.CalculateHaversineDistance(longitude, latitude, centerLongitude, centerLatitude) <= radiusKm * 1000;
}
