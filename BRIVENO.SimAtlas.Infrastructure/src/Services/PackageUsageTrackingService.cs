/*
 * Keeps per-simulator package usage records in memory and stores them as indented camelCase JSON
 * in package_usage.json under the app root. The file is read once, in the constructor, and each
 * changing call then rewrites the whole file, unless loading ended in an I/O or unexpected error,
 * which turns off saving for this instance. Area scenery tracking uses the same recording path: at
 * most once per 30 seconds, and only at or below 5000 ft AGL, it records each package of every
 * area whose circle contains the aircraft.
 */
using BRIVENO.SimAtlas.Application.Services;
using BRIVENO.SimAtlas.Domain.Models;
using BRIVENO.SimAtlas.Domain.Services;
using BRIVENO.SimAtlas.Infrastructure.Helpers;
using BRIVENO.SimAtlas.Shared;
using Microsoft.Extensions.Logging;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BRIVENO.SimAtlas.Infrastructure.Services;

public class PackageUsageTrackingService : IPackageUsageTrackingService
{
    private readonly string _usageFile;
    private readonly ILogger<PackageUsageTrackingService>? _logger;
    private PackageUsageCollection _packageUsages;
    private bool _loadFailed;
    /// <summary>
    /// The check is strictly greater-than, so an aircraft at exactly 5000 ft still records.
    /// </summary>
    private const double MaxAltitudeAglFeet = 5000.0; // Maximum altitude AGL (feet) for area scenery tracking

