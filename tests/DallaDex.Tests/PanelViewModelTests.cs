/*
 * Drives the panel view models without any UI. Covers route sheet stepping and reordering, a cargo
 * walk-through of a planned route, laser mounts and the mining shopping list. Also runs the asset
 * manager against a local backend server and restores and edits trade routes. Several tests go
 * through SessionPersistenceService, so what one view model saves is read back by another. Each
 * such test clears what it saved.
 */
using DallaDex.Core.Models;
using DallaDex.Core.Services;
using DallaDex.Panel.ViewModels;
using Xunit;

namespace DallaDex.Tests;

public class PanelViewModelTests
{
    /// <summary>
    /// Each cargo gets a fresh contract id, so no two stops share a contract.
    /// </summary>
    private static RouteStopCargo Cargo(int scu) => new() { ContractId = Guid.NewGuid(), Scu = scu };

    [Fact]
    public void RouteSheetNavigationAndReorder()
    {
        var stops = new List<RouteStop>
        {
            new() { LocationName = "A", Pickups = { Cargo(20) } },
            new() { LocationName = "B", Pickups = { Cargo(10) } },
            new() { LocationName = "C", Deliveries = { Cargo(30) } },
        };
        var vm = new RouteSheetViewModel(new CargoRouteSheet { ShipName = "Ship", Stops = stops });
        var changes = new List<int>();
        vm.StopIndexChanged += changes.Add;

        // Three steps over three stops: the first two report indices 1 and 2. The third moves past
        // the end, which raises no index event and leaves CurrentStop null.
        for (int i = 0; i < 3; i++) vm.NextStopCommand.Execute(null);
        Assert.Equal(new[] { 1, 2 }, changes);
        Assert.True(vm.IsRouteCompleted);
        Assert.Equal("DONE", vm.StopPositionDisplay);
        Assert.Null(vm.CurrentStop);
        // Stepping back from completion returns to the last stop.
        vm.PreviousStopCommand.Execute(null);
        Assert.Equal(("3 / 3", "C"), (vm.StopPositionDisplay, vm.CurrentStop!.LocationName));

        var notified = new List<string?>();
        vm.PropertyChanged += (_, e) => notified.Add(e.PropertyName);
        // Moving C up swaps it with B. The current index stays at 2, which now holds B, with C
        // before it, and both properties are re-announced.
        vm.MoveStopUpCommand.Execute(stops[2]);
        Assert.Equal(new[] { "A", "C", "B" }, vm.Stops.Select(s => s.LocationName));
        // The stop now at the current index is shown, with its new neighbour.
        Assert.Equal(("B", "C"), (vm.CurrentStop!.LocationName, vm.PreviousStopLocationName));
        Assert.Contains(nameof(vm.CurrentStop), notified);
        Assert.Contains(nameof(vm.PreviousStopLocationName), notified);
        Assert.Equal(new[] { 1, 2, 3 }, vm.Stops.Select(s => s.StopNumber));
        // Loads are recomputed in the new order. A picks up 20. C then delivers 30, which leaves 0
        // rather than -10. B then adds 10.
        Assert.Equal(new[] { 20, 0, 10 }, vm.Stops.Select(s => s.ScuOnShipAfter));
        // A stop that is already last stays where it is.
        vm.MoveStopDownCommand.Execute(vm.Stops[2]);     // already last: nothing moves
        Assert.Equal("B", vm.Stops[2].LocationName);
    }

