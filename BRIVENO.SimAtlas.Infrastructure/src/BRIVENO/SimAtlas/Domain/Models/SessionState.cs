namespace BRIVENO.SimAtlas.Domain.Models;

public enum SessionState
{
    Unauthenticated,
    Authenticated,
    /// <summary>
    /// The account signed in on another device and took the session over.
    /// </summary>
    SessionTakenOver
}
