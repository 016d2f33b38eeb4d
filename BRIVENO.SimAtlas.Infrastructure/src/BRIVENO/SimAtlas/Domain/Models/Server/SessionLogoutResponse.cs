namespace BRIVENO.SimAtlas.Domain.Models.Server;

public class SessionLogoutResponse
{
    public bool Success { get; set; }
}
