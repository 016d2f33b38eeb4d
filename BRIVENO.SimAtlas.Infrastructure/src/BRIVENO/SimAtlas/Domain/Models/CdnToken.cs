namespace BRIVENO.SimAtlas.Domain.Models;

/// <summary>
/// Access to the private CDN: the base address and the token query that is appended to each path.
/// </summary>
public class CdnToken
{
    public string BaseUrl { get; set; } = string.Empty;
    public string Token { get; set; } = string.Empty;
    public DateTime ExpiresAt { get; set; } = DateTime.MinValue;

    public CdnToken()
    {
    }

    public CdnToken(string token, DateTime expiresAt)
    {
        Token = token;
        ExpiresAt = expiresAt;
    }

    public bool IsValid => !string.IsNullOrEmpty(Token) && DateTime.UtcNow < ExpiresAt;

    public TimeSpan ExpiresIn => ExpiresAt == DateTime.MinValue ? TimeSpan.Zero : ExpiresAt - DateTime.UtcNow;
}
