using System.Text.Json.Serialization;

namespace BRIVENO.SimAtlas.Domain.Models.Server;

public class PaddleProductUserStatus
{
    [JsonPropertyName("productId")]
    public string? ProductId { get; set; }

    [JsonPropertyName("status")]
    public string? Status { get; set; }
}
