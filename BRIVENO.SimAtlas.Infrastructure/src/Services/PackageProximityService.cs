/*
 * Turns simulator flight updates into package-usage events for airports and areas. A connection
 * change rebuilds the airport-to-package map and the area list from the enabled branches for that
 * simulator, and clears everything on disconnect. Each flight update measures the distance to
 * every tracked airport. `ProximityTriggered` fires once per airport until a latch in
 * `_nearbyAirports` is released by distance or by climbing high. The constructor attaches a
 * handler that records each trigger locally and sends it to Supabase.
 */
using BRIVENO.SimAtlas.Application.Services;
using BRIVENO.SimAtlas.Domain.Models;
using BRIVENO.SimAtlas.Domain.Models.EdgeFunctions;
using BRIVENO.SimAtlas.Domain.Models.Server;
using BRIVENO.SimAtlas.Domain.Services;
using BRIVENO.SimAtlas.Infrastructure.supabase;
using BRIVENO.SimAtlas.Shared.Utils;
using Serilog;
using System.Collections.Concurrent;
using System.Text;

namespace BRIVENO.SimAtlas.Infrastructure.Services
{
    public class PackageProximityService : IPackageProximityService
    {
        /// <summary>
        /// Together with the reset distance this gives hysteresis: 2900 m triggers, 4500 m keeps
        /// the airport latched, and only beyond 6000 m is it released, so circling near 3 km does
        /// not re-trigger.
        /// </summary>
        const double ProximityThresholdMeters = 3000; // 3 KM
        const double ProximityResetMeters = 6000; // 6 KM
        const double ProximityHighResetFt = 4000; // 4000 FT
        const double ProximityHeightThresholdFt = 1500; // 1500 FT

        /// <summary>
        /// Keyed by airport, so an airport listed in several enabled packages keeps only the first
        /// package added for it.
        /// </summary>
        private readonly ConcurrentDictionary<Airport, Package> _trackedAirports = [];
        /// <summary>
        /// Latch set: an airport here has already triggered and will not trigger again until it is
        /// removed.
        /// </summary>
        private readonly ConcurrentDictionary<Airport, Package> _nearbyAirports = [];
        /// <summary>
        /// Replaced as a whole list on each connect rather than updated in place.
        /// </summary>
        private List<Area> _trackedAreas = [];
        private readonly ISimulatorDataService _simulatorDataService;
        private readonly IPackageSelectorService _packageSelectorService;
        private readonly ISupabaseService _supabaseService;
        private readonly IPackageUsageTrackingService _usageTrackingService;

        public PackageProximityService(ISimulatorDataService simulatorDataService, IPackageSelectorService packageSelectorService, ISupabaseService supabaseService, IPackageUsageTrackingService usageTrackingService)
        {
            _simulatorDataService = simulatorDataService ?? throw new ArgumentNullException(nameof(simulatorDataService));
            _packageSelectorService = packageSelectorService ?? throw new ArgumentNullException(nameof(packageSelectorService));
            _supabaseService = supabaseService ?? throw new ArgumentNullException(nameof(supabaseService));
            _usageTrackingService = usageTrackingService ?? throw new ArgumentNullException(nameof(usageTrackingService));

            _simulatorDataService.ConnectionChanged += SimulatorDataService_ConnectionChanged;
            _simulatorDataService.FlightData.Updated += FlightData_Updated;

            // The handler is added to a settable property, so assigning that property elsewhere
            // with `=` would drop this handler.
            ProximityTriggered += (args) =>
            {
                try
                {
                    _usageTrackingService.RecordPackageUsage(args.PackageId, args.SimulatorVersion);
                    // The Supabase log runs on a thread-pool task, so the flight-update path does
                    // not wait for it.
                    Task.Run(() => _supabaseService.LogPackageUsage(args));
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Error logging package proximity event");
                }
            };
        }

