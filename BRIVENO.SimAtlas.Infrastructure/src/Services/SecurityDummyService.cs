/*
 * Fulfils the security monitor contract with no behavior: both checks return false, shutdown,
 * start and stop do nothing, and this class never raises the threat event.
 */
using BRIVENO.SimAtlas.Domain.Services;

namespace BRIVENO.SimAtlas.Infrastructure.Services;

public class SecurityDummyService : ISecurityMonitorService
{
    public event EventHandler<SecurityThreatDetectedEventArgs>? SecurityThreatDetected;

    public void ForceSecurityShutdown(SecurityThreatType threatType, string details)
    {
    }

    public bool IsDebuggerAttached()
    {
        return false;
    }

    public bool IsSecurityCompromised()
    {
        return false;
    }

    public void StartMonitoring(int checkIntervalMs = 5000)
    {
    }

    public void StopMonitoring()
    {
    }
}
