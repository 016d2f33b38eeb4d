using System.Text.Json.Serialization;

namespace BRIVENO.SimAtlas.Domain.Models.Server;

public class SessionHeartbeatResponse
{
    /// <summary>
    /// False when this device's session is no longer the account's active one.
    /// </summary>
    [JsonPropertyName("active")]
    public bool Active { get; set; }

    [JsonPropertyName("serverTime")]
    public DateTime ServerTime { get; set; }
}