        private void FlightData_Updated(FlightData data)
        {
            // Updates arriving while the flight is not valid change no state.
            if (!_simulatorDataService.ValidFlight) return;

            // Climbing above 4000 ft releases every latch. An airport passed low, then overflown
            // high, then approached again below 1500 ft triggers a second time.
            if (data.Height_ft > ProximityHighResetFt)
            {
                _nearbyAirports.Clear();
            }

            // Only flight at or below 1500 ft counts toward airport proximity and area usage; the
            // latches are removed by distance at any height.
            var low = data.Height_ft <= ProximityHeightThresholdFt;

            foreach (var (airport, package) in _trackedAirports)
            {
                // Longitude is passed before latitude for both points.
                var distanceMeters = GeoCalculator.CalculateHaversineDistance(
                  airport.LongitudeDeg, airport.LatitudeDeg, // Airport
                  data.Longitude, data.Latitude // Flight
                );

                // Triggering needs low height, distance under 3000 m and no existing latch, so
                // each airport fires at most once per latch.
                if (low && distanceMeters < ProximityThresholdMeters && _nearbyAirports.ContainsKey(airport) == false)
                {
                    _nearbyAirports[airport] = package;
                    Log.Debug("Proximity trigger: Within {0}m of airport {1} ({2}). Triggering package ID {3}",
                        Math.Round(distanceMeters), airport.IcaoCode, airport.Name, package.Id);

                    // Throws `ArgumentException` if no simulator is connected. A blank aircraft
                    // name is sent as "UNKNOWN".
                    ProximityTriggered?.Invoke(new LogPackageUsageAirportRequest
                    {
                        PackageId = package.Id,
                        AirportId = airport.Id,
                        AircraftType = string.IsNullOrWhiteSpace(_simulatorDataService.CurrentAircraft) ? "UNKNOWN" : _simulatorDataService.CurrentAircraft!,
                        SimulatorVersion = _simulatorDataService.ConnectedSimulator ?? throw new ArgumentException(),
                        UsageType = AirportUsageType.Proximity
                    });
                }
                // Remove from nearby list once far enough away
                else if (distanceMeters >= ProximityThresholdMeters && _nearbyAirports.ContainsKey(airport) && distanceMeters > ProximityResetMeters)
                {
                    // Reached only above 6000 m. Between 3000 and 6000 m a latched airport stays
                    // latched.
                    _nearbyAirports.TryRemove(airport, out _);
                    Log.Debug("Left proximity of airport {0} ({1}). Distance is now {2}m",
                        airport.LocalCode, airport.Name, Math.Round(distanceMeters));
                }
            }

            // Area usage is reported on every low update that has areas and a connected simulator.
            // The whole area list is passed each time.
            if (low && _trackedAreas.Any() && _simulatorDataService.ConnectedSimulator.HasValue)
            {
                _usageTrackingService.RecordAreaSceneryUsage(data, _trackedAreas, _simulatorDataService.ConnectedSimulator.Value);
            }
        }

        private void SimulatorDataService_ConnectionChanged(SimulatorVersion? simVersion)
        {
            // A null version is treated as a disconnect: airports, areas and latches are all
            // emptied.
            if (simVersion == null)
            {
                _trackedAirports.Clear();
                _trackedAreas.Clear();
                _nearbyAirports.Clear();
                return;
            }

            var enabledBranches = _packageSelectorService.EnabledBranches[simVersion.Value];

            // Flattens each enabled package's airports into airport/package pairs.
            var allAirports = enabledBranches
                .Where(b => b.Package.Airports.Any())
                .SelectMany(b => b.Package.Airports.Select(a => new { Airport = a, Package = b.Package }));

            // The airport set is rebuilt; the latches were dropped at the disconnect before.
            _trackedAirports.Clear();

            foreach (var airportPackage in allAirports)
            {
                _trackedAirports.TryAdd(airportPackage.Airport, airportPackage.Package);
            }

            // Areas from all enabled packages are concatenated without removing duplicates.
            _trackedAreas = enabledBranches
                .Where(b => b.Package.Areas.Any())
                .SelectMany(b => b.Package.Areas)
                .ToList();

            var sb = new StringBuilder();
            sb.AppendLine("Tracking the following airports for package proximity:");
            foreach (var (airport, package) in _trackedAirports)
            {
                sb.AppendLine($" - {airport.IcaoCode} ({airport.Name}): Package ID {package.Id}");
            }
            Log.Debug(sb.ToString());

            var areaDebug = new StringBuilder();
            areaDebug.AppendLine("Tracking the following areas for package proximity:");
            foreach (var area in _trackedAreas)
            {
                // `Distinct` keeps the log from listing one package ID several times for an area.
                var packageIds = area.Packages.Select(p => p.Id).Distinct();
                areaDebug.AppendLine($" - {area.Name} (ID: {area.Id}, Radius: {area.RadiusKm}km): Package IDs [{string.Join(", ", packageIds)}]");
            }
            Log.Debug(areaDebug.ToString());
        }

        /// <summary>
        /// A plain delegate property rather than an event, so external code can read, invoke or
        /// replace it.
        /// </summary>
        public Action<LogPackageUsageAirportRequest>? ProximityTriggered { get; set; }
    }
}
