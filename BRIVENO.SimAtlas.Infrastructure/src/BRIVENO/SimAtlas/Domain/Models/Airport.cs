using System.Text.Json.Serialization;

namespace BRIVENO.SimAtlas.Domain.Models;

public class Airport
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string IcaoCode { get; set; } = string.Empty;
    public string LocalCode { get; set; } = string.Empty;
    public double LatitudeDeg { get; set; }
    public double LongitudeDeg { get; set; }

    [JsonIgnore]
    public List<Package> Packages { get; set; } = [];
}
