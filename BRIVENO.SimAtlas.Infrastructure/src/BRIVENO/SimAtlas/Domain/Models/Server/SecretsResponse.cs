namespace BRIVENO.SimAtlas.Domain.Models.Server;

/// <summary>
/// A package's AES key, encrypted by the server with this installation's RSA public key.
/// </summary>
public class SecretsResponse
{
    public int PackageId { get; set; }
    public string? RsaEncryptedSecret { get; set; }
}
