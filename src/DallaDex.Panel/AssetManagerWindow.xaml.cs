/*
 * A tool window for managing assets: it builds an AssetManagerViewModel from the injected
 * services, binds it as the DataContext, and handles only view concerns. Three autocomplete inputs
 * (location, sub-location, ship name) each pair a text box with a popup list. Changes to the view
 * model's filtered collections open or close each popup, and a per-list highlight index follows
 * keyboard navigation until Enter commits a row. Closing only hides the window, so one instance
 * and its state persist, and assets load once, on first show.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using DallaDex.Core.Services;
using DallaDex.Panel.Helpers;
using DallaDex.Panel.ViewModels;

namespace DallaDex.Panel;

public partial class AssetManagerWindow : Window
{
    private readonly AssetManagerViewModel _viewModel;
    /// <summary>
    /// The keyboard-highlighted row is shown by painting its ListBoxItem container directly rather
    /// than by selecting it, so arrow keys never raise SelectionChanged; DefaultBrush restores an
    /// unhighlighted row.
    /// </summary>
    private static readonly SolidColorBrush HighlightBrush = new(Color.FromRgb(221, 238, 255));
    private static readonly SolidColorBrush DefaultBrush = Brushes.White;
    /// <summary>
    /// Restored by ResetSize_Click; the Loaded caps still clamp it, so on a 1366-wide work area the
    /// 800 width is held to 683.
    /// </summary>
    private const double DEFAULT_WIDTH = 800;
    private const double DEFAULT_HEIGHT = 600;

    // GWL_EXSTYLE / WS_EX_TOOLWINDOW keep the window off the taskbar and alt-tab.
    private const int GWL_EXSTYLE = -20;
    private const int WS_EX_TOOLWINDOW = 0x00000080;

    /// <summary>
    /// Read-modify-write pair used in OnSourceInitialized to add the tool-window bit without
    /// clearing the other extended styles.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

    [DllImport("user32.dll")]
    private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

    /// <summary>
    /// shipDataService is optional and passed straight to the view model.
    /// </summary>
    public AssetManagerWindow(ConvexApiClient convexClient, LocationService locationService, ShipDataService? shipDataService = null)
    {
        InitializeComponent();
        _viewModel = new AssetManagerViewModel(convexClient, locationService, shipDataService);
        DataContext = _viewModel;

        // The caps come from the work area at load time; for example, a 1920x1040 work area gives
        // a maximum of 960x780.
        Loaded += (_, _) =>
        {
            var workArea = SystemParameters.WorkArea;
            MaxWidth = workArea.Width * 0.50;
            MaxHeight = workArea.Height * 0.75;
        };

        // The view model calls this to ask before deleting, and the delete goes ahead only when
        // the user answers Yes.
        _viewModel.ConfirmDelete = (itemName) =>
        {
            var result = MessageBox.Show(
                $"Delete \"{itemName}\"?",
                "Confirm Delete",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);
            return result == MessageBoxResult.Yes;
        };

        // Each filtered list drives its own popup; see the On...Changed handlers.
        _viewModel.FilteredLocations.CollectionChanged += OnFilteredLocationsChanged;
        _viewModel.FilteredSubLocations.CollectionChanged += OnFilteredSubLocationsChanged;
        _viewModel.FilteredShipNames.CollectionChanged += OnFilteredShipNamesChanged;
        // Assets are loaded lazily on first visibility instead of in the constructor.
        IsVisibleChanged += OnWindowVisibleChanged;
    }

    /// <summary>
    /// The HWND exists only from SourceInitialized on, which is still before first display, so the
    /// window never appears on the taskbar even briefly.
    /// </summary>
    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        var hwnd = new WindowInteropHelper(this).Handle;
        var exStyle = GetWindowLong(hwnd, GWL_EXSTYLE);
        SetWindowLong(hwnd, GWL_EXSTYLE, exStyle | WS_EX_TOOLWINDOW);
    }

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ClickCount == 1)
        {
            // DragMove blocks until the mouse button is released, so the placement is saved after
            // the drag ends. The ClickCount check keeps double-clicks from starting a drag.
            DragMove();
            WindowPlacement.Save("AssetManager", this);
        }
    }

    private void Minimize_Click(object sender, RoutedEventArgs e)
    {
        WindowState = WindowState.Minimized;
    }

    private void ResetSize_Click(object sender, RoutedEventArgs e)
    {
        Width = DEFAULT_WIDTH;
        Height = DEFAULT_HEIGHT;
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        // Hiding keeps the instance and its loaded data; _initialLoadDone stops a reload when the
        // window is shown again.
        Hide();
    }

    private void OnFilteredLocationsChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // The popup stays open while anything matches. The index resets because after the list
        // changes the old index may point at a different row or none.
        LocationPopup.IsOpen = _viewModel.FilteredLocations.Count > 0;
        _highlightedIndex = -1;
    }

    private void LocationListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (sender is not ListBox lb) return;
        if (lb.SelectedItem is Core.Models.ScLocation loc)
        {
            _viewModel.SelectLocation(loc);
            LocationPopup.IsOpen = false;
            _highlightedIndex = -1;
            // Clearing the selection lets a later click on the same row fire SelectionChanged
            // again; the nested SelectionChanged with a null item fails the type check and
            // returns.
            lb.SelectedItem = null;
        }
    }

    private void LocationTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Up and Down are always handled, even with the popup closed, so they never move the text
        // box caret. From -1, Down moves to row 0, and the index stops at both ends.
        if (e.Key == Key.Down || e.Key == Key.Up)
        {
            if (LocationPopup.IsOpen)
            {
                var count = _viewModel.FilteredLocations.Count;
                if (e.Key == Key.Down)
                {
                    var next = _highlightedIndex + 1;
                    if (next < count) SetHighlight(next);
                }
                else
                {
                    var prev = _highlightedIndex - 1;
                    if (prev >= 0) SetHighlight(prev);
                }
            }
            e.Handled = true;
            return;
        }

        // Enter and Escape are intercepted only while the popup is open; otherwise they reach the
        // text box.
        if (!LocationPopup.IsOpen) return;

        if (e.Key == Key.Return)
        {
            var count = _viewModel.FilteredLocations.Count;
            // With no highlighted row (-1), Enter just closes the popup and leaves the typed text
            // as entered.
            if (_highlightedIndex >= 0 && _highlightedIndex < count)
            {
                _viewModel.SelectLocation(_viewModel.FilteredLocations[_highlightedIndex]);
            }
            LocationPopup.IsOpen = false;
            _highlightedIndex = -1;
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            LocationPopup.IsOpen = false;
            _highlightedIndex = -1;
            e.Handled = true;
        }
    }

    private void SetHighlight(int newIndex)
    {
        // Un-highlight previous
        if (_highlightedIndex >= 0)
        {
            // ContainerFromIndex returns null for rows whose containers aren't generated, for
            // example virtualized off-screen ones; such rows are skipped, but the index still
            // moves.
            if (LocationListBox.ItemContainerGenerator.ContainerFromIndex(_highlightedIndex) is ListBoxItem prev)
                prev.Background = DefaultBrush;
        }

        _highlightedIndex = newIndex;

        // Highlight new
        if (LocationListBox.ItemContainerGenerator.ContainerFromIndex(newIndex) is ListBoxItem next)
        {
            next.Background = HighlightBrush;
            next.BringIntoView();
        }
    }

    /// <summary>
    /// Same popup and index handling as the location list, with its own index.
    /// </summary>
    private void OnFilteredSubLocationsChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        SubLocationPopup.IsOpen = _viewModel.FilteredSubLocations.Count > 0;
        _subHighlightedIndex = -1;
    }

    private void SubLocationListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (sender is not ListBox lb) return;
        if (lb.SelectedItem is string name)
        {
            _viewModel.SelectSubLocation(name);
            SubLocationPopup.IsOpen = false;
            _subHighlightedIndex = -1;
            lb.SelectedItem = null;
        }
    }

    /// <summary>
    /// Same key handling as LocationTextBox_PreviewKeyDown, applied to the sub-location list and
    /// _subHighlightedIndex.
    /// </summary>
    private void SubLocationTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Down || e.Key == Key.Up)
        {
            if (SubLocationPopup.IsOpen)
            {
                var count = _viewModel.FilteredSubLocations.Count;
                if (e.Key == Key.Down)
                {
                    var next = _subHighlightedIndex + 1;
                    if (next < count) SetSubHighlight(next);
                }
                else
                {
                    var prev = _subHighlightedIndex - 1;
                    if (prev >= 0) SetSubHighlight(prev);
                }
            }
            e.Handled = true;
            return;
        }

        if (!SubLocationPopup.IsOpen) return;

        if (e.Key == Key.Return)
        {
            var count = _viewModel.FilteredSubLocations.Count;
            if (_subHighlightedIndex >= 0 && _subHighlightedIndex < count)
            {
                _viewModel.SelectSubLocation(_viewModel.FilteredSubLocations[_subHighlightedIndex]);
            }
            SubLocationPopup.IsOpen = false;
            _subHighlightedIndex = -1;
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            SubLocationPopup.IsOpen = false;
            _subHighlightedIndex = -1;
            e.Handled = true;
        }
    }

    private void SetSubHighlight(int newIndex)
    {
        if (_subHighlightedIndex >= 0)
        {
            if (SubLocationListBox.ItemContainerGenerator.ContainerFromIndex(_subHighlightedIndex) is ListBoxItem prev)
                prev.Background = DefaultBrush;
        }

        _subHighlightedIndex = newIndex;

        if (SubLocationListBox.ItemContainerGenerator.ContainerFromIndex(newIndex) is ListBoxItem next)
        {
            next.Background = HighlightBrush;
            next.BringIntoView();
        }
    }

    private void OnFilteredShipNamesChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        ShipNamePopup.IsOpen = _viewModel.FilteredShipNames.Count > 0;
        _shipHighlightedIndex = -1;
    }

    private void ShipNameListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (sender is not ListBox lb) return;
        if (lb.SelectedItem is ShipEntry entry)
        {
            _viewModel.SelectShipEntry(entry);
            ShipNamePopup.IsOpen = false;
            _shipHighlightedIndex = -1;
            lb.SelectedItem = null;
        }
    }

    private void ItemNameTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Unlike the other two inputs, this one returns before checking keys when the popup is
        // closed, so Up and Down then reach the text box.
        if (!ShipNamePopup.IsOpen) return;

        if (e.Key == Key.Down || e.Key == Key.Up)
        {
            var count = _viewModel.FilteredShipNames.Count;
            if (e.Key == Key.Down && _shipHighlightedIndex + 1 < count)
                SetShipHighlight(_shipHighlightedIndex + 1);
            else if (e.Key == Key.Up && _shipHighlightedIndex > 0)
                SetShipHighlight(_shipHighlightedIndex - 1);
            e.Handled = true;
        }
        else if (e.Key == Key.Return)
        {
            // Mirror LocationPopup / SubLocationPopup behaviour: Enter with a
            // highlighted row commits that row; otherwise just dismisses, leaving
            // the textbox content as freeform.
            if (_shipHighlightedIndex >= 0 && _shipHighlightedIndex < _viewModel.FilteredShipNames.Count)
            {
                _viewModel.SelectShipEntry(_viewModel.FilteredShipNames[_shipHighlightedIndex]);
            }
            ShipNamePopup.IsOpen = false;
            _shipHighlightedIndex = -1;
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            ShipNamePopup.IsOpen = false;
            _shipHighlightedIndex = -1;
            e.Handled = true;
        }
    }

    private void SetShipHighlight(int newIndex)
    {
        if (_shipHighlightedIndex >= 0)
        {
            if (ShipNameListBox.ItemContainerGenerator.ContainerFromIndex(_shipHighlightedIndex) is ListBoxItem prev)
                prev.Background = DefaultBrush;
        }

        _shipHighlightedIndex = newIndex;

        if (ShipNameListBox.ItemContainerGenerator.ContainerFromIndex(newIndex) is ListBoxItem next)
        {
            next.Background = HighlightBrush;
            next.BringIntoView();
        }
    }

    /// <summary>
    /// The flag is set before the await, so a visibility change while the load is still running
    /// does not start a second load.
    /// </summary>
    private async void OnWindowVisibleChanged(object? sender, DependencyPropertyChangedEventArgs e)
    {
        if (IsVisible && !_initialLoadDone)
        {
            _initialLoadDone = true;
            await _viewModel.LoadAssetsAsync();
        }
    }

    private bool _initialLoadDone;
    /// <summary>
    /// -1 means no row is highlighted; each index is valid only while its popup is open.
    /// </summary>
    private int _highlightedIndex = -1;
    private int _subHighlightedIndex = -1;
    private int _shipHighlightedIndex = -1;

    private void NumericOnly_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        // The whole text chunk is rejected if any character isn't a digit; empty text passes,
        // since All is true for an empty string.
        e.Handled = !e.Text.All(char.IsDigit);
    }
}
