namespace DallaDex.Core.Models;

/// <summary>A mineable signature: its name and the radar signature (RS) of one rock.</summary>
public class MiningSignatureDto
{
    public string Name { get; set; } = "";
    public int? RsValue { get; set; }
}

public class MiningScanResult
{
    public int? RsValue { get; set; }
    /// <summary>The signature the scanned RS value matched, if any.</summary>
    public MiningSignatureDto? Match { get; set; }
    public string Confidence { get; set; } = "";
    public int RockCount { get; set; }
    public string? Distance { get; set; }
    public string? Compass { get; set; }
    public string? MiningMethod { get; set; }
}

public class LaserMountData
{
    public string Slot { get; set; } = "";
    public string Label { get; set; } = "";
    public int Size { get; set; }
    public bool Swappable { get; set; } = true;
    public string? FixedLaserId { get; set; }
}

public class MiningShipData
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public List<LaserMountData> Mounts { get; set; } = new();
}

public class MiningLaserData
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public int Size { get; set; }
    public int ModuleSlots { get; set; }
    public string? Notes { get; set; }
    public override string ToString() => Name;
}

public class MiningModuleData
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>"active" or "passive".</summary>
    public string Type { get; set; } = "";
    /// <summary>Seconds an active module runs; null for passive ones.</summary>
    public int? Duration { get; set; }
    public int? Charges { get; set; }

    public string TypeLabel => Type.Equals("active", StringComparison.OrdinalIgnoreCase) ? "Active" : "Passive";
    public string DurationDisplay => Duration is int d ? $"{d}s" : "Permanent";
    public string ChargesDisplay => Charges is int c ? $"{c} charges" : "Unlimited";
    public override string ToString() => Name;
}

/// <summary>One thing to buy: a chosen laser or module that is not owned yet.</summary>
public class ShoppingListItem
{
    public string Name { get; set; } = "";
    /// <summary>"Laser" or "Module".</summary>
    public string Kind { get; set; } = "";
    /// <summary>The mount, and for a module its slot, the item is chosen for.</summary>
    public string MountSlot { get; set; } = "";
    public int SlotNumber { get; set; }
}
