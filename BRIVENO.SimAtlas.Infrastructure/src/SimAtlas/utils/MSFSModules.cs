using BRIVENO.SimAtlas.Domain.Models;

namespace SimAtlas.utils;

/// <summary>
/// Module names checked when a simulator process is verified.
/// </summary>
public static class MSFSModules
{
    /// <summary>
    /// Modules whose presence in a simulator process marks it as tampered with.
    /// </summary>
    public static readonly HashSet<string> BlacklistedModules = new(StringComparer.OrdinalIgnoreCase);

    private static readonly HashSet<string> Msfs2020Modules = new(StringComparer.OrdinalIgnoreCase) { "FlightSimulator.exe" };
    private static readonly HashSet<string> Msfs2024Modules = new(StringComparer.OrdinalIgnoreCase) { "FlightSimulator2024.exe" };

    public static HashSet<string> GetModulesForVersion(SimulatorVersion version) => version switch
    {
        SimulatorVersion.MSFS2020 => Msfs2020Modules,
        SimulatorVersion.MSFS2024 => Msfs2024Modules,
        _ => new HashSet<string>()
    };
}
