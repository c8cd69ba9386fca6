using DallaDex.Core.Models;

namespace DallaDex.Core.Services;

/// <summary>
/// Generates an efficient pickup → delivery route from a set of cargo contracts,
/// respecting the selected ship's maximum SCU capacity and making sure every
/// pickup happens before its delivery.
///
/// Includes a trip-splitting step: contracts larger than the ship's max SCU
/// are split into multiple sub-contracts (trips) that each fit in one pass.
/// This lets users bundle multi-load contracts into one route.
/// </summary>
public class RouteOptimizationService
{
    private readonly LocationService _locationService;

    public RouteOptimizationService(LocationService locationService)
    {
        _locationService = locationService;
    }

    public CargoRouteSheet GenerateRoute(
        List<CargoContract> contracts,
        string startLocation,
        string endLocation,
        int maxScu,
        string shipName)
    {
        var warnings = new List<string>();

        // ── STEP 0: Resolve all location names from in-game APIs ──
        foreach (var c in contracts)
        {
            // Resolution writes back into the caller's contract objects. Names that don't resolve
            // are kept as typed.
            var resolvedPickup = _locationService.ResolveFromText(c.PickupLocation);
            if (resolvedPickup != null) c.PickupLocation = resolvedPickup.Name;

            var resolvedDelivery = _locationService.ResolveFromText(c.DeliveryLocation);
            if (resolvedDelivery != null) c.DeliveryLocation = resolvedDelivery.Name;
        }

        var resolvedStart = _locationService.ResolveFromText(startLocation);
        if (resolvedStart != null) startLocation = resolvedStart.Name;

        // The end location is optional. When it is empty, resolution and the final end stop are
        // both skipped.
        if (!string.IsNullOrEmpty(endLocation))
        {
            var resolvedEnd = _locationService.ResolveFromText(endLocation);
            if (resolvedEnd != null) endLocation = resolvedEnd.Name;
        }

        // ── STEP 1: Split oversized contracts into trips ──
        // If any contract exceeds max SCU, break it into multiple
        // sub-contracts. Each trip is a separate pickup → delivery pair.
        var workingContracts = new List<CargoContract>();
        foreach (var c in contracts)
        {
            // A contract of exactly maxScu stays whole. Only a strictly larger one is split.
            if (c.TotalScu <= maxScu)
            {
                workingContracts.Add(c);
            }
            else
            {
                // Each trip gets a new Id, so the original contract's Id never appears in the
                // stops or in RoutedContracts.
                var trips = SplitContractIntoTrips(c, maxScu);
                workingContracts.AddRange(trips);
                warnings.Add($"{c.CargoType} ({c.TotalScu} SCU) split into {trips.Count} trips of ≤{maxScu} SCU");
            }
        }

        // Job grouping: contracts share a JobGroup when the user bundled them
        // into one multi-leg trip. Tag each contract with its job label so the
        // card/grid shows what it's doing in, e.g. "[Job 1 · 2/3]".
        var jobTags = BuildJobTagLookup(workingContracts);

        // ── STEP 2: Build the route greedily ──
        var distanceCache = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        var pickedUp = new HashSet<Guid>();
        var delivered = new HashSet<Guid>();
        var currentScuByContract = new Dictionary<Guid, int>(); // cargo on ship, per contract
        int currentScu = 0;
        string currentLocation = startLocation;
        var stops = new List<RouteStop>();

        // The cache key is order-independent and case-insensitive, so Dist("B","a") and
        // Dist("A","b") share one lookup. Identical names return 0 without calling the location
        // service.
        double Dist(string a, string b)
        {
            if (a.Equals(b, StringComparison.OrdinalIgnoreCase)) return 0;
            var key = string.Compare(a, b, StringComparison.OrdinalIgnoreCase) < 0 ? $"{a}|{b}" : $"{b}|{a}";
            if (!distanceCache.TryGetValue(key, out var d))
            {
                d = _locationService.GetDistance(a, b);
                distanceCache[key] = d;
            }
            return d;
        }

        // Initial stop: pick up from start location if we have cargo there.
        var initialPickups = workingContracts.Where(c => !pickedUp.Contains(c.Id) &&
            c.PickupLocation.Equals(currentLocation, StringComparison.OrdinalIgnoreCase) && currentScu + c.TotalScu <= maxScu).ToList();

        if (initialPickups.Count > 0)
        {
            var stop = new RouteStop { StopNumber = 1, LocationName = currentLocation, MaxScu = maxScu };
            foreach (var c in initialPickups)
            {
                // Each initial pickup fits on its own, but not every one fits alongside the
                // others. Loading stops at the first overflow, and the remaining pickups are left
                // for the main loop.
                if (currentScu + c.TotalScu > maxScu) break;
                stop.Pickups.Add(new RouteStopCargo { ContractId = c.Id, CargoType = c.CargoType, Scu = c.TotalScu, Counterpart = $"to {c.DeliveryLocation}", JobTag = jobTags.GetValueOrDefault(c.Id, string.Empty), BoxBreakdown = c.BoxBreakdown });
                currentScu += c.TotalScu;
                currentScuByContract[c.Id] = c.TotalScu;
                pickedUp.Add(c.Id);
            }
            stop.ScuOnShipAfter = currentScu;
            if (stop.HasPickups) stops.Add(stop);
        }

        // Main loop — keep routing until all cargo is delivered.
        // Safety: limit iterations to prevent infinite loops from data issues.
        int maxIterations = workingContracts.Count * 8;
        int iteration = 0;
        while (delivered.Count < workingContracts.Count && iteration++ < maxIterations)
        {
            // Where can we go? Either deliver pending cargo or pick up new cargo.
            var targets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // 1) Deliver cargo already on the ship once nothing is left to load,
            //    or when the remaining pickups would not fit alongside it.
            int remainingScu = workingContracts.Where(c => !pickedUp.Contains(c.Id) && !delivered.Contains(c.Id)).Sum(c => c.TotalScu);
            // Deliveries become targets only when nothing is left to load, or when loading
            // everything would overflow. Example: maxScu 96, 40 on board, 64 still to pick up
            // gives 104 > 96, so deliveries are offered.
            if (remainingScu == 0 || currentScu + remainingScu > maxScu)
            {
                foreach (var c in workingContracts)
                {
                    if (!delivered.Contains(c.Id) && pickedUp.Contains(c.Id))
                        targets.Add(c.DeliveryLocation);
                }
            }

            // 2) Pick up cargo that still fits on the ship.
            //    (Trips carry specific box breakdowns; no per-pickup split.)
            foreach (var c in workingContracts)
            {
                if (!delivered.Contains(c.Id) && !pickedUp.Contains(c.Id) && currentScu + c.TotalScu <= maxScu)
                    targets.Add(c.PickupLocation);
            }

            // 3) If no target was found, fall back to any remaining pickup
            //    location, even if its cargo doesn't fit right now.
            if (targets.Count == 0)
            {
                // A trip holding a single box larger than maxScu never fits. Its pickup stays a
                // target here until the iteration cap, and the contract is then reported as
                // undelivered.
                foreach (var c in workingContracts)
                {
                    if (!delivered.Contains(c.Id) && !pickedUp.Contains(c.Id))
                        targets.Add(c.PickupLocation);
                }
            }

            if (targets.Count == 0) break;

            // Prefer locations where something can actually be done right now:
            // a pickup that fits in the hold or a delivery of cargo on board.
            var hasCargoOnBoard = currentScuByContract.Count > 0;
            var hasPendingPickups = workingContracts.Any(c =>
                !pickedUp.Contains(c.Id) && !delivered.Contains(c.Id));

            var preferredTargets = new List<string>();
            var otherTargets = new List<string>();

            foreach (var loc in targets)
            {
                bool isPickup = workingContracts.Any(c =>
                    !pickedUp.Contains(c.Id) && !delivered.Contains(c.Id) &&
                    c.PickupLocation.Equals(loc, StringComparison.OrdinalIgnoreCase)
                    && currentScu + c.TotalScu <= maxScu);

                var deliveryCount = workingContracts.Count(c =>
                    pickedUp.Contains(c.Id) && !delivered.Contains(c.Id) &&
                    c.DeliveryLocation.Equals(loc, StringComparison.OrdinalIgnoreCase));

                // A location with a due delivery or a pickup that fits goes in the preferred list.
                // All other targets are used only when the preferred list is empty.
                if (hasCargoOnBoard && hasPendingPickups && deliveryCount > 0)
                    preferredTargets.Add(loc);
                else if (isPickup || deliveryCount > 0)
                    preferredTargets.Add(loc);
                else
                    otherTargets.Add(loc);
            }

            var candidates = preferredTargets.Count > 0 ? preferredTargets : otherTargets;
            // ──────────────────────────────────────────────────────────────

            string nextLocation = candidates.OrderBy(loc => Dist(currentLocation, loc)).First();

            var stop = new RouteStop { StopNumber = stops.Count + 1, LocationName = nextLocation, MaxScu = maxScu };

            // Drop off cargo at this location.
            foreach (var c in workingContracts.Where(c => pickedUp.Contains(c.Id) && !delivered.Contains(c.Id) && c.DeliveryLocation.Equals(nextLocation, StringComparison.OrdinalIgnoreCase)))
            {
                stop.Deliveries.Add(new RouteStopCargo { ContractId = c.Id, CargoType = c.CargoType, Scu = c.TotalScu, Counterpart = $"from {c.PickupLocation}", JobTag = jobTags.GetValueOrDefault(c.Id, string.Empty) });
                currentScu -= c.TotalScu;
                currentScuByContract.Remove(c.Id);
                delivered.Add(c.Id);
            }

            // Load cargo from this location — whole trip or nothing. No pro-rata
            // chunks; each trip carries its declared box breakdown and must fit
            // in full, or it waits for a later pass.
            foreach (var c in workingContracts.Where(c => !pickedUp.Contains(c.Id) && c.PickupLocation.Equals(nextLocation, StringComparison.OrdinalIgnoreCase)))
            {
                // This uses continue rather than break, so a smaller trip later in the list can
                // still load after a larger one is skipped.
                if (currentScu + c.TotalScu > maxScu) continue;
                stop.Pickups.Add(new RouteStopCargo { ContractId = c.Id, CargoType = c.CargoType, Scu = c.TotalScu, Counterpart = $"to {c.DeliveryLocation}", JobTag = jobTags.GetValueOrDefault(c.Id, string.Empty), BoxBreakdown = c.BoxBreakdown });
                currentScu += c.TotalScu;
                currentScuByContract[c.Id] = c.TotalScu;
                pickedUp.Add(c.Id);
            }

            stop.ScuOnShipAfter = currentScu;
            // A stop where nothing happened is not recorded, but the ship is still treated as
            // having moved there.
            if (stop.HasPickups || stop.HasDeliveries) stops.Add(stop);
            currentLocation = nextLocation;
        }

        // If we hit the iteration limit, we still have undelivered cargo.
        var undelivered = workingContracts.Where(c => !delivered.Contains(c.Id)).ToList();
        if (undelivered.Count > 0)
        {
            foreach (var c in undelivered)
                warnings.Add($"Could not route {c.CargoType} ({c.TotalScu} SCU) — not enough ship capacity");
        }

        // Order matters here. Moving pickups can leave stops empty, so empty stops are removed
        // next. ScuOnShipAfter is then stale and must be rebuilt last.
        DeferLatePickups(stops);
        RemoveEmptyStops(stops);
        RecomputeScuOnShip(stops);

        // If starting location has no explicit stop before first action, add one.
        if (stops.Count > 0 && !stops[0].LocationName.Equals(startLocation, StringComparison.OrdinalIgnoreCase))
        {
            stops.Insert(0, new RouteStop
            {
                StopNumber = 1,
                LocationName = startLocation,
                ScuOnShipAfter = 0,
                MaxScu = maxScu,
            });
            // Renumber
            for (int idx = 1; idx < stops.Count; idx++) stops[idx].StopNumber = idx + 1;
        }

        // End location: if set and different from where we ended, add a final stop.
        if (!string.IsNullOrEmpty(endLocation) && !endLocation.Equals(currentLocation, StringComparison.OrdinalIgnoreCase))
        {
            stops.Add(new RouteStop
            {
                StopNumber = stops.Count + 1,
                LocationName = endLocation,
                ScuOnShipAfter = currentScu,
                MaxScu = maxScu,
            });
        }

        // Re-number after moves.
        for (int idx = 0; idx < stops.Count; idx++) stops[idx].StopNumber = idx + 1;

        // The inserted start stop (0) and the end stop take part in this maximum.
        int peak = stops.Count > 0 ? stops.Max(s => s.ScuOnShipAfter) : 0;
        if (peak > maxScu)
            warnings.Add($"Peak cargo on ship ({peak} SCU) exceeds capacity ({maxScu} SCU) — some cargo may not fit");

        return new CargoRouteSheet
        {
            ShipName = shipName,
            MaxScu = maxScu,
            StartLocation = startLocation,
            EndLocation = endLocation,
            Stops = stops,
            TotalScuMoved = workingContracts.Sum(c => c.TotalScu),
            TotalContracts = workingContracts.Count,
            Warnings = warnings,
            RoutedContracts = workingContracts.ToDictionary(c => c.Id, c => c),
        };
    }

