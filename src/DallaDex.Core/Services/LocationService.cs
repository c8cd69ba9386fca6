using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using DallaDex.Core.Models;

namespace DallaDex.Core.Services;

/// <summary>
/// Loads and queries the cargo locations database.
/// Source of truth: Convex CargoLocation table.
/// Cache: cargo-locations-cache.json in the user data folder (refreshed from Convex).
/// Fallback: locations.json on disk (shipped with installer).
/// </summary>
public class LocationService
{
    private List<ScLocation> _locations = [];
    private Dictionary<string, double> _orbitDistances = [];
    private bool _loaded;
    private bool _orbitDistancesLoaded;

    private static readonly TimeSpan CacheMaxAge = TimeSpan.FromHours(24);
    private const string CacheFileName = "cargo-locations-cache.json";
    private const string FallbackFileName = "locations.json";
    private const string OrbitDistancesFileName = "orbit-distances.json";

    private static readonly HashSet<string> StopWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "above", "near", "at", "on", "in", "the", "of", "to", "from", "around", "orbiting", "orbit",
        "cargo", "center", "bay", "landing", "pad", "zone", "dock", "docking", "hangar", "station", "point", "lagrange"
    };

    // Body-to-Lagrange code mapping for informal names like "Hurston L1"
    private static readonly Dictionary<string, string> BodyToLagrangeCode = new(StringComparer.OrdinalIgnoreCase)
    {
        ["hurston"] = "HUR",
        ["crusader"] = "CRU",
        ["arccorp"] = "ARC",
        ["arc corp"] = "ARC",
        ["microtech"] = "MIC",
        ["micro tech"] = "MIC"
    };

    /// <summary>
    /// Any unrecognised nav icon is treated as an outpost.
    /// </summary>
    private static string MapNavIconToType(string navIcon) => navIcon switch
    {
        "LandingZone" => "city",
        "Station" => "station",
        "Outpost" => "outpost",
        "Planet" => "planet",
        "Moon" => "moon",
        _ => "outpost" // default for POIs
    };

    /// <summary>
    /// Whether a disk cache exists (used to decide whether to block on Convex).
    /// </summary>
    public bool HasCacheFile()
    {
        // This checks existence only, not age.
        return File.Exists(AppPaths.UserDataFile(CacheFileName));
    }

    /// <summary>
    /// Loads locations from Convex CargoLocation table and caches to disk.
    /// Falls back to local disk cache if Convex is unreachable.
    /// </summary>
    public async Task LoadFromConvexAsync(ConvexApiClient convexClient)
    {
        var cachePath = AppPaths.UserDataFile(CacheFileName);

        // If we have a fresh cache, skip the network request
        if (File.Exists(cachePath) &&
            DateTime.UtcNow - File.GetLastWriteTimeUtc(cachePath) < CacheMaxAge)
        {
            // Returns without filling memory and leaves _loaded false. The first accessor then
            // calls Load, which reads this cache file.
            return;
        }

        try
        {
            var result = await convexClient.GetCargoLocationsAsync();
            // An empty result counts as a failure, so an empty server list never overwrites the
            // existing cache.
            if (result.Success && result.Locations.Count > 0)
            {
                var locations = result.Locations.Select(dto => new ScLocation
                {
                    Name = dto.Name,
                    System = char.ToUpper(dto.System[0]) + dto.System[1..],
                    Type = MapNavIconToType(dto.NavIcon),
                    Parent = dto.ParentName,
                    X = dto.X,
                    Y = dto.Y,
                    ParentChain = dto.ParentChain,
                    OrbitId = dto.OrbitId,
                    LandingPads = dto.LandingPads,
                    Hangars = dto.Hangars,
                    CargoFacilities = dto.CargoFacilities,
                    AllAmenities = dto.AllAmenities
                }).ToList();

                // Write cache for next startup
                var json = JsonSerializer.Serialize(locations, new JsonSerializerOptions
                {
                    WriteIndented = true,
                    PropertyNamingPolicy = JsonNamingPolicy.CamelCase
                });
                // The cache is written before memory is replaced. If the write throws, Load falls
                // back to whatever cache file already exists.
                await File.WriteAllTextAsync(cachePath, json);

                _locations = locations;
                _loaded = true;

                // Overlay optional localized aliases from bundled sidecar
                MergeAliases();
                return;
            }
        }
        catch (Exception)
        {
            // Convex unreachable — fall through to disk cache/fallback
        }

        // Load from cache or fallback
        Load();
    }

    /// <summary>
    /// Loads locations from disk cache, with fallback to shipped locations.json.
    /// </summary>
    public void Load()
    {
        // 1. Disk cache (refreshed from Convex)
        var cachePath = AppPaths.UserDataFile(CacheFileName);
        if (File.Exists(cachePath))
        {
            var json = File.ReadAllText(cachePath);
            _locations = JsonSerializer.Deserialize<List<ScLocation>>(json) ?? [];
        }
        else
        {
            // 2. Shipped fallback (frozen at build time)
            var fallback = AppPaths.FindInstallDataFile(FallbackFileName);
            if (fallback is not null)
            {
                var json = File.ReadAllText(fallback);
                _locations = JsonSerializer.Deserialize<List<ScLocation>>(json) ?? [];
            }
        }

        MergeAliases();
        _loaded = true;
    }

    /// <summary>
    /// Merges localized aliases from the bundled location-aliases.json sidecar.
    /// Only adds aliases that don't already exist on matching locations (dedup).
    /// </summary>
    private void MergeAliases()
    {
        var path = AppPaths.FindInstallDataFile("location-aliases.json");
        // Without the sidecar file, only aliases already present on the locations are used.
        if (path is null) return;

        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            if (!doc.RootElement.TryGetProperty("aliases", out var aliasMap))
                return;

            foreach (var entry in aliasMap.EnumerateObject())
            {
                var canonicalName = entry.Name;
                // Aliases attach to the first location whose name matches case-insensitively.
                var location = _locations.FirstOrDefault(l =>
                    l.Name.Equals(canonicalName, StringComparison.OrdinalIgnoreCase));

                if (location is null)
                    continue;

                // The alias list is extended in place. It is reassigned below for the case where
                // it started as null.
                var existing = location.Aliases ?? [];
                var existingSet = new HashSet<string>(
                    existing.Select(a => a.ToLowerInvariant()));

                foreach (var alias in entry.Value.EnumerateArray())
                {
                    var val = alias.GetString();
                    if (val is not null && !existingSet.Contains(val.ToLowerInvariant()))
                    {
                        existing.Add(val);
                    }
                }

                location.Aliases = existing;
            }
        }
        catch (Exception ex)
        {
            // Aliases merged before the failure are kept.
            System.Diagnostics.Debug.WriteLine($"[DallaDex] Failed to merge location aliases: {ex.Message}");
        }
    }

    public IReadOnlyList<ScLocation> GetAll()
    {
        if (!_loaded) Load();
        return _locations;
    }

    /// <summary>
    /// Preload the in-memory location list (test hook only — do NOT call in production).
    /// </summary>
    internal void PrimeForTest(IEnumerable<ScLocation> locations)
    {
        // Marking the list loaded stops Load from replacing it. No sidecar aliases are merged.
        _locations = locations.ToList();
        _loaded = true;
    }

    public IReadOnlyList<ScLocation> Search(string query, int maxResults = 15)
    {
        if (!_loaded) Load();

        // An empty query returns the first maxResults locations in stored order.
        if (string.IsNullOrWhiteSpace(query))
            return _locations.Take(maxResults).ToList();

        return _locations
            .Where(l =>
                l.Name.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                (l.Parent?.Contains(query, StringComparison.OrdinalIgnoreCase) ?? false) ||
                l.Type.Contains(query, StringComparison.OrdinalIgnoreCase))
            .Take(maxResults)
            .ToList();
    }

    public ScLocation? GetByName(string name)
    {
        if (!_loaded) Load();
        return _locations.FirstOrDefault(l =>
            l.Name.Equals(name, StringComparison.OrdinalIgnoreCase) ||
            (l.Aliases?.Any(a => a.Equals(name, StringComparison.OrdinalIgnoreCase)) ?? false));
    }

    /// <summary>
    /// Resolves a clipboard text string (possibly multi-line: code + location) to a known location.
    /// </summary>
    public virtual ScLocation? ResolveFromText(string input)
    {
        if (!_loaded) Load();
        if (string.IsNullOrWhiteSpace(input)) return null;

        // Try exact match first
        var exact = GetByName(input);
        if (exact is not null) return exact;

        var normalizedInput = NormalizeText(input);

        // Try Lagrange point resolution before substring matching
        // (explicit code like "HUR-L1" or informal like "Hurston L1")
        var lagrange = TryResolveLagrangePoint(input);
        if (lagrange is not null) return lagrange;

        // Substring match (non-planets preferred, then longest match)
        var match = _locations
            .Where(l => normalizedInput.Contains(NormalizeText(l.Name), StringComparison.OrdinalIgnoreCase))
            .OrderBy(l => l.Type.Equals("planet", StringComparison.OrdinalIgnoreCase) ? 1 : 0)
            .ThenByDescending(l => l.Name.Length)
            .FirstOrDefault();

        if (match is not null)
            return match;

        // Try stripping common prefixes from input
        var strippedInput = normalizedInput;
        // Only the first matching prefix is stripped. "admin - " is listed before "admin-" so the
        // spaced form is removed whole.
        var prefixes = new[] { "admin - ", "admin-", "tdd - ", "cbd - ", "platinum bay - " };
        foreach (var prefix in prefixes)
        {
            if (strippedInput.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                strippedInput = strippedInput[prefix.Length..];
                break;
            }
        }

        // If we stripped a prefix, try matching the remainder
        if (strippedInput != normalizedInput)
        {
            // The remainder is matched as the start of a name, and the shortest such name wins.
            var strippedMatch = _locations
                .Where(l => NormalizeText(l.Name).StartsWith(strippedInput, StringComparison.OrdinalIgnoreCase))
                .OrderBy(l => l.Name.Length)
                .FirstOrDefault();

            if (strippedMatch is not null)
                return strippedMatch;
        }

        // Check if any known location name starts with the input (partial entry — user hasn't finished typing)
        // e.g., "Grim" → "Grim HEX", "Everno" → "Everno: Paramount Aerodrome"
        // Shortest match wins: "Lorville" should match "Lorville", not "Lorville Hiryaki Medical Center"
        var startsWithMatch = _locations
            .Where(l => NormalizeText(l.Name).StartsWith(normalizedInput, StringComparison.OrdinalIgnoreCase))
            .OrderBy(l => l.Name.Length)
            .FirstOrDefault();

        if (startsWithMatch is not null)
            return startsWithMatch;

        // Try matching against aliases (e.g., "ECN Testing Site" → "Riker Memorial Spaceport")
        var aliasMatch = _locations
            .Where(l => l.Aliases is not null && l.Aliases.Any(a =>
                normalizedInput.Contains(NormalizeText(a), StringComparison.OrdinalIgnoreCase)))
            .FirstOrDefault();

        if (aliasMatch is not null)
            return aliasMatch;

        // Word-overlap matching: tokenize both input and location names, find best overlap
        var inputWords = Tokenize(normalizedInput);
        // Input made only of stop words and separators cannot match any location.
        if (inputWords.Count == 0) return null;

        ScLocation? best = null;
        var bestScore = 0.0;

        foreach (var loc in _locations)
        {
            var locWords = Tokenize(NormalizeText(loc.Name));
            var parentWords = !string.IsNullOrEmpty(loc.Parent)
                ? Tokenize(NormalizeText(loc.Parent))
                : new List<string>();

            // Count how many location words appear in the input
            var locMatchCount = locWords.Count(lw =>
                inputWords.Any(iw => iw.Equals(lw, StringComparison.OrdinalIgnoreCase)));

            // Count how many parent words appear in the input
            var parentMatchCount = parentWords.Count(pw =>
                inputWords.Any(iw => iw.Equals(pw, StringComparison.OrdinalIgnoreCase)));

            // Require at least 2 location name words to match (unless all of the location name's words match)
            if (locMatchCount == 0) continue;
            // Single-word names pass when their one word matches, but longer names need at least
            // two matching words. For a 3-word name, 1 match is skipped and 2 matches score 2/3.
            if (locMatchCount < 2 && locMatchCount < locWords.Count) continue;

            // Score: ratio of matched location words + parent context bonus
            var baseScore = (double)locMatchCount / locWords.Count;
            // Each matched parent word adds 0.1, so a score can go above 1.0. Because the
            // comparison is strict, a tie keeps the location seen first.
            var parentBonus = parentMatchCount > 0 ? 0.1 * parentMatchCount : 0;
            var score = baseScore + parentBonus;

            if (score > bestScore)
            {
                bestScore = score;
                best = loc;
            }
        }

        // Require at least 50% of location name words matched
        return bestScore >= 0.5 ? best : null;
    }

    /// <summary>
    /// Attempts to resolve a Lagrange point reference from arbitrary input.
    /// Matches explicit codes (HUR-L1) or informal names (Hurston L1).
    /// </summary>
    private ScLocation? TryResolveLagrangePoint(string input)
    {
        // Explicit code: HUR-L1, CRU-L4, etc.
        var codeMatch = Regex.Match(input, @"\b(HUR|CRU|ARC|MIC)[-\s]*L[-\s]*(\d)\b", RegexOptions.IgnoreCase);
        // A recognised explicit code returns even when no unique location matches. The informal
        // body-name patterns are then not tried.
        if (codeMatch.Success)
        {
            var code = $"{codeMatch.Groups[1].Value.ToUpperInvariant()}-L{codeMatch.Groups[2].Value}";
            return FindByLagrangePrefix(code);
        }

        // Informal: "Hurston L1", "Crusader L4", "ArcCorp L3", "MicroTech L2"
        foreach (var (body, code) in BodyToLagrangeCode)
        {
            // An optional "'s" also accepts "Hurston's L1". When a body's code has no unique
            // match, the next body is tried.
            var pattern = $@"\b{Regex.Escape(body)}(?:'s)?\s+l[-\s]*(\d)\b";
            var match = Regex.Match(input, pattern, RegexOptions.IgnoreCase);
            if (match.Success)
            {
                var lagrangeCode = $"{code}-L{match.Groups[1].Value}";
                var result = FindByLagrangePrefix(lagrangeCode);
                if (result is not null) return result;
            }
        }

        return null;
    }

    /// <summary>
    /// Finds a location whose name starts with the given Lagrange code prefix.
    /// Returns null if no match or ambiguous (multiple matches).
    /// </summary>
    private ScLocation? FindByLagrangePrefix(string prefix)
    {
        var matches = _locations.Where(l =>
            l.Name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).ToList();

        // Only return if exactly one match — avoid ambiguity
        return matches.Count == 1 ? matches[0] : null;
    }

    /// <summary>
    /// Inserts spaces at letter↔digit boundaries so "Everno1" matches "Everno 1".
    /// Applied to both input and candidate names before comparison.
    /// </summary>
    private static string NormalizeText(string text)
    {
        // Insert space between letter and immediately-following digit: "Everno1" -> "Everno 1"
        var spaced = Regex.Replace(text, @"([a-zA-Z])(\d)", "$1 $2");
        // Insert space between digit and immediately-following letter: "1x" -> "1 x"
        spaced = Regex.Replace(spaced, @"(\d)([a-zA-Z])", "$1 $2");
        return spaced;
    }

    /// <summary>
    /// Splits text into words, filtering stop words.
    /// </summary>
    private static List<string> Tokenize(string text)
    {
        // Hyphen is a separator, so after normalizing, "HUR-L1" tokenizes to "HUR", "L" and "1".
        return text.Split([' ', '-', ',', '(', ')', '/'], StringSplitOptions.RemoveEmptyEntries)
            .Where(w => !StopWords.Contains(w))
            .ToList();
    }

    /// <summary>
    /// Loads precomputed orbit-to-orbit distances from the sidecar file.
    /// Bidirectional lookup: both "originId-destId" and "destId-originId" map to the same value.
    /// </summary>
    private void LoadOrbitDistances()
    {
        // The flag is set before reading, so a missing or malformed file is not retried on every
        // distance request.
        if (_orbitDistancesLoaded) return;
        _orbitDistancesLoaded = true;

        var path = AppPaths.FindInstallDataFile(OrbitDistancesFileName);
        if (path is null) return;

        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            var distances = doc.RootElement.GetProperty("distances");

            foreach (var entry in distances.EnumerateArray())
            {
                var origin = entry.GetProperty("idOrbitOrigin").GetInt32();
                var dest = entry.GetProperty("idOrbitDestination").GetInt32();
                var distElement = entry.GetProperty("distanceGm");
                // The distance may arrive as a JSON string or a number. Strings are parsed with
                // the invariant culture so '.' is always the decimal point.
                var distance = distElement.ValueKind == JsonValueKind.String
                    ? double.Parse(distElement.GetString()!, CultureInfo.InvariantCulture)
                    : distElement.GetDouble();

                var keyAB = $"{origin}-{dest}";
                var keyBA = $"{dest}-{origin}";

                // TryAdd keeps the first value seen for a pair. Storing both key orders makes the
                // lookup independent of argument order.
                _orbitDistances.TryAdd(keyAB, distance);
                _orbitDistances.TryAdd(keyBA, distance);
            }
        }
        catch
        {
            // Orbit distances unavailable — fall back to coordinate distance
        }
    }

    /// <summary>
    /// Returns the precomputed orbit-to-orbit distance between two locations, or null if unavailable.
    /// </summary>
    public double? GetOrbitDistance(string locationNameA, string locationNameB)
    {
        if (!_loaded) Load();
        LoadOrbitDistances();

        var a = GetByName(locationNameA);
        var b = GetByName(locationNameB);

        if (a?.OrbitId is null || b?.OrbitId is null)
            return null;

        // Two locations on the same orbit are treated as zero apart, whatever their coordinates.
        if (a.OrbitId == b.OrbitId)
            return 0.0;

        var key = $"{a.OrbitId}-{b.OrbitId}";
        return _orbitDistances.TryGetValue(key, out var distance) ? distance : null;
    }

    /// <summary>
    /// Calculates distance between two named locations.
    /// Prefers precomputed orbit-to-orbit distances; falls back to absolute heliocentric coordinates.
    /// </summary>
    public virtual double GetDistance(string locationNameA, string locationNameB)
    {
        var orbitDist = GetOrbitDistance(locationNameA, locationNameB);
        if (orbitDist.HasValue)
            return orbitDist.Value;

        // Fallback: absolute heliocentric distance (inaccurate for planet-to-planet)
        var (ax, ay) = ResolveCoordinates(locationNameA);
        var (bx, by) = ResolveCoordinates(locationNameB);
        var dx = ax - bx;
        var dy = ay - by;
        return Math.Sqrt(dx * dx + dy * dy);
    }

    /// <summary>
    /// Resolves coordinates for a location, falling back to parent body coordinates.
    /// </summary>
    public (double X, double Y) ResolveCoordinates(string locationName)
    {
        if (!_loaded) Load();
        return ResolveCoordinatesInternal(locationName, 0);
    }

    private (double X, double Y) ResolveCoordinatesInternal(string locationName, int depth)
    {
        // The depth cap stops endless recursion through parent chains that loop back.
        if (depth > 5) return (0, 0);

        // Exact name or alias first, then the full fuzzy resolver, so parent names written
        // informally still resolve.
        var location = GetByName(locationName) ?? ResolveFromText(locationName);
        if (location is null) return (0, 0);

        // If this location has its own coordinates, use them
        if (location.X.HasValue && location.Y.HasValue)
            return (location.X.Value, location.Y.Value);

        // Fall back to parent body coordinates
        if (!string.IsNullOrEmpty(location.Parent))
            return ResolveCoordinatesInternal(location.Parent, depth + 1);

        return (0, 0);
    }
}
