/*
 * Checks location search, free-text resolution and distances on the bundled location data. Also
 * checks that Load takes a camel-case cache file in place of that data, that generated routes
 * split, order and tag contracts, and that the cargo grid catalog can be looked up. The cache test
 * writes its file through AppPaths and deletes it in a finally block, so it does not outlive the
 * test.
 */
using System.Text.Json;
using DallaDex.Core;
using DallaDex.Core.Models;
using DallaDex.Core.Services;
using Xunit;

namespace DallaDex.Tests;

public class LocationAndRouteTests
{
    /// <summary>
    /// The file name Load looks for in the user data folder.
    /// </summary>
    private static readonly string CachePath = AppPaths.UserDataFile("cargo-locations-cache.json");

    [Fact]
    public void LocationSearchAndAliases()
    {
        var service = new LocationService();
        Assert.Contains(service.Search("hurston"), l => l.Name == "Lorville");
        // A partial, lower-case name still finds Lorville.
        Assert.Equal("Lorville", service.GetByName("lorvil")!.Name);
    }

    /// <summary>
    /// Each case notes the matching rule it covers. The last case expects null when nothing
    /// matches.
    /// </summary>
    [Theory]
    [InlineData("Orison", "Orison")]                                          // exact
    [InlineData("Deliver to HUR-L2", "HUR-L2 Faithful Dream Station")]        // explicit code
    [InlineData("Hurston L1", "HUR-L1 Green Glade Station")]                  // informal Lagrange
    [InlineData("Admin - Everus", "Everus Harbor")]                           // prefix stripped
    [InlineData("Baijini", "Baijini Point")]                                  // partial name
    [InlineData("Pick up at Everus Harbour today", "Everus Harbor")]          // alias
    [InlineData("Mining Facility Shubin", "Shubin Mining Facility SCD-1")]    // word overlap
    [InlineData("Somewhere far away", null)]
    public void ResolveFromText(string input, string? expected)
        => Assert.Equal(expected, new LocationService().ResolveFromText(input)?.Name);

    [Fact]
    public void DistanceThroughOrbitsAndCoordinates()
    {
        var service = new LocationService();
        // Distances are compared to six decimal places. Lorville to Orison is 31.9, and Area18 to
        // Everus Harbor is 23.0.
        Assert.Equal(31.9, service.GetDistance("Lorville", "Orison"), 6);
        Assert.Equal(23.0, service.GetDistance("Area18", "Everus Harbor"), 6);
        // This pair is expected to give exactly 0.
        Assert.Equal(0, service.GetDistance("Lorville", "Everus Harbor"));
        // The two Lagrange stations are measured straight-line from their coordinate differences
        // of 2.57 and 0.2: √(6.6049 + 0.04) ≈ 2.578.
        Assert.Equal(Math.Sqrt(2.57 * 2.57 + 0.2 * 0.2), service.GetDistance("HUR-L1 Green Glade Station", "HUR-L2 Faithful Dream Station"), 6);
    }