    /// <summary>
    /// Break a contract's boxes into trips that each fit within the ship's max SCU,
    /// packing the largest boxes first and starting a new trip when the next box
    /// would not fit.
    /// </summary>
    private static List<CargoContract> SplitContractIntoTrips(CargoContract contract, int maxScu)
    {
        // Expand into a flat list of box sizes, e.g. [32,32,16,8,4,4,2,2,1,1,1,1,1,1,1,1,1,1]
        var allBoxes = new List<int>();
        // Box sizes come only from the per-size counts. TotalScu is not used here, so a contract
        // with no boxes yields no trips.
        for (int i = 0; i < contract.Boxes32Scu; i++) allBoxes.Add(32);
        for (int i = 0; i < contract.Boxes16Scu; i++) allBoxes.Add(16);
        for (int i = 0; i < contract.Boxes8Scu; i++) allBoxes.Add(8);
        for (int i = 0; i < contract.Boxes4Scu; i++) allBoxes.Add(4);
        for (int i = 0; i < contract.Boxes2Scu; i++) allBoxes.Add(2);
        for (int i = 0; i < contract.Boxes1Scu; i++) allBoxes.Add(1);

        // Sort largest to smallest for efficient packing
        allBoxes.Sort((a, b) => b.CompareTo(a));

        // Greedy bin packing: fill a trip to its cap before starting another.
        var tripContracts = new List<CargoContract>();
        var currentTrip = new List<int>();
        int currentScu = 0;
        int tripNum = 1;

        foreach (var box in allBoxes)
        {
            // The Count guard keeps an empty trip from being emitted when a single box exceeds
            // maxScu; that box becomes its own trip. Example: boxes [32,32,16,8] with maxScu 48
            // give trips 32 | 32+16 | 8. An earlier trip is never backfilled.
            if (currentScu + box > maxScu && currentTrip.Count > 0)
            {
                tripContracts.Add(BuildTripContract(contract, currentTrip, tripNum++));
                currentTrip = new List<int>();
                currentScu = 0;
            }
            currentTrip.Add(box);
            currentScu += box;
        }

        // This emits the last partly filled trip.
        if (currentTrip.Count > 0)
            tripContracts.Add(BuildTripContract(contract, currentTrip, tripNum));

        return tripContracts;
    }

