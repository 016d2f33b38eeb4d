namespace BRIVENO.SimAtlas.Domain.Models;

/// <summary>
/// Outcome of a sign-in. SessionActiveElsewhere is set when another device holds the session and
/// the login did not ask to take it over.
/// </summary>
public record LoginResult(bool Success, string? ErrorMessage = null, bool SessionActiveElsewhere = false);
