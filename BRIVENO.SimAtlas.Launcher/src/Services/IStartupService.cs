namespace BRIVENO.SimAtlas.Launcher.Services;

public interface IStartupService : IDisposable
{
    /// <summary>
    /// True for the first launcher instance only.
    /// </summary>
    Task<bool> InitializeAsync(string[] args);
}
