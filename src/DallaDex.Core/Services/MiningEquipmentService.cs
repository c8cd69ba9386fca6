/*
 * Reads the mining equipment catalog once, on first use, and serves lasers, modules and ship
 * mounts from memory.
 */
using System.Text.Json;
using DallaDex.Core.Models;

namespace DallaDex.Core.Services;

/// <summary>Mining lasers, modules and the mining ships' laser mounts, from data/mining-equipment.json.</summary>
public class MiningEquipmentService
{
    private EquipmentFile _data = new();
    private bool _loaded;

    /// <summary>
    /// A missing file leaves empty lists but still marks the data loaded, so the file is not looked
    /// for again. If reading or parsing throws, _loaded stays false, and the next access tries
    /// again.
    /// </summary>
    public void Load()
    {
        var path = AppPaths.FindInstallDataFile("mining-equipment.json");
        if (path != null)
            _data = JsonSerializer.Deserialize<EquipmentFile>(File.ReadAllText(path),
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new EquipmentFile();
        _loaded = true;
    }

    /// <summary>
    /// Every getter goes through here, so none of them needs an explicit Load first.
    /// </summary>
    private EquipmentFile Data { get { if (!_loaded) Load(); return _data; } }

    /// <summary>
    /// Builds a new list on each call; a size that no laser has gives an empty list.
    /// </summary>
    public IReadOnlyList<MiningLaserData> GetLasersForSize(int size) => Data.Lasers.Where(l => l.Size == size).ToList();
    public IReadOnlyList<MiningModuleData> GetModules() => Data.Modules;
    /// <summary>
    /// The id match ignores case, and an unknown id gives null.
    /// </summary>
    public MiningLaserData? GetLaser(string id) => Data.Lasers.FirstOrDefault(l => l.Id.Equals(id, StringComparison.OrdinalIgnoreCase));
    public IReadOnlyList<MiningShipData> GetMiningShips() => Data.Ships;

    private class EquipmentFile
    {
        public List<MiningLaserData> Lasers { get; set; } = new();
        public List<MiningModuleData> Modules { get; set; } = new();
        public List<MiningShipData> Ships { get; set; } = new();
    }
}