    // ── POST-PROCESSING ─────────────────────────────────────────────────

    /// <summary>
    /// Move each pickup to the latest stop at the same location that still
    /// comes before its delivery, so cargo is loaded as late as possible.
    /// </summary>
    internal static void DeferLatePickups(List<RouteStop> stops)
    {
        // Collect all pickups with their original stop index
        var allPickups = new List<(int stopIdx, RouteStopCargo cargo)>();
        // Pickups are collected first because the loop below moves items between stops' Pickups
        // lists. Stop indices stay those of the original layout.
        for (int i = 0; i < stops.Count; i++)
        {
            foreach (var p in stops[i].Pickups)
                allPickups.Add((i, p));
        }

        // Find pickups that happen before their contract's delivery
        foreach (var (sIdx, cargo) in allPickups)
        {
            // Find the stop where this contract is delivered
            int deliveryStopIdx = -1;
            // The search only starts after the pickup stop, because a delivery earlier in the
            // route can't belong to this pickup.
            for (int i = sIdx + 1; i < stops.Count; i++)
            {
                if (stops[i].Deliveries.Any(d => d.ContractId == cargo.ContractId))
                {
                    deliveryStopIdx = i;
                    break;
                }
            }

            // If the delivery comes later in the route, look for a later visit
            // to the same pickup location before that delivery.
            if (deliveryStopIdx >= 0)
            {
                // Move to the last stop between pickup and delivery
                // that has the same location as the current pickup stop
                string pickupLocation = stops[sIdx].LocationName;
                int moveTo = sIdx;
                // The search stops strictly before the delivery stop, so a moved pickup always
                // stays ahead of its delivery.
                for (int i = sIdx + 1; i < deliveryStopIdx; i++)
                {
                    if (stops[i].LocationName.Equals(pickupLocation, StringComparison.OrdinalIgnoreCase))
                        moveTo = i;
                }

                if (moveTo != sIdx)
                {
                    stops[sIdx].Pickups.Remove(cargo);
                    stops[moveTo].Pickups.Add(cargo);
                }
            }
        }
    }