    [Fact]
    public void LoadReadsTheCacheInTheShapeLoadFromConvexWrites()
    {
        var cached = new List<ScLocation> { new() { Name = "Cached Station", System = "Pyro", Type = "station", OrbitId = 9, Aliases = new() { "CS" } } };
        // Serialized with camel-case property names, the shape Load must read back.
        File.WriteAllText(CachePath, JsonSerializer.Serialize(cached, new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase }));
        try
        {
            var service = new LocationService();
            service.Load();
            // After Load, only the cached entry is left, so the cache replaces the bundled list
            // rather than adding to it.
            Assert.Equal("Cached Station", Assert.Single(service.GetAll()).Name);
            // The alias "CS" is matched from lower case.
            Assert.Equal(9, service.GetByName("cs")!.OrbitId);
        }
        finally { File.Delete(CachePath); }
    }

    [Fact]
    public void GenerateRouteSplitsOrdersAndTags()
    {
        var job = Guid.NewGuid();
        var contracts = new List<CargoContract>
        {
            new() { CargoType = "Steel", PickupLocation = "Lorville", DeliveryLocation = "Area18", Boxes32Scu = 3 },
            new() { CargoType = "Food", PickupLocation = "Everus Harbor", DeliveryLocation = "Orison", Boxes8Scu = 2, JobGroup = job },
            new() { CargoType = "Meds", PickupLocation = "Orison", DeliveryLocation = "New Babbage", Boxes4Scu = 1, JobGroup = job },
        };
        // Capacity 64 SCU. Steel is 3 × 32 = 96 SCU, too much for one trip, so it splits into 2
        // contracts, making 4 in all. The total moved is 96 + 2 × 8 + 4 = 116.
        var sheet = new RouteOptimizationService(new LocationService()).GenerateRoute(contracts, "Hurston", "Port Tressler", 64, "Cutlass Black");

        Assert.Contains(sheet.Warnings, w => w.Contains("split into 2 trips"));
        Assert.Equal(4, sheet.TotalContracts);
        Assert.Equal(116, sheet.TotalScuMoved);
        Assert.Equal("Hurston", sheet.Stops[0].LocationName);
        Assert.Equal("Port Tressler", sheet.Stops[^1].LocationName);
        // Stops are numbered 1 to n with no gaps.
        Assert.Equal(Enumerable.Range(1, sheet.Stops.Count), sheet.Stops.Select(s => s.StopNumber));
        // The load carried never goes below zero or above the ship's 64 SCU.
        Assert.All(sheet.Stops, s => Assert.InRange(s.ScuOnShipAfter, 0, 64));
        foreach (var id in sheet.RoutedContracts.Keys)
        {
            // For every routed contract, the stop where it is picked up must come strictly before
            // the stop where it is delivered.
            int pickup = sheet.Stops.FindIndex(s => s.Pickups.Any(p => p.ContractId == id));
            int delivery = sheet.Stops.FindIndex(s => s.Deliveries.Any(d => d.ContractId == id));
            Assert.InRange(pickup, 0, delivery - 1);
        }
        // Only the two contracts sharing a JobGroup get tags, numbered 1/2 and 2/2. Untagged
        // pickups have an empty tag and are dropped here.
        var tags = sheet.Stops.SelectMany(s => s.Pickups).Select(p => p.JobTag).Where(t => t != "").OrderBy(t => t);
        Assert.Equal(new[] { "[Job 1 · 1/2]", "[Job 1 · 2/2]" }, tags);
        Assert.DoesNotContain(sheet.Warnings, w => w.Contains("Could not route"));
    }

    [Fact]
    public void GenerateRouteWarnsAboutABoxLargerThanTheShip()
    {
        var contracts = new List<CargoContract> { new() { CargoType = "Ore", PickupLocation = "Lorville", DeliveryLocation = "Orison", Boxes32Scu = 1 } };
        // A single 32 SCU box can't fit a 16 SCU ship. The warning names the cargo, the trip and
        // the size, and no stops are produced. An empty end location is accepted.
        var sheet = new RouteOptimizationService(new LocationService()).GenerateRoute(contracts, "Lorville", "", 16, "Aurora");
        Assert.Contains(sheet.Warnings, w => w.StartsWith("Could not route Ore (trip 1) (32 SCU)"));
        Assert.Empty(sheet.Stops);
    }

    [Fact]
    public void CargoGridCatalog()
    {
        var grids = new CargoGridDataService();
        // Load must run before the catalog answers.
        grids.Load();
        Assert.Equal(4, grids.ShipCount);
        // The id lookup accepts upper case. A blank id gives null.
        Assert.Equal("Cutlass Black", grids.GetShip("CUTLASS_BLACK")!.DisplayName);
        Assert.Null(grids.GetShip(" "));
        // The maker search finds only the Cutlass. GetAll returns the four ships sorted by display
        // name.
        Assert.Equal(new[] { "Cutlass Black" }, grids.Search("drake").Select(s => s.DisplayName));
        Assert.Equal(new[] { "Aurora CL", "C2 Hercules", "Cutlass Black", "Freelancer" }, grids.GetAll().Select(s => s.DisplayName));
    }
}
