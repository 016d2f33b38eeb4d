namespace BRIVENO.SimAtlas.Shared.Utils;

public static class GeoCalculator
{
    private const double EarthRadiusMeters = 6_371_000;

    /// <summary>
    /// Great-circle distance in meters between two points given longitude first, in degrees.
    /// </summary>
    public static double CalculateHaversineDistance(double longitude1, double latitude1, double longitude2, double latitude2)
    {
        static double Radians(double degrees) => degrees * Math.PI / 180;
        var dLat = Radians(latitude2 - latitude1);
        var dLon = Radians(longitude2 - longitude1);
        var a = Math.Pow(Math.Sin(dLat / 2), 2) +
                Math.Cos(Radians(latitude1)) * Math.Cos(Radians(latitude2)) * Math.Pow(Math.Sin(dLon / 2), 2);
        return 2 * EarthRadiusMeters * Math.Asin(Math.Min(1, Math.Sqrt(a)));
    }
}
