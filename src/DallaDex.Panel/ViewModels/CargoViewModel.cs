using System.Collections.ObjectModel;
using DallaDex.Core.Models;
using DallaDex.Core.Services;

namespace DallaDex.Panel.ViewModels;

/// <summary>
/// One step of walking a route: travelling to a stop, delivering there, or loading there.
/// </summary>
public class RouteSubStep
{
    public RouteStop Stop { get; set; } = new();
    public int RouteStopIndex { get; set; }
    public bool IsTravelPhase { get; set; }
    public bool IsUnloadPhase { get; set; }
    public List<RouteStopCargo> Actions { get; set; } = new();
}

/// <summary>
/// The cargo contracts, the route made for the chosen ship, and the walk through that route in
/// sub-steps (travel, then deliver, then load, skipping empty ones), with the boxes placed in the
/// ship's bays.
/// </summary>
public class CargoViewModel
{
    private static readonly string[] Palette =
        { "#00A6C2", "#F59E0B", "#4ADE80", "#F472B6", "#A78BFA", "#FB923C", "#38BDF8", "#FACC15" };

    private readonly RouteOptimizationService _routeService;
    private readonly CargoGridDataService _gridService;
    private List<RouteSubStep> _subSteps = new();
    private int _currentStopIndex;

    public ObservableCollection<CargoContract> Contracts { get; } = new();
    public CargoGridDefinition? GridShip { get; private set; }
    public CargoRouteSheet? RouteSheet { get; private set; }
    /// <summary>Every box of the route, each where it is loaded; the grid shows those on board.</summary>
    public List<CargoBoxPlacement> Placements { get; private set; } = new();
    public IReadOnlyList<RouteSubStep> SubSteps => _subSteps;
    public bool IsRouteCompleted { get; private set; }

    public event Action? GridStateChanged;

    public CargoViewModel(RouteOptimizationService routeService, CargoGridDataService gridService)
    {
        _routeService = routeService;
        _gridService = gridService;
    }

    /// <summary>
    /// Routes the contracts for the ship from the first pickup, and places their boxes; saved
    /// placements for this ship are kept when they hold the same contracts.
    /// </summary>
    public void PlanRoute(string shipKey, IEnumerable<CargoContract> contracts)
    {
        GridShip = _gridService.GetShip(shipKey);
        Contracts.Clear();
        foreach (var c in contracts) Contracts.Add(c);
        RouteSheet = Contracts.Count == 0 || GridShip == null ? null
            : _routeService.GenerateRoute(Contracts.ToList(), Contracts[0].PickupLocation, "", GridShip.TotalScu, GridShip.DisplayName);
        BuildSubSteps();

        var saved = SessionPersistenceService.LoadCargoPlacements(shipKey);
        var routed = RouteSheet?.RoutedContracts.Keys.ToHashSet() ?? new HashSet<Guid>();
        if (saved != null && saved.Count > 0 && saved.All(p => routed.Contains(p.ContractId)))
            Placements = saved;
        else
        {
            Placements = PlaceBoxes();
            SessionPersistenceService.SaveCargoPlacements(shipKey, Placements);
        }
        _currentStopIndex = 0;
        IsRouteCompleted = false;
        GridStateChanged?.Invoke();
    }

    public int CurrentStopIndex
    {
        get => _currentStopIndex;
        set
        {
            if (value < 0 || value >= _subSteps.Count) return;
            _currentStopIndex = value;
            IsRouteCompleted = false;
            GridStateChanged?.Invoke();
        }
    }

    public RouteSubStep? CurrentSubStep => IsRouteCompleted || _subSteps.Count == 0 ? null : _subSteps[_currentStopIndex];

    public bool CanGoPrevious => IsRouteCompleted || _currentStopIndex > 0;
    public bool CanGoNext => !IsRouteCompleted && _subSteps.Count > 0;

    public string StopPositionDisplay => IsRouteCompleted ? "DONE"
        : _subSteps.Count == 0 ? "0 / 0" : $"{_currentStopIndex + 1} / {_subSteps.Count}";

    /// <summary>The first sub-step of a route stop (its travel, or its first action).</summary>
    public int FindSubStepForRouteStop(int routeStopIndex)
    {
        int i = _subSteps.FindIndex(s => s.RouteStopIndex >= routeStopIndex);
        return i >= 0 ? i : Math.Max(0, _subSteps.Count - 1);
    }

    public void PreviousStop()
    {
        if (IsRouteCompleted) IsRouteCompleted = false;
        else if (_currentStopIndex > 0) _currentStopIndex--;
        else return;
        GridStateChanged?.Invoke();
    }

    public void NextStop()
    {
        if (!CanGoNext) return;
        if (_currentStopIndex < _subSteps.Count - 1) _currentStopIndex++;
        else IsRouteCompleted = true;
        GridStateChanged?.Invoke();
    }

    /// <summary>Ends the route: the contracts, the route, its placements and the saved session are cleared.</summary>
    public void CompleteAndClearRoute()
    {
        Contracts.Clear();
        SessionPersistenceService.ClearCargoContracts();
        if (GridShip != null) SessionPersistenceService.ClearCargoPlacements(GridShip.ShipKey);
        RouteSheet = null;
        Placements = new List<CargoBoxPlacement>();
        _subSteps = new List<RouteSubStep>();
        _currentStopIndex = 0;
        IsRouteCompleted = false;
        GridStateChanged?.Invoke();
    }