    [Fact]
    public void CargoWalkThroughARoute()
    {
        var food = new CargoContract { CargoType = "Food", PickupLocation = "Lorville", DeliveryLocation = "Orison", Boxes8Scu = 2 };
        var meds = new CargoContract { CargoType = "Meds", PickupLocation = "Everus Harbor", DeliveryLocation = "Orison", Boxes4Scu = 1 };
        // The contracts are saved and loaded back, so PlanRoute gets persisted copies that keep
        // the original ids checked below.
        SessionPersistenceService.SaveCargoContracts(new[] { food, meds });
        var grids = new CargoGridDataService();
        var vm = new CargoViewModel(new RouteOptimizationService(new LocationService()), grids);
        int changes = 0;
        vm.GridStateChanged += () => changes++;
        // With two pickups and one delivery stop, planning yields five sub-steps, with a travel
        // phase between each pair of stops.
        vm.PlanRoute("cutlass_black", SessionPersistenceService.LoadCargoContracts()!);

        // Load at Lorville, travel, load at Everus Harbor, travel, deliver at Orison.
        Assert.Equal(new[] { "L", "T", "L", "T", "D" }, vm.SubSteps.Select(s => s.IsTravelPhase ? "T" : s.IsUnloadPhase ? "D" : "L"));
        // At the first sub-step only Food loads and is on board.
        Assert.Equal(new[] { food.Id }, vm.GetLoadContractIds());
        Assert.Equal(new[] { food.Id }, vm.GetContractsOnShipAtCurrentStop());
        // Food's two 8 SCU boxes and Meds' 4 SCU box are all placed when the route is planned. The
        // placements saved for the ship equal the ones in memory.
        Assert.Equal(new[] { 8, 8, 4 }, vm.Placements.Select(p => p.SizeScu));
        Assert.Equal(vm.Placements, SessionPersistenceService.LoadCargoPlacements("cutlass_black")!, new PlacementComparer());

        vm.NextStop();
        Assert.Equal("Travel", vm.CurrentSubStep!.IsTravelPhase ? "Travel" : "");
        // A travel sub-step highlights no contracts.
        Assert.Empty(vm.GetHighlightedContractIds());
        vm.NextStop();
        Assert.Equal(new[] { meds.Id }, vm.GetLoadContractIds());
        Assert.Equal(2, vm.GetContractsOnShipAtCurrentStop().Count);
        // Route stop 2, Orison, maps to sub-step 3: the travel step just before its delivery step
        // at index 4.
        vm.CurrentStopIndex = vm.FindSubStepForRouteStop(2);
        Assert.Equal(3, vm.CurrentStopIndex);
        vm.NextStop();
        Assert.Equal(new HashSet<Guid> { food.Id, meds.Id }, vm.GetDeliverContractIds());
        Assert.Equal(2, vm.GetContractsOnShipAtCurrentStop().Count);
        // The delivery step is the fifth and last.
        Assert.Equal("5 / 5", vm.StopPositionDisplay);

        vm.NextStop();
        Assert.True(vm.IsRouteCompleted);
        // One step past the last completes the route, disables Next and leaves nothing on board.
        Assert.Equal(("DONE", false), (vm.StopPositionDisplay, vm.CanGoNext));
        Assert.Empty(vm.GetContractsOnShipAtCurrentStop());
        vm.PreviousStop();
        Assert.False(vm.IsRouteCompleted);
        // Each contract gets its own colour.
        Assert.NotEqual(vm.GetContractColorHex(food.Id), vm.GetContractColorHex(meds.Id));

        vm.CompleteAndClearRoute();
        Assert.Empty(vm.Contracts);
        Assert.Null(vm.RouteSheet);
        Assert.Null(SessionPersistenceService.LoadCargoContracts());
        Assert.Null(SessionPersistenceService.LoadCargoPlacements("cutlass_black"));
        // The count of 8 matches the eight calls after subscribing that plan, step or clear the
        // route.
        Assert.Equal(8, changes);
    }

    /// <summary>
    /// Compares placements by contract, hardpoint, position and size. Hashing on X alone stays
    /// consistent with that, since equal placements share X.
    /// </summary>
    private sealed class PlacementComparer : IEqualityComparer<CargoBoxPlacement>
    {
        public bool Equals(CargoBoxPlacement? a, CargoBoxPlacement? b)
            => (a!.ContractId, a.Hardpoint, a.X, a.Y, a.Z, a.SizeScu) == (b!.ContractId, b.Hardpoint, b.X, b.Y, b.Z, b.SizeScu);
        public int GetHashCode(CargoBoxPlacement p) => p.X;
    }

