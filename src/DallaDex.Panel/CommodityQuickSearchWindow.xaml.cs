/*
 * Provides a hideable quick-search window with three modes: commodity prices, terminal prices and
 * locations offering an amenity. Commodity and terminal suggestions are filtered from lists that
 * load in the background once ConvexClient is set, and amenity suggestions come from the
 * LocationService. Typing filters the current mode's suggestion list; picking a suggestion or
 * pressing Enter runs that mode's search. Commodity and terminal searches call the Convex client
 * asynchronously and share the _isSearching flag, while amenity searches run synchronously over
 * local location data. The mode flags, the selection guard and the amenity sort state are shared
 * by the event handlers, and every mode switch clears the box and hides all panels.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DallaDex.Core.Models;
using DallaDex.Core.Services;

namespace DallaDex.Panel;

public partial class CommodityQuickSearchWindow : Window
{
    private ConvexApiClient? _convexClient;
    private LocationService? _locationService;
    /// <summary>
    /// Shared by the commodity and location searches, so while one request is in flight any other
    /// search request returns without doing anything or reporting why.
    /// </summary>
    private bool _isSearching = false;
    /// <summary>
    /// When both mode flags are false the window is in commodity mode; the three mode click
    /// handlers never leave both flags true at once.
    /// </summary>
    private bool _isLocationMode = false;
    private bool _isAmenityMode = false;
    /// <summary>
    /// Set only while a selection handler writes the chosen name into SearchBox, so
    /// SearchBox_TextChanged skips that write instead of hiding results and reopening suggestions.
    /// </summary>
    private bool _isSelectingItem = false; // Guard flag to prevent cascading TextChanged/list events

    /// <summary>
    /// Combined with _amenitySortMode to pick the ordering in ApplyAmenitySort; ToggleSort resets
    /// it to ascending whenever the sort column changes.
    /// </summary>
    private bool _amenitySortDescending = false;

    public ConvexApiClient? ConvexClient
    {
        get => _convexClient;
        // Each non-null assignment starts a fire-and-forget reload; lists that already hold data
        // are not fetched again, so setting the client twice costs at most the lists that are
        // still empty.
        set
        {
            _convexClient = value;
            if (value != null)
            {
                _ = LoadReferenceDataAsync();
            }
        }
    }

    public LocationService? LocationService
    {
        get => _locationService;
        set
        {
            _locationService = value;
        }
    }

    /// <summary>
    /// Stay empty until LoadReferenceDataAsync succeeds; until then commodity and location typing
    /// shows no suggestions, but Enter still searches through the client.
    /// </summary>
    private List<CommodityDto> _allCommodities = new();
    private List<TerminalDto> _allTerminals = new();
    /// <summary>
    /// Filled once by BuildAmenityList and reused for every later amenity suggestion.
    /// </summary>
    private List<string> _allAmenityTypes = new();
    /// <summary>
    /// Kept after each amenity search so the sort buttons can reorder the results without querying
    /// the location service again.
    /// </summary>
    private List<AmenitySearchResult> _lastAmenityResults = new();
    /// <summary>
    /// Holds "name", "parent" or "system"; ApplyAmenitySort and GetActiveSortBtn treat any other
    /// value as "name".
    /// </summary>
    private string _amenitySortMode = "name";

    public CommodityQuickSearchWindow()
    {
        InitializeComponent();
    }

    protected override void OnActivated(EventArgs e)
    {
        base.OnActivated(e);

        // Only restore focus to SearchBox if the mouse is over the window (drag operation)
        // This prevents stealing focus from other windows when the window is activated otherwise
        if (IsMouseOver)
        {
            SearchBox.Focus();
        }
    }

    /// <summary>
    /// Loads all commodities and terminals for instant suggestions.
    /// Called when ConvexClient is set after initialization.
    /// </summary>
    private async Task LoadReferenceDataAsync()
    {
        if (_convexClient == null)
            return;

        // Any exception, including one from WhenAll when a single request fails, skips both
        // assignments below, so even a request that succeeded leaves its list unchanged; the next
        // non-null ConvexClient assignment tries again.
        try
        {
            // Run both requests in parallel, skip any that are already loaded
            var commoditiesTask = _allCommodities.Count == 0
                ? _convexClient.GetCommoditiesAsync()
                : Task.FromResult(new CommodityListResponse { Success = true, Commodities = _allCommodities });
            var terminalsTask = _allTerminals.Count == 0
                ? _convexClient.GetTerminalsAsync()
                : Task.FromResult(new TerminalListResponse { Success = true, Terminals = _allTerminals });

            // Both tasks have finished after this line, so the awaits below only unwrap their
            // results without waiting again.
            await Task.WhenAll(commoditiesTask, terminalsTask);

            // Process commodities (skip if already loaded)
            var commoditiesResult = await commoditiesTask;
            if (commoditiesResult.Success)
                _allCommodities = commoditiesResult.Commodities;

            // Process terminals (skip if already loaded)
            var terminalsResult = await terminalsTask;
            if (terminalsResult.Success)
                _allTerminals = terminalsResult.Terminals;
        }
        catch
        {
            // Silently ignore - reference data is an optimization
        }
    }

    private void CommodityMode_Click(object sender, MouseButtonEventArgs e)
    {
        // Returns when commodity mode is already active, so clicking the current tab keeps the
        // typed text and the results visible.
        if (!_isLocationMode && !_isAmenityMode)
            return;
        _isLocationMode = false;
        _isAmenityMode = false;
        UpdateModeUI();
        // Runs after UpdateModeUI has emptied SearchBox, so panels the TextChanged handler leaves
        // alone, such as the loading text, are hidden as well.
        ClearAll();
    }

    private void LocationMode_Click(object sender, MouseButtonEventArgs e)
    {
        if (_isLocationMode)
            return;
        _isLocationMode = true;
        _isAmenityMode = false;
        UpdateModeUI();
        ClearAll();
    }

    private void AmenityMode_Click(object sender, MouseButtonEventArgs e)
    {
        if (_isAmenityMode)
            return;
        _isAmenityMode = true;
        _isLocationMode = false;
        UpdateModeUI();
        ClearAll();
        BuildAmenityList();
    }

    private void BuildAmenityList()
    {
        // The list is built only once it is non-empty; with no LocationService, or no location
        // carrying amenities, it stays empty and each later switch to amenity mode tries again.
        if (_locationService == null || _allAmenityTypes.Count > 0)
            return;

        // Collects the amenity names of every location, drops duplicates that differ only in case
        // (the first spelling seen is kept), and sorts them for the suggestion list.
        _allAmenityTypes = _locationService.GetAll()
            .Where(l => l.AllAmenities != null)
            .SelectMany(l => l.AllAmenities!)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(a => a)
            .ToList();
    }

    /// <summary>
    /// Shared by the mode tabs and the amenity sort buttons; each Border passed in must hold a
    /// TextBlock as its direct child, otherwise the cast below throws.
    /// </summary>
    private void SetTabActive(Border tab, bool active, Brush cyanBrush, Brush mutedBrush)
    {
        var activeBg = (Color)ColorConverter.ConvertFromString("#0D2235");
        var inactiveBg = (Color)ColorConverter.ConvertFromString("#0A1428");
        var borderActive = (Color)ColorConverter.ConvertFromString("#1E2A3C");

        tab.Background = new SolidColorBrush(active ? activeBg : inactiveBg);
        tab.BorderBrush = active ? cyanBrush : new SolidColorBrush(borderActive);
        var textBlock = (TextBlock)tab.Child;
        textBlock.Foreground = active ? cyanBrush : mutedBrush;
    }

    private void UpdateModeUI()
    {
        var cyanBrush = (Brush)FindResource("AccentCyanBrush");
        var mutedBrush = (Brush)FindResource("TextSecondaryBrush");

        SetTabActive(CommodityModeBtn, !_isLocationMode && !_isAmenityMode, cyanBrush, mutedBrush);
        SetTabActive(LocationModeBtn, _isLocationMode, cyanBrush, mutedBrush);
        SetTabActive(AmenityModeBtn, _isAmenityMode, cyanBrush, mutedBrush);

        if (_isAmenityMode)
        {
            PlaceholderText.Text = "Type an amenity (e.g. Hangar, Refinery)...";
            HeaderText.Text = "AMENITY SEARCH";
        }
        else if (_isLocationMode)
        {
            PlaceholderText.Text = "Type a location or terminal name...";
            HeaderText.Text = "LOCATION SEARCH";
        }
        else
        {
            PlaceholderText.Text = "Type a commodity name...";
            HeaderText.Text = "COMMODITY SEARCH";
        }
        // Clearing the text raises SearchBox_TextChanged, which shows the placeholder and hides
        // the suggestion lists for the new mode.
        SearchBox.Text = "";
        SearchBox.Focus();
    }

    private void ClearAll()
    {
        ResultsPanel.Visibility = Visibility.Collapsed;
        LocationResultsPanel.Visibility = Visibility.Collapsed;
        AmenityResultsPanel.Visibility = Visibility.Collapsed;
        CommoditySuggestionList.Visibility = Visibility.Collapsed;
        LocationSuggestionList.Visibility = Visibility.Collapsed;
        AmenitySuggestionList.Visibility = Visibility.Collapsed;
        ErrorText.Visibility = Visibility.Collapsed;
        LoadingText.Visibility = Visibility.Collapsed;
    }

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_isSelectingItem) return;

        // Suggestions use the trimmed text, while the placeholder below checks the raw text, so a
        // box holding only spaces hides the placeholder and shows no suggestions.
        var text = SearchBox.Text.Trim();

        PlaceholderText.Visibility = string.IsNullOrEmpty(SearchBox.Text) ? Visibility.Visible : Visibility.Collapsed;

        // Clear old search results when user starts typing new search (shifting past previous data)
        ResultsPanel.Visibility = Visibility.Collapsed;
        LocationResultsPanel.Visibility = Visibility.Collapsed;
        AmenityResultsPanel.Visibility = Visibility.Collapsed;
        ErrorText.Visibility = Visibility.Collapsed;

        // At least two characters remain after trimming: " ab" becomes "ab" and is filtered, while
        // " a" becomes "a" and hides every list.
        if (text.Length < 2)
        {
            CommoditySuggestionList.Visibility = Visibility.Collapsed;
            LocationSuggestionList.Visibility = Visibility.Collapsed;
            AmenitySuggestionList.Visibility = Visibility.Collapsed;
            return;
        }

        if (_isAmenityMode)
        {
            CommoditySuggestionList.Visibility = Visibility.Collapsed;
            LocationSuggestionList.Visibility = Visibility.Collapsed;
            // All matching amenity names are listed, unlike the terminal and commodity suggestions
            // below, which stop at ten.
            var filtered = _allAmenityTypes.Where(a => a.Contains(text, StringComparison.OrdinalIgnoreCase)).ToList();
            if (filtered.Count > 0)
            {
                AmenitySuggestionList.ItemsSource = filtered;
                AmenitySuggestionList.Visibility = Visibility.Visible;
            }
            else
                AmenitySuggestionList.Visibility = Visibility.Collapsed;
        }
        else if (_isLocationMode)
        {
            CommoditySuggestionList.Visibility = Visibility.Collapsed;
            var lower = text.ToLowerInvariant();
            // A terminal matches when the text appears in its name, full name, or in its planet,
            // moon or city name where those are set; the first ten matches in loaded order are
            // kept.
            var filtered = _allTerminals
                .Where(t =>
                    t.Name.Contains(lower, StringComparison.OrdinalIgnoreCase) ||
                    t.Fullname.Contains(lower, StringComparison.OrdinalIgnoreCase) ||
                    (t.PlanetName?.Contains(lower, StringComparison.OrdinalIgnoreCase) == true) ||
                    (t.MoonName?.Contains(lower, StringComparison.OrdinalIgnoreCase) == true) ||
                    (t.CityName?.Contains(lower, StringComparison.OrdinalIgnoreCase) == true))
                .Take(10)
                .ToList();
            if (filtered.Count > 0)
            {
                LocationSuggestionList.ItemsSource = filtered;
                LocationSuggestionList.Visibility = Visibility.Visible;
            }
            else
                LocationSuggestionList.Visibility = Visibility.Collapsed;
        }
        else
        {
            LocationSuggestionList.Visibility = Visibility.Collapsed;
            var lower = text.ToLowerInvariant();
            // Matches on either the commodity name or its code, case-insensitively, and keeps the
            // first ten in loaded order.
            var filtered = _allCommodities
                .Where(c => c.Name.Contains(lower, StringComparison.OrdinalIgnoreCase) ||
                             c.Code.Contains(lower, StringComparison.OrdinalIgnoreCase))
                .Take(10)
                .ToList();
            if (filtered.Count > 0)
            {
                CommoditySuggestionList.ItemsSource = filtered;
                CommoditySuggestionList.Visibility = Visibility.Visible;
            }
            else
                CommoditySuggestionList.Visibility = Visibility.Collapsed;
        }
    }

    private void SearchBox_KeyDown(object sender, KeyEventArgs e)
    {
        // Picks the suggestion list belonging to the current mode, using the same amenity, then
        // location, then commodity precedence as the other handlers.
        var activeList = _isAmenityMode ? AmenitySuggestionList : _isLocationMode ? LocationSuggestionList : CommoditySuggestionList;

        // Down moves focus into the visible list and selects its first entry; Down is still held
        // at that moment, so the selection handler sees IsArrowKeyDown and does not start a
        // search.
        if (e.Key == Key.Down && activeList.Visibility == Visibility.Visible)
        {
            activeList.Focus();
            if (activeList.Items.Count > 0)
                activeList.SelectedIndex = 0;
            e.Handled = true;
        }
        else if (e.Key == Key.Enter)
        {
            // Enter searches the raw trimmed text even if it matches no suggestion; the commodity
            // and location searches are not awaited and report their errors through ErrorText.
            activeList.Visibility = Visibility.Collapsed;

            if (_isAmenityMode)
            {
                RunAmenitySearch(SearchBox.Text.Trim());
            }
            else if (_isLocationMode)
            {
                _ = RunLocationSearchAsync(SearchBox.Text.Trim());
            }
            else
            {
                _ = RunSearchAsync(SearchBox.Text.Trim());
            }
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            // Hides rather than closes, so the same window instance and its loaded reference data
            // can be shown again through ShowNear.
            Hide();
            e.Handled = true;
        }
    }

    /// <summary>
    /// The arrow keys, Down from the search box among them, only move through a suggestion list.
    /// A click chooses a suggestion, and so does Enter in the list, by selecting it anew.
    /// </summary>
    private static bool IsArrowKeyDown => Keyboard.IsKeyDown(Key.Down) || Keyboard.IsKeyDown(Key.Up);

    private void SuggestionList_KeyDown(object sender, KeyEventArgs e)
    {
        // Only Enter on a list with a current selection is handled; any other key is left to the
        // list's default navigation.
        if (e.Key != Key.Enter || sender is not ListBox list || list.SelectedItem is not { } item) return;
        // Clearing and then restoring the item raises SelectionChanged twice; the handlers ignore
        // the null pass, and the second pass runs the search because Enter is not an arrow key.
        list.SelectedItem = null;
        list.SelectedItem = item;
        e.Handled = true;
    }

    private void CommoditySuggestionList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!IsArrowKeyDown && CommoditySuggestionList.SelectedItem is CommodityDto commodity)
        {
            _isSelectingItem = true;
            SearchBox.Text = commodity.Name;
            // Moves the caret to the end of the inserted name so further typing appends to it.
            SearchBox.CaretIndex = SearchBox.Text.Length;
            CommoditySuggestionList.Visibility = Visibility.Collapsed;
            // Clearing the selection lets the same item be chosen again later; that clear raises
            // SelectionChanged with a null item, which the type check above ignores.
            CommoditySuggestionList.SelectedItem = null;
            _isSelectingItem = false;
            // Searches with the suggestion's exact name rather than whatever partial text was
            // typed before.
            _ = RunSearchAsync(commodity.Name);
        }
    }

    private void LocationSuggestionList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!IsArrowKeyDown && LocationSuggestionList.SelectedItem is TerminalDto terminal)
        {
            _isSelectingItem = true;
            // The terminal's Name, not its full name, fills the box and is passed to the terminal
            // price lookup.
            SearchBox.Text = terminal.Name;
            SearchBox.CaretIndex = SearchBox.Text.Length;
            LocationSuggestionList.Visibility = Visibility.Collapsed;
            LocationSuggestionList.SelectedItem = null;
            _isSelectingItem = false;
            _ = RunLocationSearchAsync(terminal.Name);
        }
    }

    private async Task RunSearchAsync(string commodityName)
    {
        // Does nothing when no client is set, the name is blank, or another commodity or location
        // search is still running.
        if (_convexClient == null || string.IsNullOrWhiteSpace(commodityName) || _isSearching)
            return;

        _isSearching = true;
        LoadingText.Visibility = Visibility.Visible;
        ErrorText.Visibility = Visibility.Collapsed;
        ResultsPanel.Visibility = Visibility.Collapsed;

        try
        {
            var result = await _convexClient.PriceCheckAsync(commodityName, 1);

            if (result.Success)
            {
                ShowResults(result);
            }
            else
            {
                // A failed response without an error message is reported as the commodity not
                // being found.
                ErrorText.Text = result.Error ?? "Commodity not found";
                ErrorText.Visibility = Visibility.Visible;
            }
        }
        catch (Exception ex)
        {
            ErrorText.Text = $"Search failed: {ex.Message}";
            ErrorText.Visibility = Visibility.Visible;
        }
        finally
        {
            // Runs on success, failure and exception alike, so a failed request never leaves later
            // searches blocked or the loading text showing.
            _isSearching = false;
            LoadingText.Visibility = Visibility.Collapsed;
        }
    }

    private void ShowResults(PriceCheckResponse result)
    {
        CommodityNameText.Text = result.Commodity?.Name ?? "Unknown";
        // N2 gives two decimals with group separators, so 1234.5 shows as "1,234.50 aUEC" under an
        // English culture.
        BestBuyPriceText.Text = $"{result.PriceBuy:N2} aUEC";
        BestBuyLocationText.Text = result.BestBuyTerminal?.DisplayLocation ?? "—";
        BestSellPriceText.Text = $"{result.PriceSell:N2} aUEC";
        BestSellLocationText.Text = result.BestSellTerminal?.DisplayLocation ?? "—";
        ProfitText.Text = $"Profit: {result.ProfitPerScu:N2} aUEC/SCU";

        // Only the first five alternatives in the order the response lists them are shown; the
        // best buy and sell terminals are shown separately above.
        BuyLocationsList.ItemsSource = result.AlternativeBuyLocations.Take(5).ToList();
        SellLocationsList.ItemsSource = result.AlternativeSellLocations.Take(5).ToList();

        DataQualityText.Text = $"Data: {result.Freshness} | {result.Confidence} confidence";
        ResultsPanel.Visibility = Visibility.Visible;
    }

    private async Task RunLocationSearchAsync(string terminalName)
    {
        // Uses the same guard and _isSearching flag as RunSearchAsync, so a commodity search in
        // flight also blocks this terminal search.
        if (_convexClient == null || string.IsNullOrWhiteSpace(terminalName) || _isSearching)
            return;

        _isSearching = true;
        LoadingText.Visibility = Visibility.Visible;
        ErrorText.Visibility = Visibility.Collapsed;
        LocationResultsPanel.Visibility = Visibility.Collapsed;

        try
        {
            var result = await _convexClient.GetTerminalPricesAsync(terminalName);

            if (result.Success)
            {
                ShowLocationResults(result);
            }
            else
            {
                ErrorText.Text = result.Error ?? "Terminal not found";
                ErrorText.Visibility = Visibility.Visible;
            }
        }
        catch (Exception ex)
        {
            ErrorText.Text = $"Search failed: {ex.Message}";
            ErrorText.Visibility = Visibility.Visible;
        }
        finally
        {
            _isSearching = false;
            LoadingText.Visibility = Visibility.Collapsed;
        }
    }

    private void ShowLocationResults(TerminalPricesResponse result)
    {
        TerminalNameText.Text = result.TerminalName;
        TerminalLocationText.Text = result.TerminalLocation;

        // Facility info
        PopulateFacilityInfo(result.TerminalName);

        // Buy list
        if (result.BuyCommodities.Count > 0)
        {
            LocationBuyList.ItemsSource = result.BuyCommodities;
            LocationBuyList.Visibility = Visibility.Visible;
            NoBuyText.Visibility = Visibility.Collapsed;
        }
        else
        {
            // Clearing ItemsSource drops rows left from the previous terminal while the no-buy
            // message is shown instead.
            LocationBuyList.ItemsSource = null;
            LocationBuyList.Visibility = Visibility.Collapsed;
            NoBuyText.Visibility = Visibility.Visible;
        }

        // Sell list
        if (result.SellCommodities.Count > 0)
        {
            LocationSellList.ItemsSource = result.SellCommodities;
            LocationSellList.Visibility = Visibility.Visible;
            NoSellText.Visibility = Visibility.Collapsed;
        }
        else
        {
            LocationSellList.ItemsSource = null;
            LocationSellList.Visibility = Visibility.Collapsed;
            NoSellText.Visibility = Visibility.Visible;
        }

        LocationResultsPanel.Visibility = Visibility.Visible;
    }

    private void AmenitySuggestionList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!IsArrowKeyDown && AmenitySuggestionList.SelectedItem is string amenityName)
        {
            _isSelectingItem = true;
            SearchBox.Text = amenityName;
            SearchBox.CaretIndex = SearchBox.Text.Length;
            AmenitySuggestionList.Visibility = Visibility.Collapsed;
            AmenitySuggestionList.SelectedItem = null;
            _isSelectingItem = false;
            // Runs immediately and synchronously, because amenity searches read local location
            // data and do not use the _isSearching guard.
            RunAmenitySearch(amenityName);
        }
    }

    private void RunAmenitySearch(string amenityName)
    {
        // Blank names and a missing LocationService leave the previous amenity results on screen
        // untouched.
        if (_locationService == null || string.IsNullOrWhiteSpace(amenityName))
            return;

        _lastAmenityResults = _locationService.GetAll()
            .Where(l => l.AllAmenities != null && l.AllAmenities.Any(a => a.Contains(amenityName, StringComparison.OrdinalIgnoreCase)))
            .Select(l =>
            {
                var chain = l.ParentChain;
                // A parent chain ["A", "B"] gives "A > B"; without a chain the detail is "Parent >
                // System", or just the system when Parent is empty.
                var chainDisplay = chain != null && chain.Count > 0
                    ? string.Join(" > ", chain)
                    : string.IsNullOrEmpty(l.Parent) ? l.System : l.Parent + " > " + l.System;
                var parentForDisplay = l.Parent ?? "";
                // When the parent is the system itself and the chain has more than one entry, the
                // chain's first entry is shown as the parent instead.
                if (parentForDisplay == l.System && chain != null && chain.Count > 1)
                    parentForDisplay = chain[0];
                return new AmenitySearchResult
                {
                    Name = l.Name,
                    Parent = parentForDisplay,
                    System = l.System,
                    Detail = chainDisplay,
                    LocationType = l.Type
                };
            })
            .ToList();

        AmenityNameText.Text = amenityName;
        // Adds the plural "s" for every count except one: 1 gives "1 location found", while 0
        // gives "0 locations found".
        AmenityCountText.Text = $"{_lastAmenityResults.Count} location{(_lastAmenityResults.Count != 1 ? "s" : "")} found";

        // Reapplies the current sort column and direction, so a new search keeps the ordering the
        // user chose earlier.
        ApplyAmenitySort();

        AmenityResultsPanel.Visibility = Visibility.Visible;
    }

    private void ApplyAmenitySort()
    {
        // "parent" breaks ties by name, "system" by parent and then name, and the direction flag
        // reverses every key, not only the first.
        IEnumerable<AmenitySearchResult> sorted = _amenitySortMode switch
        {
            "parent" => _amenitySortDescending
                ? _lastAmenityResults.OrderByDescending(r => r.Parent).ThenByDescending(r => r.Name)
                : _lastAmenityResults.OrderBy(r => r.Parent).ThenBy(r => r.Name),
            "system" => _amenitySortDescending
                ? _lastAmenityResults.OrderByDescending(r => r.System).ThenByDescending(r => r.Parent).ThenByDescending(r => r.Name)
                : _lastAmenityResults.OrderBy(r => r.System).ThenBy(r => r.Parent).ThenBy(r => r.Name),
            _ => _amenitySortDescending
                ? _lastAmenityResults.OrderByDescending(r => r.Name)
                : _lastAmenityResults.OrderBy(r => r.Name)
        };

        AmenityLocationsList.ItemsSource = sorted.ToList();
        UpdateSortButtons();
    }

    private void UpdateSortButtons()
    {
        var cyanBrush = (Brush)FindResource("AccentCyanBrush");
        var mutedBrush = (Brush)FindResource("TextSecondaryBrush");

        SetTabActive(SortNameBtn, _amenitySortMode == "name", cyanBrush, mutedBrush);
        SetTabActive(SortParentBtn, _amenitySortMode == "parent", cyanBrush, mutedBrush);
        SetTabActive(SortSystemBtn, _amenitySortMode == "system", cyanBrush, mutedBrush);

        // Update text with arrow
        string arrow = _amenitySortDescending ? " \u25bc" : " \u25b2";
        var buttons = new[] { SortNameBtn, SortParentBtn, SortSystemBtn };
        foreach (var btn in buttons)
        {
            var tb = (TextBlock)btn.Child;
            // Strips any earlier direction marker and trailing spaces before adding one back, so
            // repeated calls never stack markers and only the active column carries one.
            var baseText = tb.Text.TrimEnd('\u25b2', '\u25bc', ' ');
            tb.Text = btn == GetActiveSortBtn() ? baseText + arrow : baseText;
        }
    }

    private Border GetActiveSortBtn() => _amenitySortMode switch
    {
        "parent" => SortParentBtn,
        "system" => SortSystemBtn,
        _ => SortNameBtn
    };

    private void ToggleSort(string mode)
    {
        // Clicking the active column flips its direction, while a new column starts ascending:
        // Name ascending, click Name, gives Name descending; then click System, giving System
        // ascending.
        if (_amenitySortMode == mode)
        {
            _amenitySortDescending = !_amenitySortDescending;
        }
        else
        {
            _amenitySortMode = mode;
            _amenitySortDescending = false;
        }
        ApplyAmenitySort();
    }

    private void SortName_Click(object sender, MouseButtonEventArgs e) => ToggleSort("name");
    private void SortParent_Click(object sender, MouseButtonEventArgs e) => ToggleSort("parent");
    private void SortSystem_Click(object sender, MouseButtonEventArgs e) => ToggleSort("system");

    private void PopulateFacilityInfo(string terminalName)
    {
        // Every facility line is hidden first so lines from a previously shown terminal do not
        // survive a lookup that returns less or nothing.
        FacilityInfoPanel.Visibility = Visibility.Collapsed;
        FacilityLandingPadsText.Visibility = Visibility.Collapsed;
        FacilityHangarsText.Visibility = Visibility.Collapsed;
        FacilityCargoText.Visibility = Visibility.Collapsed;
        FacilityAmenitiesText.Visibility = Visibility.Collapsed;

        if (_locationService == null)
            return;

        var location = _locationService.ResolveFromText(terminalName);

        if (location == null)
            return;

        bool hasInfo = false;

        if (location.LandingPads is { Count: > 0 })
        {
            FacilityLandingPadsText.Text = "Landing Pads: " + string.Join(", ", location.LandingPads);
            FacilityLandingPadsText.Visibility = Visibility.Visible;
            hasInfo = true;
        }

        if (location.Hangars is { Count: > 0 })
        {
            FacilityHangarsText.Text = "Hangars: " + string.Join(", ", location.Hangars);
            FacilityHangarsText.Visibility = Visibility.Visible;
            hasInfo = true;
        }

        if (location.CargoFacilities is { Count: > 0 })
        {
            FacilityCargoText.Text = "Cargo: " + string.Join(", ", location.CargoFacilities);
            FacilityCargoText.Visibility = Visibility.Visible;
            hasInfo = true;
        }

        // Drops amenities that start with "Landing Pad" or "Hangar", contain "Cargo", or equal
        // "Docking"; these checks are case-sensitive, so differently cased names stay in the list.
        var stdAmenities = location.AllAmenities?
            .Where(a => !a.StartsWith("Landing Pad") && !a.StartsWith("Hangar") && !a.Contains("Cargo") && a != "Docking")
            .ToList();
        if (stdAmenities is { Count: > 0 })
        {
            FacilityAmenitiesText.Text = "Amenities: " + string.Join(", ", stdAmenities);
            FacilityAmenitiesText.Visibility = Visibility.Visible;
            hasInfo = true;
        }

        // The panel appears only when at least one of the four lines received content.
        if (hasInfo)
            FacilityInfoPanel.Visibility = Visibility.Visible;
    }

    private void CopyToClipboard_Click(object sender, RoutedEventArgs e)
    {
        // The text to copy comes from the clicked button's Tag; a missing or empty Tag copies
        // nothing.
        if (sender is Button button && button.Tag is string text && !string.IsNullOrEmpty(text))
        {
            try
            {
                // Clipboard.SetText can throw when the clipboard cannot be opened, which the catch
                // below swallows so a failed copy does nothing visible.
                Clipboard.SetText(text);
            }
            catch
            {
                // Silently ignore clipboard errors
            }
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Hide();
    }

    /// <summary>
    /// Shows the window near a specific point (e.g., tray icon location).
    /// </summary>
    public void ShowNear(double x, double y)
    {
        Left = x;
        Top = y;

        // Ensure window is within screen bounds
        var workArea = SystemParameters.WorkArea;
        // Clamping runs right, bottom, left, top, so a window wider than the work area ends up
        // with its left edge on the screen; with a right edge of 1920, a width of 400 and x =
        // 1800, Left becomes 1520.
        if (Left + Width > workArea.Right)
            Left = workArea.Right - Width;
        // Uses MaxHeight rather than the current height so the window still fits when its results
        // make it grow to full size.
        if (Top + MaxHeight > workArea.Bottom)
            Top = workArea.Bottom - MaxHeight;
        if (Left < workArea.Left)
            Left = workArea.Left;
        if (Top < workArea.Top)
            Top = workArea.Top;

        Show();
        Activate();
        SearchBox.Focus();
        // Selecting the previous query lets the next keystroke replace it instead of appending to
        // it.
        SearchBox.SelectAll();
    }
}
