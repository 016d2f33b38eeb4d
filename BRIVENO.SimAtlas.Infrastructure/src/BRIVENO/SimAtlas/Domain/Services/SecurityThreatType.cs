namespace BRIVENO.SimAtlas.Domain.Services;

public enum SecurityThreatType
{
    Debugger,
    Tampering
}
