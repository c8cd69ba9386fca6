/*
 * Exercises the cargo stacking validator against one 4×4×2 bay, reads the mining equipment catalog
 * from its data file, and searches ships by name or maker. Each test builds its own services and
 * placement lists. The shared bay and box helper only supply inputs and are never changed.
 */
using DallaDex.Core.Models;
using DallaDex.Core.Services;
using Xunit;

namespace DallaDex.Tests;

public class CoreServicesTests
{
    /// <summary>
    /// Four slots wide, four deep and two levels high, under hardpoint "bay"; placements count
    /// against it only when their hardpoint matches that name.
    /// </summary>
    private static readonly CargoBayDefinition Bay = new() { Hardpoint = "bay", Slots = new CargoGridSlots { X = 4, Y = 4, Z = 2 } };
    /// <summary>
    /// The ! only silences the nullable warning; it does not check that ForScu found a size.
    /// </summary>
    private static CargoBoxSize Box(int scu) => CargoBoxSize.ForScu(scu)!;

    [Fact]
    public void AutoStackPlacesOnTheLowestSupportedLevel()
    {
        var placements = new List<CargoBoxPlacement>();
        // On an empty bay a 4 SCU box at (0,0) lands on level 0 with a 2×2 footprint one level
        // tall.
        var first = CargoLoadoutValidator.TryAutoStackBox(Box(4), 0, 0, Guid.NewGuid(), "bay", Bay, placements)!;
        Assert.Equal((0, 2, 2, 1), (first.Z, first.W, first.D, first.H));
        placements.Add(first);
        // The first box now fills (0,0) at level 0, so the same spot stacks to level 1. Adding
        // both gives LoadedScu 4 + 4 = 8.
        var second = CargoLoadoutValidator.TryAutoStackBox(Box(4), 0, 0, Guid.NewGuid(), "bay", Bay, placements)!;
        Assert.Equal(1, second.Z);
        placements.Add(second);
        Assert.Equal(8, CargoLoadoutValidator.LoadedScu(placements));

        // A full stack has no room above it; an 8 SCU box is two levels tall.
        Assert.Null(CargoLoadoutValidator.TryAutoStackBox(Box(1), 1, 1, Guid.NewGuid(), "bay", Bay, placements));
        // Overhanging the bay's edge.
        Assert.Null(CargoLoadoutValidator.TryAutoStackBox(Box(4), 3, 0, Guid.NewGuid(), "bay", Bay, placements));
        // Half over the stack and half over the empty floor: neither level is allowed.
        Assert.Null(CargoLoadoutValidator.TryAutoStackBox(Box(4), 1, 2, Guid.NewGuid(), "bay", Bay, new[] { new CargoBoxPlacement { Hardpoint = "bay", X = 1, Y = 2, W = 1, D = 1, H = 1 } }));
        // A 32 SCU box is refused even when the bay is empty.
        Assert.Null(CargoLoadoutValidator.TryAutoStackBox(Box(32), 0, 0, Guid.NewGuid(), "bay", Bay, []));
        // A box in another bay does not block this one.
        Assert.Equal(0, CargoLoadoutValidator.TryAutoStackBox(Box(8), 0, 0, Guid.NewGuid(), "other", Bay, placements)!.Z);
        // Rotating a 16 SCU box gives a footprint 4 wide and 2 deep.
        Assert.Equal((4, 2), (Box(16).Rotated().FootprintW, Box(16).Rotated().FootprintD));
        // CheckPlacement tests an explicit level instead of searching for one. Here Z = 1 at (2,2)
        // has nothing below it, so the result carries this reason.
        Assert.Equal("Box would rest over an empty gap.", CargoLoadoutValidator.CheckPlacement(
            new CargoBoxPlacement { Hardpoint = "bay", X = 2, Y = 2, Z = 1, W = 1, D = 1, H = 1 }, Bay, placements).Reason);
    }

    [Fact]
    public void MiningEquipmentFromItsDataFile()
    {
        var equipment = new MiningEquipmentService();
        // Size 1 lasers come back in this order, three of them.
        Assert.Equal(new[] { "Arbor MH1", "Helix I", "Lancet MH1" }, equipment.GetLasersForSize(1).Select(l => l.Name));
        Assert.Equal(2, equipment.GetLasersForSize(2).Count);
        // The id is given in upper case, while the ROC mount stores it in lower case, so the
        // lookup matches either.
        Assert.Equal("Arbor MHV", equipment.GetLaser("ARBOR_MHV")!.Name);
        // The ROC has exactly one mount, and that mount is fixed to one laser.
        var roc = equipment.GetMiningShips().Single(s => s.Id == "roc").Mounts.Single();
        Assert.Equal((false, "arbor_mhv"), (roc.Swappable, roc.FixedLaserId));
        var surge = equipment.GetModules().Single(m => m.Id == "surge");
        // An active module shows its duration in seconds and its charge count. A passive one shows
        // "Permanent" and "Unlimited" instead.
        Assert.Equal(("Active", "15s", "5 charges"), (surge.TypeLabel, surge.DurationDisplay, surge.ChargesDisplay));
        var passive = equipment.GetModules().Single(m => m.Id == "rieger_c3");
        Assert.Equal(("Passive", "Permanent", "Unlimited"), (passive.TypeLabel, passive.DurationDisplay, passive.ChargesDisplay));
    }

    [Fact]
    public void ShipSearchByNameOrMaker()
    {
        var ships = new ShipDataService();
        // "cut" matches the names and "drake" matches the maker, giving the same two ships. A
        // query of only spaces gives none.
        Assert.Equal(new[] { "Cutlass Black", "Cutlass Red" }, ships.Search("cut").Select(s => s.Name));
        Assert.Equal(new[] { "Cutlass Black", "Cutlass Red" }, ships.Search("drake").Select(s => s.Name));
        Assert.Empty(ships.Search("  "));
    }
}
