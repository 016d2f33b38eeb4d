using System.Text.Json.Serialization;

namespace BRIVENO.SimAtlas.Domain.Models.Server;

/// <summary>
/// A release line of a package for one simulator, as the account service lists it; ReleaseName
/// names the release's folder on the CDN.
/// </summary>
public class Branch
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string ReleaseName { get; set; } = string.Empty;

    /// <summary>
    /// The branch enabled when the user has not chosen one.
    /// </summary>
    public bool IsDefault { get; set; }

    [JsonIgnore]
    public Package Package { get; set; } = null!;
}
