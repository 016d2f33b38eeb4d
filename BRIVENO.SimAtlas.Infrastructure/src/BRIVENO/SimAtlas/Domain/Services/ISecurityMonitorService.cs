namespace BRIVENO.SimAtlas.Domain.Services;

public interface ISecurityMonitorService
{
    event EventHandler<SecurityThreatDetectedEventArgs>? SecurityThreatDetected;
    void ForceSecurityShutdown(SecurityThreatType threatType, string details);
    bool IsDebuggerAttached();
    bool IsSecurityCompromised();
    void StartMonitoring(int checkIntervalMs = 5000);
    void StopMonitoring();
}