    public string GetContractColorHex(Guid contractId)
    {
        var ids = RouteSheet?.RoutedContracts.Keys.ToList() ?? Contracts.Select(c => c.Id).ToList();
        int i = ids.IndexOf(contractId);
        return i >= 0 ? Palette[i % Palette.Length] : Palette[0];
    }

    public string BuildJobTag(Guid contractId)
        => RouteSheet?.Stops.SelectMany(s => s.Pickups.Concat(s.Deliveries))
            .FirstOrDefault(c => c.ContractId == contractId && c.JobTag.Length > 0)?.JobTag ?? "";

    /// <summary>The contracts acted on in the current sub-step.</summary>
    public HashSet<Guid> GetHighlightedContractIds()
        => CurrentSubStep?.Actions.Select(a => a.ContractId).ToHashSet() ?? new HashSet<Guid>();

    public HashSet<Guid> GetLoadContractIds()
        => CurrentSubStep is { IsTravelPhase: false, IsUnloadPhase: false } s ? s.Actions.Select(a => a.ContractId).ToHashSet() : new HashSet<Guid>();

    public HashSet<Guid> GetDeliverContractIds()
        => CurrentSubStep is { IsUnloadPhase: true } s ? s.Actions.Select(a => a.ContractId).ToHashSet() : new HashSet<Guid>();

    /// <summary>
    /// Contracts on the ship at the current sub-step: those being delivered are still aboard,
    /// those being loaded already are.
    /// </summary>
    public HashSet<Guid> GetContractsOnShipAtCurrentStop()
    {
        var onShip = new HashSet<Guid>();
        int last = IsRouteCompleted ? _subSteps.Count : _currentStopIndex + 1;
        for (int i = 0; i < last && i < _subSteps.Count; i++)
        {
            var step = _subSteps[i];
            if (step.IsTravelPhase) continue;
            if (!step.IsUnloadPhase) onShip.UnionWith(step.Actions.Select(a => a.ContractId));
            else if (i < _currentStopIndex || IsRouteCompleted) onShip.ExceptWith(step.Actions.Select(a => a.ContractId));
        }
        return onShip;
    }

    private void BuildSubSteps()
    {
        _subSteps = new List<RouteSubStep>();
        if (RouteSheet == null) return;
        for (int i = 0; i < RouteSheet.Stops.Count; i++)
        {
            var stop = RouteSheet.Stops[i];
            // The route starts at its first stop, so there is nothing to travel to there.
            if (i > 0) _subSteps.Add(new RouteSubStep { Stop = stop, RouteStopIndex = i, IsTravelPhase = true });
            if (stop.HasDeliveries) _subSteps.Add(new RouteSubStep { Stop = stop, RouteStopIndex = i, IsUnloadPhase = true, Actions = stop.Deliveries });
            if (stop.HasPickups) _subSteps.Add(new RouteSubStep { Stop = stop, RouteStopIndex = i, Actions = stop.Pickups });
        }
    }

    /// <summary>
    /// Walks the route, freeing the boxes of delivered contracts and placing each loaded
    /// contract's boxes, largest first, where the loader would stack them.
    /// </summary>
    private List<CargoBoxPlacement> PlaceBoxes()
    {
        var all = new List<CargoBoxPlacement>();
        if (RouteSheet == null || GridShip == null) return all;
        var aboard = new List<CargoBoxPlacement>();
        foreach (var stop in RouteSheet.Stops)
        {
            var delivered = stop.Deliveries.Select(d => d.ContractId).ToHashSet();
            aboard.RemoveAll(p => delivered.Contains(p.ContractId));
            foreach (var pickup in stop.Pickups)
            {
                if (!RouteSheet.RoutedContracts.TryGetValue(pickup.ContractId, out var contract)) continue;
                foreach (var scu in BoxSizes(contract))
                {
                    var box = PlaceBox(CargoBoxSize.ForScu(scu)!, contract.Id, aboard);
                    if (box == null) continue;
                    aboard.Add(box);
                    all.Add(box);
                }
            }
        }
        return all;
    }

    private CargoBoxPlacement? PlaceBox(CargoBoxSize size, Guid contractId, List<CargoBoxPlacement> aboard)
    {
        foreach (var bay in GridShip!.Bays)
            foreach (var s in new[] { size, size.Rotated() })
                for (int y = 0; y < bay.Slots.Y; y++)
                    for (int x = 0; x < bay.Slots.X; x++)
                        if (CargoLoadoutValidator.TryAutoStackBox(s, x, y, contractId, bay.Hardpoint, bay, aboard) is { } box)
                            return box;
        return null;
    }

    private static IEnumerable<int> BoxSizes(CargoContract c)
        => Enumerable.Repeat(32, c.Boxes32Scu).Concat(Enumerable.Repeat(16, c.Boxes16Scu)).Concat(Enumerable.Repeat(8, c.Boxes8Scu))
            .Concat(Enumerable.Repeat(4, c.Boxes4Scu)).Concat(Enumerable.Repeat(2, c.Boxes2Scu)).Concat(Enumerable.Repeat(1, c.Boxes1Scu));
}
