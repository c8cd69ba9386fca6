using DallaDex.Core.Models;

namespace DallaDex.Core.Services;

/// <summary>
/// Rules for boxes in a cargo bay: a box lies inside the bay's footprint and height, overlaps no
/// other box, and rests on the floor or on the tops of boxes under every one of its cells.
/// </summary>
public static class CargoLoadoutValidator
{
    public static PlacementResult CheckPlacement(CargoBoxPlacement box, CargoBayDefinition bay, IEnumerable<CargoBoxPlacement> placements)
    {
        if (box.X < 0 || box.Y < 0 || box.X + box.W > bay.Slots.X || box.Y + box.D > bay.Slots.Y)
            return PlacementResult.Denied("Box overhangs the bay.");
        if (box.Z < 0 || box.Z + box.H > bay.Slots.Z)
            return PlacementResult.Denied("Box is taller than the bay.");

        var others = placements.Where(p => p.Hardpoint == box.Hardpoint).ToList();
        if (others.Any(p => Overlaps(p, box) && p.Z < box.Z + box.H && box.Z < p.Z + p.H))
            return PlacementResult.Denied("Box overlaps another box.");

        if (box.Z > 0)
        {
            // Every cell of the footprint needs a box whose top is exactly at this level.
            for (int cx = box.X; cx < box.X + box.W; cx++)
                for (int cy = box.Y; cy < box.Y + box.D; cy++)
                    if (!others.Any(p => p.Z + p.H == box.Z && cx >= p.X && cx < p.X + p.W && cy >= p.Y && cy < p.Y + p.D))
                        return PlacementResult.Denied("Box would rest over an empty gap.");
        }
        return PlacementResult.Allowed();
    }

    /// <summary>
    /// The placement the loader makes for a box whose corner is at cell (x, y): the lowest level
    /// where the placement is allowed, or null when there is none.
    /// </summary>
    public static CargoBoxPlacement? TryAutoStackBox(CargoBoxSize size, int x, int y, Guid contractId,
        string hardpoint, CargoBayDefinition bay, IEnumerable<CargoBoxPlacement> placements)
    {
        var existing = placements.ToList();
        for (int z = 0; z + size.Height <= bay.Slots.Z; z++)
        {
            var box = new CargoBoxPlacement
            {
                ContractId = contractId, Hardpoint = hardpoint, SizeScu = size.Scu,
                X = x, Y = y, Z = z, W = size.FootprintW, D = size.FootprintD, H = size.Height
            };
            if (CheckPlacement(box, bay, existing).IsAllowed) return box;
        }
        return null;
    }

    public static int LoadedScu(IEnumerable<CargoBoxPlacement> placements) => placements.Sum(p => p.SizeScu);

    private static bool Overlaps(CargoBoxPlacement a, CargoBoxPlacement b)
        => a.X < b.X + b.W && b.X < a.X + a.W && a.Y < b.Y + b.D && b.Y < a.Y + a.D;
}
