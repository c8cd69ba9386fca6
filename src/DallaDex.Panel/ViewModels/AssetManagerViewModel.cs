/*
 * Holds the signed-in user's asset list from ConvexApiClient and a form for adding an asset, whose
 * text setters refill suggestion lists as the user types. Load, add and delete each end in
 * ShowAssets, which replaces Assets with the server's list or shows its error. Select methods fill
 * fields under the _selecting flag so the setters don't reopen suggestions; SelectLocation also
 * remembers the location that sub-location suggestions come from.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using DallaDex.Core.Models;
using DallaDex.Core.Services;
using DallaDex.Panel.Helpers;

namespace DallaDex.Panel.ViewModels;

/// <summary>
/// The signed-in user's assets from the backend, with a form to add one: item name with ship-name
/// suggestions, quantity, location and sub-location with suggestions. Deleting asks ConfirmDelete.
/// </summary>
public class AssetManagerViewModel : INotifyPropertyChanged
{
    private readonly ConvexApiClient _convexClient;
    private readonly LocationService _locationService;
    private readonly ShipDataService? _shipDataService;
    private string _itemName = "";
    private string _quantity = "1";
    private string _locationText = "";
    private string _subLocationText = "";
    private string _statusText = "";
    private string _searchText = "";
    private ScLocation? _selectedLocation;
    /// <summary>
    /// Set only while Selecting runs; the text setters then leave or empty their suggestion lists.
    /// </summary>
    private bool _selecting;

    public ObservableCollection<AssetDto> Assets { get; } = new();
    public ObservableCollection<ShipEntry> FilteredShipNames { get; } = new();
    public ObservableCollection<ScLocation> FilteredLocations { get; } = new();
    public ObservableCollection<string> FilteredSubLocations { get; } = new();

    /// <summary>Asked with the item's name before a delete; only true deletes.</summary>
    public Func<string, bool>? ConfirmDelete { get; set; }

    public ICommand AddCommand { get; }
    public ICommand DeleteCommand { get; }

    public AssetManagerViewModel(ConvexApiClient convexClient, LocationService locationService, ShipDataService? shipDataService = null)
    {
        _convexClient = convexClient;
        _locationService = locationService;
        _shipDataService = shipDataService;
        // The commands start the tasks without awaiting them; results reach the view through
        // StatusText and the collections.
        AddCommand = new RelayCommand(() => _ = AddAssetAsync());
        DeleteCommand = new RelayCommand(p => { if (p is AssetDto a) _ = DeleteAssetAsync(a); });
    }

    public string ItemName
    {
        get => _itemName;
        set
        {
            _itemName = value; OnPropertyChanged();
            // Ship-name suggestions are empty while selecting or when no ShipDataService was
            // given.
            Refill(FilteredShipNames, _selecting || _shipDataService == null ? [] : _shipDataService.Search(value));
        }
    }

    public string Quantity { get => _quantity; set { _quantity = value; OnPropertyChanged(); } }

    public string LocationText
    {
        get => _locationText;
        set
        {
            _locationText = value; OnPropertyChanged();
            if (_selecting) return;
            // Typing drops the chosen location, so sub-location suggestions come only from a
            // location picked from the list; blank text gives no suggestions, otherwise at most
            // 10.
            _selectedLocation = null;
            Refill(FilteredLocations, string.IsNullOrWhiteSpace(value) ? [] : _locationService.Search(value.Trim(), 10));
        }
    }

    public string SubLocationText
    {
        get => _subLocationText;
        set
        {
            _subLocationText = value; OnPropertyChanged();
            // Suggests the chosen location's sub-places whose name contains the trimmed text;
            // empty text matches every one, and with no chosen location the list is empty.
            Refill(FilteredSubLocations, _selecting ? [] : SubLocationsOf(_selectedLocation)
                .Where(s => s.Contains(value.Trim(), StringComparison.OrdinalIgnoreCase)).ToList());
        }
    }

    /// <summary>Filters the asset list by item, location or sub-location.</summary>
    public string SearchText
    {
        get => _searchText;
        // VisibleAssets is computed, so its change is raised here by hand.
        set { _searchText = value; OnPropertyChanged(); OnPropertyChanged(nameof(VisibleAssets)); }
    }

    /// <summary>
    /// Matches on each asset's ToString text, ignoring case; a blank search keeps every asset.
    /// </summary>
    public IEnumerable<AssetDto> VisibleAssets => Assets.Where(a => a.ToString().Contains(_searchText.Trim(), StringComparison.OrdinalIgnoreCase)).ToList();

    public string StatusText { get => _statusText; set { _statusText = value; OnPropertyChanged(); } }

    public void SelectShipEntry(ShipEntry entry) => Selecting(() => ItemName = entry.Name);

    public void SelectLocation(ScLocation location)
    {
        // Clearing the sub-location here empties its suggestions, since the chosen parent changes.
        Selecting(() => { LocationText = location.Name; SubLocationText = ""; });
        Refill(FilteredLocations, []);
        // Remembered so sub-location suggestions come from this location until the location text
        // is typed over.
        _selectedLocation = location;
    }

    public void SelectSubLocation(string name) => Selecting(() => SubLocationText = name);

    public async Task LoadAssetsAsync()
    {
        StatusText = "Loading...";
        var result = await _convexClient.GetAssetsAsync();
        ShowAssets(result);
    }

    public async Task AddAssetAsync()
    {
        // Quantity must parse as a whole number above zero: "0", "-2" or "1.5" are rejected with
        // the message below.
        if (string.IsNullOrWhiteSpace(ItemName) || string.IsNullOrWhiteSpace(LocationText) || !int.TryParse(Quantity, out var qty) || qty <= 0)
        {
            StatusText = "Enter an item, a quantity and a location.";
            return;
        }
        // A blank sub-location is sent as null, not as empty text.
        var result = await _convexClient.AddAssetAsync(new AssetDto
        {
            ItemName = ItemName.Trim(), Quantity = qty, Location = LocationText.Trim(),
            SubLocation = string.IsNullOrWhiteSpace(SubLocationText) ? null : SubLocationText.Trim()
        });
        // The form is cleared only on success and inside Selecting, so emptying the fields opens
        // no suggestion lists.
        if (ShowAssets(result)) Selecting(() => { ItemName = ""; Quantity = "1"; LocationText = ""; SubLocationText = ""; });
    }

    public async Task DeleteAssetAsync(AssetDto asset)
    {
        // Only an explicit true deletes; a false answer or no ConfirmDelete handler cancels.
        if (ConfirmDelete?.Invoke(asset.ItemName) != true) return;
        ShowAssets(await _convexClient.DeleteAssetAsync(asset.Id));
    }

    private bool ShowAssets(AssetsResponse result)
    {
        if (!result.Success)
        {
            StatusText = result.Error ?? "Request failed.";
            return false;
        }
        Refill(Assets, result.Assets);
        OnPropertyChanged(nameof(VisibleAssets));
        StatusText = Assets.Count == 0 ? "No assets yet." : "";
        return true;
    }

    /// <summary>Places inside a location: the locations whose parent it is, and its cargo facilities.</summary>
    private IEnumerable<string> SubLocationsOf(ScLocation? location)
    {
        if (location == null) return [];
        return _locationService.GetAll()
            .Where(l => string.Equals(l.Parent, location.Name, StringComparison.OrdinalIgnoreCase))
            .Select(l => l.Name)
            .Concat(location.CargoFacilities ?? []);
    }

    /// <summary>Fills fields without reopening their suggestion lists.</summary>
    private void Selecting(Action fill)
    {
        _selecting = true;
        // The finally resets the flag even if a setter throws, so later typing still refreshes
        // suggestions.
        try { fill(); } finally { _selecting = false; }
    }

    private static void Refill<T>(ObservableCollection<T> target, IEnumerable<T> items)
    {
        target.Clear();
        foreach (var item in items) target.Add(item);
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
