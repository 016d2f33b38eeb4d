using BRIVENO.SimAtlas.Domain.Models;
using BRIVENO.SimAtlas.Domain.Models.Server;

namespace BRIVENO.SimAtlas.Infrastructure.Services;

/// <summary>
/// Represents a pending disable request and the time it was made
/// </summary>
public record PendingDisableRequest(
    Branch Branch,
    SimulatorVersion SimulatorVersion,
    DateTime Timestamp
);
