namespace BRIVENO.SimAtlas.Domain.Models;

public enum SimulatorVersion
{
    MSFS2020,
    MSFS2024
}
