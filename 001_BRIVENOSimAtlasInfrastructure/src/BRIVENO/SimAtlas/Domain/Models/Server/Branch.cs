using System.Text.Json.Serialization;

namespace BRIVENO.SimAtlas.Domain.Models.Server;

/// <summary>
/// A release line of a package for one simulator, as the account service lists it; ReleaseName
/// names the release's folder on the CDN.
/// </summary>
public class Branch
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = string.Empty;

    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("releaseName")]
    public string ReleaseName { get; set; } = string.Empty;

    [JsonIgnore]
    public Package Package { get; set; } = null!;
}
