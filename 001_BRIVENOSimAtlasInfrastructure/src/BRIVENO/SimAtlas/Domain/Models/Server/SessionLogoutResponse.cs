using System.Text.Json.Serialization;

namespace BRIVENO.SimAtlas.Domain.Models.Server;

public class SessionLogoutResponse
{
    [JsonPropertyName("success")]
    public bool Success { get; set; }
}
