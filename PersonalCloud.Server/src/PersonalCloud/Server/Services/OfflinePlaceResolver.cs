/*
 * Turns a latitude and longitude into the nearest city and its country name, using local GeoNames
 * files and no network. On first use, EnsureLoaded reads the files once under a lock and buckets
 * cities into one-degree grid cells. Resolve then scans square rings of cells around the query
 * point. It prefers the nearest place whose feature code is not PPLX, and returns null when
 * nothing lies within 500 km. Any failure, including missing files, is logged at debug level and
 * also yields null.
 */
using System;
using System.IO;
using System.Globalization;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Logging;

namespace PersonalCloud.Server.Services;

public sealed class OfflinePlaceResolver(ILogger<OfflinePlaceResolver> logger) {
    /// <summary>
    /// Serializes the one-time load so concurrent first calls build the grid only once.
    /// </summary>
    private readonly object _initializeGate = new();
    /// <summary>
    /// Null until loaded. Keys are the floored latitude and the normalized floored longitude, and
    /// each list is sorted by population, largest first.
    /// </summary>
    private Dictionary<(int Latitude, int Longitude), List<GeoCity>>? _grid;
    private Dictionary<string, string> _countries = new(StringComparer.OrdinalIgnoreCase);
    public ResolvedPlace? Resolve(double latitude, double longitude) {
        try {
            EnsureLoaded();
            GeoCity? nearest = null;
            double nearestDistance = double.MaxValue;
            GeoCity? namedNearest = null;
            double namedDistance = double.MaxValue;
            // Math.Floor is used rather than truncation so negative coordinates fall in the right
            // cell, e.g. -33.9 gives cell -34, not -33.
            int baseLatitude = (int)Math.Floor(latitude);
            int baseLongitude = (int)Math.Floor(longitude);
            // Rings grow while the next one may hold a city nearer than the named match so far: a
            // city in ring r lies at least r - 1 degrees away in latitude or longitude, so no nearer
            // than the meridian r - 1 degrees off. Nothing beyond five cells out is ever read. Each
            // ring rescans the inner cells, which does not change the result.
            for (int radius = 0; radius <= 5 && 6371.0088 * Math.Asin(Math.Cos(DegreesToRadians(latitude)) * Math.Sin(DegreesToRadians(radius - 1))) < namedDistance; radius++) {
                for (int cellLatitude = baseLatitude - radius; cellLatitude <= baseLatitude + radius; cellLatitude++) {
                    for (int cellLongitude = baseLongitude - radius; cellLongitude <= baseLongitude + radius; cellLongitude++) {
                        // Longitude cells wrap around, so a search near the antimeridian at cell
                        // 180 reads cell -180.
                        if (!(_grid!.TryGetValue((cellLatitude, NormalizeLongitudeCell(cellLongitude)), out var candidates))) continue;
                        foreach (var city in candidates) {
                            double distance = HaversineKm(latitude, longitude, city.Latitude, city.Longitude);
                            if (distance < nearestDistance) { nearest = city; nearestDistance = distance; }
                            // PPLX entries still count toward the plain nearest match but never
                            // become the named match.
                            if (!city.FeatureCode.Equals("PPLX", StringComparison.OrdinalIgnoreCase) && distance < namedDistance) {
                                namedNearest = city;
                                namedDistance = distance;
                            }
                        }
                    }
                }
            }
            // A named place within 500 km wins even when a PPLX entry lies closer.
            if (namedNearest is not null && namedDistance <= 500) {
                nearest = namedNearest;
                nearestDistance = namedDistance;
            }
            // The country name falls back to the raw country code when countryInfo has no row for
            // it.
            return nearest is null || nearestDistance > 500
                ? null
                : new ResolvedPlace(nearest.Name, _countries.GetValueOrDefault(nearest.CountryCode, nearest.CountryCode), nearest.CountryCode, nearestDistance);
        } catch (Exception ex) {
            logger.LogDebug(ex, "Offline place resolution is unavailable");
            return null;
        }
    }
    private void EnsureLoaded() {
        // Fast path without taking the lock once the grid exists; the check is repeated inside the
        // lock.
        if (_grid is not null) return;
        lock (_initializeGate) {
            if (_grid is not null) return;
            string directory = Path.Combine(AppContext.BaseDirectory, "smartdata");
            string countryPath = Path.Combine(directory, "countryInfo.txt");
            string cityPath = Path.Combine(directory, "cities15000.txt");
            if (!File.Exists(countryPath) || !File.Exists(cityPath)) throw new FileNotFoundException("Offline GeoNames files are missing.");
            // Skips blank lines, lines starting with '#' and rows with five or fewer columns, then
            // maps column 0 (the code) to column 4 (the name). A repeated code makes ToDictionary
            // throw, which reaches Resolve's catch.
            _countries = File.ReadLines(countryPath).Where(line => line.Length > 0 && line[0] != '#').Select(line => line.Split('\t')).Where(parts => parts.Length > 4).ToDictionary(parts => parts[0], parts => parts[4], StringComparer.OrdinalIgnoreCase);
            var grid = new Dictionary<(int Latitude, int Longitude), List<GeoCity>>();
            foreach (string line in File.ReadLines(cityPath)) {
                string[] parts = line.Split('\t');
                // Rows with fewer than 15 columns or unparseable coordinates are dropped. The
                // columns used are name 1, latitude 4, longitude 5, feature code 7, country code 8
                // and population 14.
                if (parts.Length < 15 || !double.TryParse(parts[4], NumberStyles.Float, CultureInfo.InvariantCulture, out double latitude) || !double.TryParse(parts[5], NumberStyles.Float, CultureInfo.InvariantCulture, out double longitude)) continue;
                // A population that fails to parse stays 0, which sorts that city last in its
                // cell.
                long.TryParse(parts[14], NumberStyles.Integer, CultureInfo.InvariantCulture, out long population);
                var city = new GeoCity(parts[1], latitude, longitude, parts[8], parts[7], population);
                var key = ((int)Math.Floor(latitude), NormalizeLongitudeCell((int)Math.Floor(longitude)));
                if (!grid.TryGetValue(key, out var candidates)) grid[key] = candidates = [];
                candidates.Add(city);
            }
            // Because Resolve replaces a match only on a strictly smaller distance, among equally
            // distant cities in one cell the more populous one is kept.
            foreach (var candidates in grid.Values) candidates.Sort((left, right) => right.Population.CompareTo(left.Population));
            // Published only after every cell is filled and sorted, so the fast-path check never
            // sees a partial grid.
            _grid = grid;
        }
    }
    /// <summary>
    /// Maps a cell into the range -180 to 179, e.g. 185 becomes -175 and -181 becomes 179.
    /// </summary>
    private static int NormalizeLongitudeCell(int value) {
        while (value < -180) value += 360;
        while (value >= 180) value -= 360;
        return value;
    }
    private static double HaversineKm(double lat1, double lon1, double lat2, double lon2) {
        double dLat = DegreesToRadians(lat2 - lat1);
        double dLon = DegreesToRadians(lon2 - lon1);
        double value = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) + Math.Cos(DegreesToRadians(lat1)) * Math.Cos(DegreesToRadians(lat2)) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
        // Uses the mean Earth radius of 6371.0088 km. Math.Min keeps rounding error from pushing
        // the Asin argument above 1.
        return 2 * 6371.0088 * Math.Asin(Math.Min(1, Math.Sqrt(value)));
    }
    private static double DegreesToRadians(double value) => value * Math.PI / 180;
    private sealed record GeoCity(string Name, double Latitude, double Longitude, string CountryCode, string FeatureCode, long Population);
}
public sealed record ResolvedPlace(string City, string Country, string CountryCode, double DistanceKm);
