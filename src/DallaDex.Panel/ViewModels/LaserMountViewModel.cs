/*
 * Holds the editable state of one laser mount and the module slots of its chosen laser. At
 * construction, LaserMountViewModel fills its lasers from MiningEquipmentService by mount size and
 * loads the full module list. Choosing a laser rebuilds ModuleSlots with one ModuleSlotViewModel
 * per slot the laser declares, and every slot shares the mount's AvailableModules collection. Any
 * change inside a slot is re-raised as a ModuleSlots change on the mount. GetSelectedModuleIds
 * reads the picks back in slot order.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using DallaDex.Core.Models;
using DallaDex.Core.Services;
using DallaDex.Panel.Helpers;

namespace DallaDex.Panel.ViewModels
{
    public class LaserMountViewModel : INotifyPropertyChanged
    {
        private readonly MiningEquipmentService _equipmentService;
        private readonly LaserMountData _mountData;
        private MiningLaserData? _selectedLaser;
        private bool _isLaserOwned;

        public event PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        public string MountSlot => _mountData.Slot;
        public string Label => _mountData.Label;
        public int MountSize => _mountData.Size;
        public bool IsSwappable => _mountData.Swappable;
        public ICommand ClearLaserCommand { get; }

        public ObservableCollection<MiningLaserData> AvailableLasers { get; } = new();
        public ObservableCollection<MiningModuleData> AvailableModules { get; } = new();
        public ObservableCollection<ModuleSlotViewModel> ModuleSlots { get; } = new();

        public MiningLaserData? SelectedLaser
        {
            get => _selectedLaser;
            set
            {
                // The early return keeps a re-selection of the current laser from rebuilding the
                // slots, which would throw away the module picks.
                if (_selectedLaser == value) return;
                _selectedLaser = value;
                // A newly chosen laser starts as not owned, and the IsLaserOwned notification
                // below lets bound controls show that reset.
                _isLaserOwned = false;
                OnPropertyChanged();
                OnPropertyChanged(nameof(HasLaser));
                OnPropertyChanged(nameof(LaserNotes));
                OnPropertyChanged(nameof(IsLaserOwned));
                // This runs after the notifications, so listeners see the new laser before the
                // slot list is cleared and rebuilt.
                OnLaserChanged();
            }
        }

        public bool HasLaser => _selectedLaser != null;
        public string LaserNotes => _selectedLaser?.Notes ?? "Select a laser";

        public bool IsLaserOwned
        {
            get => _isLaserOwned;
            set { if (_isLaserOwned != value) { _isLaserOwned = value; OnPropertyChanged(); } }
        }

        public LaserMountViewModel(LaserMountData mountData, MiningEquipmentService equipmentService)
        {
            _mountData = mountData;
            _equipmentService = equipmentService;

            // Clearing is offered only on a swappable mount that has a laser, so a fixed mount
            // keeps its locked laser through this command.
            ClearLaserCommand = new RelayCommand(() => SelectedLaser = null, () => IsSwappable && HasLaser);

            // Populate available lasers for this mount size
            foreach (var laser in equipmentService.GetLasersForSize(mountData.Size))
                AvailableLasers.Add(laser);

            // Populate all available modules
            foreach (var module in equipmentService.GetModules())
                AvailableModules.Add(module);

            // If not swappable and fixed laser specified, lock to that laser
            if (!mountData.Swappable && mountData.FixedLaserId != null)
            {
                // If the lookup returns null, the size-filtered list stays and no laser is
                // selected. Otherwise the list is cut to the fixed laser, and the SelectedLaser
                // assignment builds its module slots during construction.
                var fixedLaser = equipmentService.GetLaser(mountData.FixedLaserId);
                if (fixedLaser != null)
                {
                    AvailableLasers.Clear();
                    AvailableLasers.Add(fixedLaser);
                    SelectedLaser = fixedLaser;
                }
            }
        }

        private void OnLaserChanged()
        {
            // Clearing first means a null laser leaves the mount with no slots at all.
            ModuleSlots.Clear();

            if (_selectedLaser == null)
            {
                return;
            }

            // Create one ModuleSlotViewModel per module slot the laser has
            for (int i = 0; i < _selectedLaser.ModuleSlots; i++)
            {
                // Slot numbers start at 1, so a laser with ModuleSlots of 2 gives "Slot 1" and
                // "Slot 2". A count of zero or less makes no slots. The mount's own module
                // collection is passed in, not a copy.
                var slot = new ModuleSlotViewModel(i + 1, AvailableModules);
                // A change to any property of any slot is reported as ModuleSlots, so bindings on
                // the mount re-read the whole slot set.
                slot.PropertyChanged += (_, __) => OnPropertyChanged(nameof(ModuleSlots));

                ModuleSlots.Add(slot);
            }
        }

        public IEnumerable<string?> GetSelectedModuleIds()
        {
            // The result has one entry per slot in slot order, with null for an empty slot. The
            // query runs only when it is enumerated, so it reflects the slots as they are at that
            // moment.
            return ModuleSlots.Select(s => s.SelectedModule?.Id);
        }
    }

    /// <summary>
    /// Tracks the module choice and ownership flag for one numbered slot of the selected laser.
    /// </summary>
    public class ModuleSlotViewModel : INotifyPropertyChanged
    {
        private MiningModuleData? _selectedModule;
        private bool _isModuleOwned;

        public event PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        public int SlotNumber { get; }
        public string Label => $"Slot {SlotNumber}";
        public ObservableCollection<MiningModuleData> AvailableModules { get; }
        public ICommand ClearModuleCommand { get; }

        public MiningModuleData? SelectedModule
        {
            get => _selectedModule;
            set
            {
                if (_selectedModule == value) return;
                _selectedModule = value;
                _isModuleOwned = false;  // Reset ownership when module changes
                OnPropertyChanged();
                OnPropertyChanged(nameof(HasModule));
                OnPropertyChanged(nameof(ModuleInfo));
                OnPropertyChanged(nameof(IsModuleOwned));
            }
        }

        public bool HasModule => _selectedModule != null;

        public bool IsModuleOwned
        {
            get => _isModuleOwned;
            set { if (_isModuleOwned != value) { _isModuleOwned = value; OnPropertyChanged(); } }
        }

        public string ModuleInfo
        {
            get
            {
                // With no module chosen, the info text is empty rather than null.
                if (_selectedModule == null) return "";
                return $"{_selectedModule.TypeLabel} | {_selectedModule.DurationDisplay} | {_selectedModule.ChargesDisplay}";
            }
        }

        public ModuleSlotViewModel(int slotNumber, ObservableCollection<MiningModuleData> availableModules)
        {
            SlotNumber = slotNumber;
            // The reference is stored as given, so this list and the mount's list are the same
            // object.
            AvailableModules = availableModules;

            // The clear action is enabled only while a module is chosen. Clearing also resets the
            // ownership flag through the SelectedModule setter.
            ClearModuleCommand = new RelayCommand(
                () => SelectedModule = null,
                () => HasModule);
        }
    }
}