    [Fact]
    public void LaserMounts()
    {
        var equipment = new MiningEquipmentService();
        var ships = equipment.GetMiningShips();
        // A fixed mount starts with its laser chosen, offers only that laser and can't be cleared.
        var fixedMount = new LaserMountViewModel(ships.Single(s => s.Id == "roc").Mounts[0], equipment);
        Assert.Equal("Arbor MHV", fixedMount.SelectedLaser!.Name);
        Assert.Single(fixedMount.AvailableLasers);
        Assert.False(fixedMount.ClearLaserCommand.CanExecute(null));

        var mount = new LaserMountViewModel(ships.Single(s => s.Id == "prospector").Mounts[0], equipment);
        Assert.Equal(3, mount.AvailableLasers.Count);
        // With no laser chosen, Clear is disabled.
        Assert.False(mount.ClearLaserCommand.CanExecute(null));
        mount.SelectedLaser = equipment.GetLaser("helix_i");
        Assert.Equal(new[] { "Slot 1", "Slot 2" }, mount.ModuleSlots.Select(s => s.Label));
        mount.ModuleSlots[0].SelectedModule = equipment.GetModules()[0];
        // Ids come back per slot, with null for an empty slot. The first module in the catalog is
        // surge.
        Assert.Equal(new[] { "surge", null }, mount.GetSelectedModuleIds());
        Assert.True(mount.ClearLaserCommand.CanExecute(null));
        mount.ClearLaserCommand.Execute(null);
        // Clearing the laser removes its module slots.
        Assert.Empty(mount.ModuleSlots);
    }

    [Fact]
    public void ShoppingListFollowsChoicesAndOwnership()
    {
        var equipment = new MiningEquipmentService();
        var vm = new MiningLoadoutViewModel(equipment.GetMiningShips().Single(s => s.Id == "mole"), equipment);
        Assert.Equal(3, vm.Mounts.Count);
        // The MOLE has three mounts. Nothing chosen means nothing to buy.
        Assert.Empty(vm.ShoppingList);

        vm.Mounts[0].SelectedLaser = equipment.GetLaser("helix_ii");
        vm.Mounts[0].ModuleSlots[1].SelectedModule = equipment.GetModules().Single(m => m.Id == "brandt");
        vm.Mounts[2].SelectedLaser = equipment.GetLaser("arbor_mh2");
        // Items are listed mount by mount, each laser followed by its modules.
        Assert.Equal(new[] { "Helix II", "Brandt", "Arbor MH2" }, vm.ShoppingList.Select(i => i.Name));

        vm.Mounts[0].IsLaserOwned = true;
        // Owning the mount's laser and marking the module owned removes both from the list.
        vm.MarkOwned(vm.ShoppingList.Single(i => i.Name == "Brandt"));
        Assert.Equal(new[] { "Arbor MH2" }, vm.ShoppingList.Select(i => i.Name));

        vm.Mounts[0].SelectedLaser = equipment.GetLaser("arbor_mh2");   // a new choice is not owned
        // The two mounts now carry the same laser, and it is listed once per mount, not merged.
        Assert.Equal(new[] { "Arbor MH2", "Arbor MH2" }, vm.ShoppingList.Select(i => i.Name));

        var roc = new MiningLoadoutViewModel(equipment.GetMiningShips().Single(s => s.Id == "roc"), equipment);
        // The ROC's only mount is fixed, so there is nothing to buy.
        Assert.Empty(roc.ShoppingList);
    }

