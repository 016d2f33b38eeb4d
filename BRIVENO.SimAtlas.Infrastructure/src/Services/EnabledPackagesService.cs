using System.Text.Json;
using BRIVENO.SimAtlas.Application.Services;
using BRIVENO.SimAtlas.Domain.Models;

namespace BRIVENO.SimAtlas.Infrastructure.Services;

/// <summary>
/// The enabled branch per package and simulator, kept in enabled_packages.json under the app
/// folder. One entry per package and simulator: enabling another branch replaces it.
/// </summary>
public class EnabledPackagesService(IAppEnvironmentService env) : IEnabledPackagesService
{
    private readonly string _file = Path.Combine(env.RootPath, "enabled_packages.json");
    private readonly object _lock = new();
    private Dictionary<SimulatorVersion, List<EnabledPackageEntry>> _enabled = new();

    public IReadOnlyDictionary<SimulatorVersion, List<EnabledPackageEntry>> EnabledPackages => _enabled;

    /// <summary>
    /// A missing or unreadable file leaves no saved choices.
    /// </summary>
    public void Load()
    {
        lock (_lock)
        {
            try
            {
                _enabled = File.Exists(_file)
                    ? JsonSerializer.Deserialize<Dictionary<SimulatorVersion, List<EnabledPackageEntry>>>(File.ReadAllText(_file)) ?? new()
                    : new();
            }
            catch (Exception ex) when (ex is JsonException or IOException)
            {
                Log.Error(ex, "Could not read enabled packages from {File}", _file);
                _enabled = new();
            }
        }
    }

    public IEnumerable<EnabledPackageEntry> GetEnabledPackages(SimulatorVersion simulatorVersion)
    {
        lock (_lock)
        {
            return _enabled.TryGetValue(simulatorVersion, out var entries) ? entries.ToList() : [];
        }
    }

    public void EnablePackage(EnabledPackageEntry package, SimulatorVersion simulatorVersion)
    {
        lock (_lock)
        {
            if (!_enabled.TryGetValue(simulatorVersion, out var entries))
            {
                _enabled[simulatorVersion] = entries = [];
            }
            entries.RemoveAll(e => e.PackageId == package.PackageId);
            entries.Add(package);
            Save();
        }
    }

    public void DisablePackage(EnabledPackageEntry package, SimulatorVersion simulatorVersion)
    {
        lock (_lock)
        {
            if (_enabled.TryGetValue(simulatorVersion, out var entries) && entries.RemoveAll(e => e.PackageId == package.PackageId) > 0)
            {
                Save();
            }
        }
    }

    private void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
        File.WriteAllText(_file, JsonSerializer.Serialize(_enabled));
    }
}
