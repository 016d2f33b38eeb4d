using System.Text.Json.Serialization;

namespace BRIVENO.SimAtlas.Domain.Models.Server;

/// <summary>
/// A circular region a package covers, around a reference point.
/// </summary>
public class Area
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public double RefLatitude { get; set; }
    public double RefLongitude { get; set; }
    public double? RadiusKm { get; set; }

    [JsonIgnore]
    public List<Package> Packages { get; set; } = [];
}
