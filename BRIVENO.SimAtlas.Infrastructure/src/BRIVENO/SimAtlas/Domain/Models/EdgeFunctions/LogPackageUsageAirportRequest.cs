namespace BRIVENO.SimAtlas.Domain.Models.EdgeFunctions;

public class LogPackageUsageAirportRequest
{
    public int PackageId { get; set; }
    public int AirportId { get; set; }

    public string AircraftType { get; set; } = string.Empty;
    public SimulatorVersion SimulatorVersion { get; set; }

    public AirportUsageType UsageType { get; set; }
}