    [Fact]
    public async Task AssetManagerSuggestsSelectsAddsAndDeletesOnConfirm()
    {
        // Starts the backend on a free loopback port and logs in before the API client is used.
        using var server = TestEnv.StartServer();
        var config = TestEnv.Config(server);
        using var auth = new AuthService(config);
        await auth.LoginAsync("pilot@example.com", "correct-horse");
        var vm = new AssetManagerViewModel(new ConvexApiClient(config, auth), new LocationService(), new ShipDataService());
        await vm.LoadAssetsAsync();
        // The seeded account holds one asset.
        Assert.Equal("Cutlass Black", Assert.Single(vm.Assets).ItemName);

        vm.ItemName = "cut";
        Assert.Equal(2, vm.FilteredShipNames.Count);
        vm.SelectShipEntry(vm.FilteredShipNames[1]);
        Assert.Equal("Cutlass Red", vm.ItemName);
        // Picking a suggestion fills the name and empties the suggestions.
        Assert.Empty(vm.FilteredShipNames);

        vm.LocationText = "lor";
        Assert.Equal("Lorville", Assert.Single(vm.FilteredLocations).Name);
        vm.SelectLocation(vm.FilteredLocations[0]);
        Assert.Equal("Lorville", vm.LocationText);
        Assert.Empty(vm.FilteredLocations);
        vm.SubLocationText = "business";
        // The sub-location list is filtered by a word from inside the name.
        vm.SelectSubLocation(Assert.Single(vm.FilteredSubLocations));
        Assert.Equal("Central Business District", vm.SubLocationText);

        vm.Quantity = "2";
        await vm.AddAssetAsync();
        Assert.Equal(2, vm.Assets.Count);
        vm.SearchText = "red";
        // SearchText narrows the visible assets. ToString formats them as name ×quantity @
        // location / sub-location.
        Assert.Equal("Cutlass Red ×2 @ Lorville / Central Business District", Assert.Single(vm.VisibleAssets).ToString());

        var added = vm.Assets[1];
        // ConfirmDelete receives the item name. A false answer keeps the asset, and true deletes
        // it.
        vm.ConfirmDelete = _ => false;
        await vm.DeleteAssetAsync(added);
        Assert.Equal(2, vm.Assets.Count);
        string? asked = null;
        vm.ConfirmDelete = name => { asked = name; return true; };
        await vm.DeleteAssetAsync(added);
        Assert.Equal("Cutlass Red", asked);
        Assert.Single(vm.Assets);
        await auth.LogoutAsync();
    }

    [Fact]
    public void TradeRoutesAreRestored()
    {
        SessionPersistenceService.SaveTradeRoutes(new[] { new TradeRouteEntry { CommodityName = "Agricium", BuyTerminal = "A", SellTerminal = "B" } });
        var vm = new TradeViewModel();
        // The constructor restores the saved routes, and EditingRouteIndex starts at -1.
        Assert.Equal("Agricium", Assert.Single(vm.ActiveRoutes).CommodityName);
        Assert.Equal(-1, vm.EditingRouteIndex);
        bool toggled = false;
        vm.ToggleViewRequested += () => toggled = true;
        // RequestToggleView raises ToggleViewRequested.
        vm.RequestToggleView();
        Assert.True(toggled);
        SessionPersistenceService.ClearTradeRoutes();
    }

    [Fact]
    public void TradeOverlayEditsTheSelectedRoute()
    {
        SessionPersistenceService.SaveTradeRoutes(new[] { new TradeRouteEntry { CommodityName = "Agricium" }, new TradeRouteEntry { CommodityName = "Laranite", Amount = 10 } });
        // Setting the index fills AmountText from route 1's Amount of 10.
        var vm = new TradeViewModel { EditingRouteIndex = 1 };
        Assert.Equal("10", vm.AmountText);
        int replaced = 0;
        vm.ActiveRoutes.CollectionChanged += (_, e) => replaced += e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Replace ? 1 : 0;
        // Only "32", "12,5" (read as 12.5) and "20.25" parse, giving the three Replace events.
        // "1.2.3" and the empty texts leave their values unchanged.
        vm.AmountText = "32";
        vm.BuyPriceText = "12,5";
        vm.SellPriceText = "20.25";
        vm.BuyPriceText = "1.2.3";
        vm.SellPriceText = "";
        vm.AmountText = "";

        // A new view model reads the routes back, so each parsed edit was saved. Route 0 stays
        // untouched.
        var routes = new TradeViewModel().ActiveRoutes;
        Assert.Equal((0, 0.0), (routes[0].Amount, routes[0].BuyPrice));
        Assert.Equal((32, 12.5, 20.25), (routes[1].Amount, routes[1].BuyPrice, routes[1].SellPrice));
        Assert.Equal(3, replaced);   // each parsed edit redraws the route's row
        SessionPersistenceService.ClearTradeRoutes();
    }
}
