using System.Collections.ObjectModel;
using DallaDex.Core.Models;
using DallaDex.Core.Services;

namespace DallaDex.Panel.ViewModels;

/// <summary>
/// A mining ship's laser mounts, and the shopping list of the chosen lasers and modules that are
/// not marked owned, kept in step as choices and ownership change.
/// </summary>
public class MiningLoadoutViewModel
{
    public string ShipName { get; }
    public ObservableCollection<LaserMountViewModel> Mounts { get; } = new();
    public ObservableCollection<ShoppingListItem> ShoppingList { get; } = new();

    public MiningLoadoutViewModel(MiningShipData ship, MiningEquipmentService equipmentService)
    {
        ShipName = ship.Name;
        foreach (var mountData in ship.Mounts)
        {
            var mount = new LaserMountViewModel(mountData, equipmentService);
            mount.PropertyChanged += (_, _) => RebuildShoppingList();
            mount.ModuleSlots.CollectionChanged += (_, _) => RebuildShoppingList();
            Mounts.Add(mount);
        }
        RebuildShoppingList();
    }

    /// <summary>Marks the item's laser or module owned, which takes it off the list.</summary>
    public void MarkOwned(ShoppingListItem item)
    {
        var mount = Mounts.FirstOrDefault(m => m.MountSlot == item.MountSlot);
        if (mount == null) return;
        if (item.SlotNumber == 0)
            mount.IsLaserOwned = true;
        else if (mount.ModuleSlots.FirstOrDefault(s => s.SlotNumber == item.SlotNumber) is { } slot)
            slot.IsModuleOwned = true;
    }

    private void RebuildShoppingList()
    {
        ShoppingList.Clear();
        foreach (var mount in Mounts)
        {
            // A fixed laser comes with the ship, so it is never bought.
            if (mount.SelectedLaser is { } laser && mount.IsSwappable && !mount.IsLaserOwned)
                ShoppingList.Add(new ShoppingListItem { Name = laser.Name, Kind = "Laser", MountSlot = mount.MountSlot });
            foreach (var slot in mount.ModuleSlots)
            {
                if (slot.SelectedModule is { } module && !slot.IsModuleOwned)
                    ShoppingList.Add(new ShoppingListItem { Name = module.Name, Kind = "Module", MountSlot = mount.MountSlot, SlotNumber = slot.SlotNumber });
            }
        }
    }
}