    /// <summary>Remove stops that have neither pickups nor deliveries.</summary>
    internal static void RemoveEmptyStops(List<RouteStop> stops)
    {
        // This runs after pickups are moved, since moving can strip a stop of its only cargo.
        stops.RemoveAll(s => !s.HasPickups && !s.HasDeliveries);
    }

    /// <summary>Recompute ScuOnShipAfter for each stop based on current pickups/deliveries.</summary>
    internal static void RecomputeScuOnShip(List<RouteStop> stops)
    {
        // Deliveries are subtracted before pickups are added, matching the order used when the
        // route is built.
        int scu = 0;
        foreach (var stop in stops)
        {
            foreach (var d in stop.Deliveries) scu -= d.Scu;
            foreach (var p in stop.Pickups) scu += p.Scu;
            stop.ScuOnShipAfter = scu;
        }
    }

    private static Dictionary<Guid, string> BuildJobTagLookup(List<CargoContract> contracts)
    {
        // Contracts with an empty JobGroup get no entry. Callers read tags with GetValueOrDefault
        // and fall back to an empty string.
        var tags = new Dictionary<Guid, string>();
        var jobs = contracts
            .Where(c => c.JobGroup != Guid.Empty)
            .GroupBy(c => c.JobGroup)
            .ToList();

        // Job numbers follow the order in which each group first appears among the working
        // contracts. Example: the second of three members is tagged "[Job 1 · 2/3]", and a lone
        // member is tagged "[Job 1]".
        for (int j = 0; j < jobs.Count; j++)
        {
            var members = jobs[j].ToList();
            for (int m = 0; m < members.Count; m++)
                tags[members[m].Id] = members.Count > 1 ? $"[Job {j + 1} · {m + 1}/{members.Count}]" : $"[Job {j + 1}]";
        }

        return tags;
    }

    /// <summary>
    /// Create a trip sub-contract for one box pass of a split contract.
    /// Keeps the same pickup/delivery but carries only the boxes for this pass.
    /// </summary>
    private static CargoContract BuildTripContract(CargoContract original, List<int> boxes, int tripNum)
    {
        // Trip numbering starts at 1, and every trip is labelled, including the first.
        string suffix = $" (trip {tripNum})";
        // Trips keep the original's JobGroup, so each is tagged as a leg of its job. BoxBreakdown
        // describes all the original's boxes, so trips don't carry it.
        return new CargoContract
        {
            Id = Guid.NewGuid(),
            CargoType = original.CargoType + suffix,
            PickupLocation = original.PickupLocation,
            DeliveryLocation = original.DeliveryLocation,
            JobGroup = original.JobGroup,
            Boxes32Scu = boxes.Count(b => b == 32),
            Boxes16Scu = boxes.Count(b => b == 16),
            Boxes8Scu = boxes.Count(b => b == 8),
            Boxes4Scu = boxes.Count(b => b == 4),
            Boxes2Scu = boxes.Count(b => b == 2),
            Boxes1Scu = boxes.Count(b => b == 1),
        };
    }
}
