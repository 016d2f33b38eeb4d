using System.Text.Json.Serialization;

namespace BRIVENO.SimAtlas.Domain.Models.EdgeFunctions;

public class LogPackageUsageAirportRequest
{
    [JsonPropertyName("packageId")]
    public int PackageId { get; set; }

    [JsonPropertyName("airportId")]
    public int AirportId { get; set; }

    [JsonPropertyName("aircraftType")]
    public string AircraftType { get; set; } = string.Empty;

    [JsonPropertyName("simulatorVersion")]
    public SimulatorVersion SimulatorVersion { get; set; }

    [JsonPropertyName("usageType")]
    public AirportUsageType UsageType { get; set; }
}
