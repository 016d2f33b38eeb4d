namespace BRIVENO.SimAtlas.Domain.Models;

/// <summary>
/// Where a simulator was bought; each one keeps UserCfg.opt in its own place.
/// </summary>
public enum SimulatorPublishPlatfrom
{
    MicrosoftStore,
    Steam
}
