namespace DallaDex.Core.Models;

/// <summary>The cargo-grids.json file: ships by lower-case key.</summary>
public class CargoGridCatalog
{
    public string Version { get; set; } = "";
    public string ScDataPatch { get; set; } = "";
    public Dictionary<string, CargoGridDefinition> Ships { get; set; } = new();
}

public class CargoGridDefinition
{
    public string ShipKey { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string Manufacturer { get; set; } = "";
    public List<CargoBayDefinition> Bays { get; set; } = new();
    /// <summary>Optional grouping of bays for display; null draws the bays flat.</summary>
    public CargoGridLayout? Layout { get; set; }

    public int TotalScu => Bays.Sum(b => b.ScuCapacity);
}

public class CargoBayDefinition
{
    public string Hardpoint { get; set; } = "";
    public string Label { get; set; } = "";
    /// <summary>Cells across (X), deep (Y) and levels high (Z).</summary>
    public CargoGridSlots Slots { get; set; } = new();

    public int ScuCapacity => Slots.X * Slots.Y * Slots.Z;
}

public class CargoGridSlots
{
    public int X { get; set; }
    public int Y { get; set; }
    public int Z { get; set; }
}

public class CargoGridLayout
{
    public bool Compact { get; set; }
    public List<CargoGridGroup> Groups { get; set; } = new();
}

public class CargoGridGroup
{
    public string Label { get; set; } = "";
    public int Columns { get; set; } = 1;
    /// <summary>Hardpoints of the bays in this group.</summary>
    public List<string> Bays { get; set; } = new();
}
