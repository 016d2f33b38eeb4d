namespace BRIVENO.SimAtlas.Domain.Models.Server;

public class SessionHeartbeatResponse
{
    /// <summary>
    /// False when this device's session is no longer the account's active one.
    /// </summary>
    public bool Active { get; set; }
    public DateTime ServerTime { get; set; }
}
