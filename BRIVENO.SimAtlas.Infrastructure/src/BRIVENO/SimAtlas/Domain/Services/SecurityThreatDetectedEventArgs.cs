namespace BRIVENO.SimAtlas.Domain.Services;

public class SecurityThreatDetectedEventArgs(SecurityThreatType threatType, string details) : EventArgs
{
    public SecurityThreatType ThreatType { get; } = threatType;
    public string Details { get; } = details;
}
