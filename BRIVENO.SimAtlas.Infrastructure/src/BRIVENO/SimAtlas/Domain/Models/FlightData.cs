namespace BRIVENO.SimAtlas.Domain.Models;

/// <summary>
/// The user's aircraft as the simulator last reported it. Its reader invokes Updated after each
/// report.
/// </summary>
public class FlightData
{
    public double Latitude { get; set; }
    public double Longitude { get; set; }
    public double Altitude_ft { get; set; }
    public double Height_ft { get; set; }

    public Action<FlightData>? Updated { get; set; }
}