    /// <summary>
    /// MinValue lets the first RecordAreaSceneryUsage call pass the interval check.
    /// </summary>
    private DateTime _lastAreaSceneryCheck = DateTime.MinValue;
    private readonly TimeSpan _areaSceneryCheckInterval = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Load and Save share these options, so the file is read with the same naming policy it was
    /// written with.
    /// </summary>
    public static JsonSerializerOptions JsonSerializerOptions { get; } = new JsonSerializerOptions
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true
    };

    public PackageUsageTrackingService(IAppEnvironmentService env, ILogger<PackageUsageTrackingService>? logger = null)
    {
        _logger = logger;
        _usageFile = Path.Combine(env.RootPath, "package_usage.json");
        // Loading here means the collection is ready before any other member is called.
        _packageUsages = Load();
    }

    public void RecordPackageUsage(int packageId, SimulatorVersion simulatorVersion)
    {
        // A simulator version gets its list on first use, so later lookups by the indexer cannot
        // miss.
        if (!_packageUsages.PackagesBySimulator.ContainsKey(simulatorVersion))
        {
            _packageUsages.PackagesBySimulator[simulatorVersion] = new List<PackageUsage>();
        }

        var existing = _packageUsages.PackagesBySimulator[simulatorVersion]
            .FirstOrDefault(p => p.PackageId == packageId);

        // An existing entry gets a new timestamp and a higher count, while a new entry sets only
        // id and timestamp, so its count keeps whatever default PackageUsage gives it.
        if (existing != null)
        {
            existing.LastUsedDate = DateTime.UtcNow;
            existing.UsageCount++;
        }
        else
        {
            _packageUsages.PackagesBySimulator[simulatorVersion].Add(new PackageUsage
            {
                PackageId = packageId,
                LastUsedDate = DateTime.UtcNow
            });
        }

        // Every record rewrites the full file, so one area scenery check can cause several writes,
        // one per newly recorded package.
        Save(_packageUsages);
    }

    /// <summary>
    /// Returns the live collection, not a copy, so changes a caller makes alter tracked state and
    /// are written out with the next save.
    /// </summary>
    public PackageUsageCollection GetPackageUsages()
    {
        return _packageUsages;
    }

    public IEnumerable<PackageUsage> GetPackageUsages(SimulatorVersion simulatorVersion)
    {
        return _packageUsages.GetPackagesSortedByUsage(simulatorVersion);
    }

    public void ClearOldPackageUsages(SimulatorVersion simulatorVersion, int maxPackagesToKeep)
    {
        // A limit of zero or less, or an unknown simulator version, leaves both the data and the
        // file untouched.
        if (maxPackagesToKeep <= 0 || !_packageUsages.PackagesBySimulator.ContainsKey(simulatorVersion))
        {
            return;
        }

        // Keeps the first N entries in the order GetPackagesSortedByUsage yields: with 5 entries
        // and maxPackagesToKeep 3, the last 2 in that order are dropped.
        _packageUsages.PackagesBySimulator[simulatorVersion] = _packageUsages.GetPackagesSortedByUsage(simulatorVersion)
            .Take(maxPackagesToKeep)
            .ToList();

        Save(_packageUsages);
    }

    public void ClearAllOldPackageUsages(int maxPackagesToKeep)
    {
        if (maxPackagesToKeep <= 0)
        {
            return;
        }

        // The keys are copied first so the loop does not enumerate the dictionary while
        // ClearOldPackageUsages replaces its values, and each version triggers its own save.
        var simulatorVersions = _packageUsages.PackagesBySimulator.Keys.ToList();

        foreach (var simVersion in simulatorVersions)
        {
            ClearOldPackageUsages(simVersion, maxPackagesToKeep);
        }
    }

    public void RecordAreaSceneryUsage(FlightData? flightData, IEnumerable<Domain.Models.Server.Area> areas, SimulatorVersion simulatorVersion)
    {
        if (flightData == null || areas == null)
        {
            return;
        }

        var now = DateTime.UtcNow;
        // With checks at t=0, t=20 s and t=31 s, the first and third go ahead and the second
        // returns.
        if (now - _lastAreaSceneryCheck < _areaSceneryCheckInterval)
        {
            return;
        }
        // The timestamp is set before the altitude and area checks, so a call rejected for
        // altitude still starts a new 30-second window.
        _lastAreaSceneryCheck = now;

        if (flightData.Height_ft > MaxAltitudeAglFeet)
        {
            _logger?.LogDebug("Aircraft altitude {Height}ft AGL exceeds maximum {MaxHeight}ft for area scenery tracking",
                flightData.Height_ft, MaxAltitudeAglFeet);
            return;
        }

        // Packages shared by overlapping areas are recorded at most once per check, even when the
        // aircraft is inside two areas that list the same package.
        var recordedPackages = new HashSet<int>();

        foreach (var area in areas)
        {
            // An area without a radius cannot form a circle, so it is skipped.
            if (!area.RadiusKm.HasValue)
            {
                _logger?.LogDebug("Area {AreaId} ({AreaName}) has no radius defined, skipping", area.Id, area.Name);
                continue;
            }

            if (GeographicHelper.IsPointInCircle(
                flightData.Latitude,
                flightData.Longitude,
                area.RefLatitude,
                area.RefLongitude,
                area.RadiusKm.Value))
            {
                _logger?.LogDebug("Aircraft is within area {AreaId} ({AreaName})", area.Id, area.Name);

                foreach (var package in area.Packages)
                {
                    if (recordedPackages.Add(package.Id))
                    {
                        RecordPackageUsage(package.Id, simulatorVersion);
                        _logger?.LogInformation("Recorded area scenery usage for package {PackageId} in area {AreaName}",
                            package.Id, area.Name);
                    }
                }
            }
        }

        if (recordedPackages.Count == 0)
        {
            _logger?.LogDebug("No area scenery packages matched current position (Lat: {Lat}, Lon: {Lon}, AGL: {Agl}ft)",
                flightData.Latitude, flightData.Longitude, flightData.Height_ft);
        }
    }

    /// <summary>
    /// Any read or parse failure falls back to an empty collection. The next save overwrites a file
    /// that did not parse, but a file that could not be read is kept and not saved over.
    /// </summary>
    private PackageUsageCollection Load()
    {
        try
        {
            if (!File.Exists(_usageFile))
            {
                _logger?.LogInformation("Package usage file not found at {UsageFile}, creating new", _usageFile);
                return new PackageUsageCollection();
            }

            var json = File.ReadAllText(_usageFile);

            // Deserialize returns null when the file holds the JSON literal null, while an empty
            // or malformed file throws JsonException instead.
            var packages = JsonSerializer.Deserialize<PackageUsageCollection>(json, JsonSerializerOptions);
            if (packages == null)
            {
                _logger?.LogWarning("Deserialized package usages were null, using defaults");
                return new PackageUsageCollection();
            }

            _logger?.LogDebug("Loaded package usages from {UsageFile}", _usageFile);

            return packages;
        }
        catch (JsonException ex)
        {
            _logger?.LogError(ex, "Invalid JSON in package usage file {UsageFile}", _usageFile);
            return new PackageUsageCollection();
        }
        catch (IOException ex)
        {
            _logger?.LogError(ex, "I/O error when reading package usages from {UsageFile}", _usageFile);
            _loadFailed = true;
            return new PackageUsageCollection();
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Unexpected error when loading package usages from {UsageFile}", _usageFile);
            _loadFailed = true;
            return new PackageUsageCollection();
        }
    }

    private void Save(PackageUsageCollection usages)
    {
        // Once this flag is set it blocks every save for the rest of the instance's life, and
        // changes stay in memory only.
        if (_loadFailed)
        {
            return;
        }

        try
        {
            var dir = Path.GetDirectoryName(_usageFile);
            // CreateDirectory does nothing when the directory already exists.
            Directory.CreateDirectory(dir!);
            var json = JsonSerializer.Serialize(usages, JsonSerializerOptions);
            File.WriteAllText(_usageFile, json);
        }
        catch (UnauthorizedAccessException ex)
        {
            // Errors are logged and swallowed, so callers keep running and the in-memory changes
            // stay unsaved until the next successful write.
            _logger?.LogError(ex, "Permission denied when saving package usages to {UsageFile}", _usageFile);
        }
        catch (IOException ex)
        {
            _logger?.LogError(ex, "I/O error when saving package usages to {UsageFile}", _usageFile);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Unexpected error when saving package usages to {UsageFile}", _usageFile);
        }
    }
}
