using System.Text.Json.Serialization;
using BRIVENO.SimAtlas.Domain.Models.Server;

namespace BRIVENO.SimAtlas.Domain.Models;

/// <summary>
/// A catalogue entry. The id lists come from the catalogue file; the linked objects are filled in
/// when the catalogue is loaded and are not serialised.
/// </summary>
public class Package
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public List<SimulatorVersion> Simulators { get; set; } = [];
    public List<int> AirportIds { get; set; } = [];
    public List<int> AreaIds { get; set; } = [];
    public int DeveloperID { get; set; }

    /// <summary>
    /// Simulator packages that must be switched off in content.xml while this one is enabled.
    /// </summary>
    public List<string> SystemDisabledPackages { get; set; } = [];

    [JsonIgnore]
    public List<Airport> Airports { get; set; } = [];

    [JsonIgnore]
    public List<Area> Areas { get; set; } = [];

    [JsonIgnore]
    public Dictionary<SimulatorVersion, List<Branch>> Branches { get; set; } = [];

    [JsonIgnore]
    public Developer? Developer { get; set; }
}
