/*
 * Holds a ship cargo grid catalog read once from an install data file and answers lookups, full
 * listings and text searches over it. GetShip, GetAll and Search load the file on first use.
 * Version, ScDataPatch and ShipCount do not, and read the empty default catalog until Load has
 * run.
 */
using System.Text.Json;
using DallaDex.Core.Models;

namespace DallaDex.Core.Services;

/// <summary>
/// Loads and queries the cargo-grids.json ship cargo grid data.
/// </summary>
public class CargoGridDataService
{
    private CargoGridCatalog _catalog = new();
    private bool _loaded;

    public string Version => _catalog.Version;
    public string ScDataPatch => _catalog.ScDataPatch;
    public int ShipCount => _catalog.Ships.Count;

    public void Load()
    {
        var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };

        string? gridFile = AppPaths.FindInstallDataFile("cargo-grids.json");

        if (gridFile != null)
        {
            try
            {
                var catalog = JsonSerializer.Deserialize<CargoGridCatalog>(File.ReadAllText(gridFile), options);
                // A failed or null parse keeps the previous catalog, which on first load is empty.
                if (catalog != null) _catalog = catalog;
            }
            catch (Exception ex)
            {
                AppPaths.DebugLog("cargo-grid-log.txt", $"Error loading cargo-grids.json: {ex.Message}");
            }
        }

        // Set even when the file is missing or unreadable, so later queries don't try the load
        // again.
        _loaded = true;
    }

    public CargoGridDefinition? GetShip(string shipKey)
    {
        if (!_loaded) Load();
        if (string.IsNullOrWhiteSpace(shipKey)) return null;
        // The key is lowercased before lookup, so "ABC" and "abc" find the same entry.
        _catalog.Ships.TryGetValue(shipKey.ToLowerInvariant(), out CargoGridDefinition? def);
        return def;
    }

    public IReadOnlyList<CargoGridDefinition> GetAll()
    {
        if (!_loaded) Load();
        return _catalog.Ships.Values
            .OrderBy(s => s.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public IReadOnlyList<CargoGridDefinition> Search(string query, int maxResults = 20)
    {
        if (!_loaded) Load();
        // An empty or whitespace query returns the first maxResults ships in name order.
        if (string.IsNullOrWhiteSpace(query)) return GetAll().Take(maxResults).ToList();

        string q = query.Trim();
        // A ship matches if the trimmed query appears anywhere in its display name, key or
        // manufacturer, ignoring case.
        return _catalog.Ships.Values
            .Where(s => s.DisplayName.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                        s.ShipKey.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                        s.Manufacturer.Contains(q, StringComparison.OrdinalIgnoreCase))
            .OrderBy(s => s.DisplayName, StringComparer.OrdinalIgnoreCase)
            .Take(maxResults)
            .ToList();
    }
}
