using System.Text.Json.Serialization;

namespace BRIVENO.SimAtlas.Domain.Models.Server;

/// <summary>
/// A package's AES key, encrypted by the server with this installation's RSA public key.
/// </summary>
public class SecretsResponse
{
    [JsonPropertyName("packageId")]
    public int PackageId { get; set; }

    [JsonPropertyName("rsaEncryptedSecret")]
    public string? RsaEncryptedSecret { get; set; }
}
