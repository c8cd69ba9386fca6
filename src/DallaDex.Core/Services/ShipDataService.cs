/*
 * Loads the ship list from the install data file on first use and keeps it. Search filters that
 * cached list by name or manufacturer.
 */
using System.Text.Json;

namespace DallaDex.Core.Services;

public class ShipEntry
{
    public string Name { get; set; } = "";
    public string Manufacturer { get; set; } = "";
    public override string ToString() => $"{Name} ({Manufacturer})";
}

/// <summary>Ship names with their manufacturers, from data/ships-pricing.json.</summary>
public class ShipDataService
{
    private List<ShipEntry>? _ships;

    /// <summary>
    /// The list is read at most once. A missing file is cached as an empty list and is not checked
    /// again.
    /// </summary>
    public IReadOnlyList<ShipEntry> GetAll()
    {
        if (_ships == null)
        {
            var path = AppPaths.FindInstallDataFile("ships-pricing.json");
            _ships = path == null ? new List<ShipEntry>()
                : JsonSerializer.Deserialize<List<ShipEntry>>(File.ReadAllText(path),
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new List<ShipEntry>();
        }
        return _ships;
    }

    /// <summary>Ships whose name or manufacturer contains the query, names starting with it first.</summary>
    public IReadOnlyList<ShipEntry> Search(string query, int maxResults = 10)
    {
        // Trimming means "  " counts as empty and returns no ships.
        var q = query.Trim();
        if (q.Length == 0) return Array.Empty<ShipEntry>();
        // For the query "al", "Alpha" starts with it and sorts before "Metal", which only contains
        // it; ties sort by name. Take applies after sorting, so the best matches are the ones
        // kept.
        return GetAll()
            .Where(s => s.Name.Contains(q, StringComparison.OrdinalIgnoreCase) || s.Manufacturer.Contains(q, StringComparison.OrdinalIgnoreCase))
            .OrderBy(s => s.Name.StartsWith(q, StringComparison.OrdinalIgnoreCase) ? 0 : 1)
            .ThenBy(s => s.Name, StringComparer.OrdinalIgnoreCase)
            .Take(maxResults)
            .ToList();
    }
}
