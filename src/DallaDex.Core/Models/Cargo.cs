/*
 * Models for cargo hauling. A CargoContract is one job, counted in standard boxes. A route sheet
 * orders contracts into RouteStops with pickups and deliveries. An audit entry is a snapshot of a
 * contract. CargoBoxPlacement and CargoBoxSize describe single boxes laid on a bay's cell grid.
 */
using System.Text.Json.Serialization;

namespace DallaDex.Core.Models;

public class CargoContract
{
    /// <summary>
    /// Each new instance gets a fresh id. Deserializing JSON that has an id replaces it, so saved
    /// contracts keep their identity.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public string CargoType { get; set; } = "";
    public string PickupLocation { get; set; } = "";
    public string DeliveryLocation { get; set; } = "";
    public int Boxes32Scu { get; set; }
    public int Boxes16Scu { get; set; }
    public int Boxes8Scu { get; set; }
    public int Boxes4Scu { get; set; }
    public int Boxes2Scu { get; set; }
    public int Boxes1Scu { get; set; }
    /// <summary>Contracts the user bundled into one multi-leg job share this; Empty for none.</summary>
    public Guid JobGroup { get; set; }
    /// <summary>The box breakdown as the user gave it, e.g. "2×32 + 1×8".</summary>
    public string? BoxBreakdown { get; set; }

    /// <summary>
    /// Computed, not stored: 2 boxes of 32 and 1 of 8 give 2×32 + 1×8 = 72. JsonIgnore keeps it out
    /// of saved JSON.
    /// </summary>
    [JsonIgnore]
    public int TotalScu => Boxes32Scu * 32 + Boxes16Scu * 16 + Boxes8Scu * 8 + Boxes4Scu * 4 + Boxes2Scu * 2 + Boxes1Scu;

    /// <summary>
    /// For example, "Ore 72 SCU: A → B".
    /// </summary>
    [JsonIgnore]
    public string Summary => $"{CargoType} {TotalScu} SCU: {PickupLocation} → {DeliveryLocation}";
}

public class RouteStopCargo
{
    /// <summary>
    /// Links this line back to its contract, as a key into CargoRouteSheet.RoutedContracts.
    /// </summary>
    public Guid ContractId { get; set; }
    public string CargoType { get; set; } = "";
    public int Scu { get; set; }
    public string Counterpart { get; set; } = "";
    public string JobTag { get; set; } = "";
    public string? BoxBreakdown { get; set; }
}

public class RouteStop
{
    public int StopNumber { get; set; }
    public string LocationName { get; set; } = "";
    public int MaxScu { get; set; }
    /// <summary>
    /// The load on board once this stop's pickups and deliveries are done; MaxScu is the limit it
    /// is shown against.
    /// </summary>
    public int ScuOnShipAfter { get; set; }
    public List<RouteStopCargo> Pickups { get; set; } = new();
    public List<RouteStopCargo> Deliveries { get; set; } = new();

    public bool HasPickups => Pickups.Count > 0;
    public bool HasDeliveries => Deliveries.Count > 0;
    /// <summary>
    /// Sums over the lists, so a stop with no pickups gives 0.
    /// </summary>
    public int TotalPickupScu => Pickups.Sum(p => p.Scu);
    public int TotalDeliveryScu => Deliveries.Sum(d => d.Scu);
}

public class CargoRouteSheet
{
    public string ShipName { get; set; } = "";
    public int MaxScu { get; set; }
    public string StartLocation { get; set; } = "";
    public string? EndLocation { get; set; }
    public List<RouteStop> Stops { get; set; } = new();
    public int TotalScuMoved { get; set; }
    public int TotalContracts { get; set; }
    public List<string> Warnings { get; set; } = new();
    public Dictionary<Guid, CargoContract> RoutedContracts { get; set; } = new();
    /// <summary>
    /// Local time, whereas CargoAuditEntry.FromContract stamps UtcNow.
    /// </summary>
    public DateTime GeneratedAt { get; set; } = DateTime.Now;
}

public class CargoAuditEntry
{
    public DateTime RecordedAt { get; set; }
    public Guid ContractId { get; set; }
    public string CargoType { get; set; } = "";
    public string PickupLocation { get; set; } = "";
    public string DeliveryLocation { get; set; } = "";
    public int TotalScu { get; set; }

    /// <summary>
    /// Copies TotalScu as it is at this moment, so changing the contract later does not change the
    /// entry.
    /// </summary>
    public static CargoAuditEntry FromContract(CargoContract c) => new()
    {
        RecordedAt = DateTime.UtcNow,
        ContractId = c.Id,
        CargoType = c.CargoType,
        PickupLocation = c.PickupLocation,
        DeliveryLocation = c.DeliveryLocation,
        TotalScu = c.TotalScu
    };
}

/// <summary>One box in a bay: corner cell (X, Y), level Z, footprint W × D and height H in cells.</summary>
public class CargoBoxPlacement
{
    /// <summary>
    /// Placements from every bay can sit in one list; the validator compares a box only with those
    /// that have the same Hardpoint.
    /// </summary>
    public Guid ContractId { get; set; }
    public string Hardpoint { get; set; } = "";
    public int SizeScu { get; set; }
    public int X { get; set; }
    public int Y { get; set; }
    public int Z { get; set; }
    public int W { get; set; }
    public int D { get; set; }
    public int H { get; set; }
}

/// <summary>A standard cargo box: its SCU, footprint in cells and height in levels.</summary>
public class CargoBoxSize
{
    public int Scu { get; }
    public int FootprintW { get; }
    public int FootprintD { get; }
    public int Height { get; }

    /// <summary>
    /// Each standard size fills exactly its SCU in cells: W × D × height equals Scu. For example,
    /// 32 is 2 × 8 × 2.
    /// </summary>
    public CargoBoxSize(int scu, int footprintW, int footprintD, int height)
    {
        Scu = scu; FootprintW = footprintW; FootprintD = footprintD; Height = height;
    }

    /// <summary>The game's boxes of 1, 2, 4, 8, 16 and 32 SCU, smallest first.</summary>
    public static IReadOnlyList<CargoBoxSize> Standard { get; } = new[]
    {
        new CargoBoxSize(1, 1, 1, 1), new CargoBoxSize(2, 1, 2, 1), new CargoBoxSize(4, 2, 2, 1),
        new CargoBoxSize(8, 2, 2, 2), new CargoBoxSize(16, 2, 4, 2), new CargoBoxSize(32, 2, 8, 2)
    };

    /// <summary>
    /// Returns null for any value that is not a standard size, such as 3.
    /// </summary>
    public static CargoBoxSize? ForScu(int scu) => Standard.FirstOrDefault(s => s.Scu == scu);

    /// <summary>
    /// Swaps the footprint only: the 16 SCU box, 2 × 4, becomes 4 × 2 with the same height. Square
    /// footprints come back the same size as a new instance.
    /// </summary>
    public CargoBoxSize Rotated() => new(Scu, FootprintD, FootprintW, Height);
}
