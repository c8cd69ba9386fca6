/*
 * Shows a shopping list in a small window and adds a number search over the mining signatures.
 * BindToList wires the window to an outside collection, and CollectionChanged keeps the
 * empty-state text in step with it. A remove click is only reported through ItemRemoved; the
 * window never edits the list itself. SetSignatures supplies what the search checks, and until it
 * is called any valid number gives "No match". The window's position is restored when it is built
 * and saved after a drag and on close.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Media;
using System.Windows;
using System.Windows.Input;
using DallaDex.Core.Models;

namespace DallaDex.Panel;

public partial class ShoppingListMiniWindow : Window
{
    private ObservableCollection<ShoppingListItem>? _items;
    private IReadOnlyList<MiningSignatureDto> _signatures = Array.Empty<MiningSignatureDto>();

    /// <summary>
    /// Raised with the clicked button's Tag item; the empty text changes only if a subscriber then
    /// removes it from the bound collection.
    /// </summary>
    public event EventHandler<ShoppingListItem>? ItemRemoved;

    public ShoppingListMiniWindow()
    {
        InitializeComponent();
        if (!Helpers.WindowPlacement.Restore("ShoppingListMini", this))
        {
            WindowStartupLocation = WindowStartupLocation.Manual;
            // The primary work area in device-independent units, as Left takes them. Left lands at
            // 70% of the width, e.g. 1344 on a 1920-wide area.
            var area = SystemParameters.WorkArea;
            Left = area.Width * 0.7;
            Top = 60;
        }
    }

    public void BindToList(ObservableCollection<ShoppingListItem> items)
    {
        _items = items;
        ItemsList.ItemsSource = items;
        items.CollectionChanged += OnItemsChanged;
        // CollectionChanged fires only on later changes, so the list's current count is applied
        // here once.
        UpdateEmptyState();
    }

    private void OnItemsChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        UpdateEmptyState();
    }

    private void UpdateEmptyState()
    {
        var hasItems = _items is not null && _items.Count > 0;
        EmptyText.Visibility = hasItems ? Visibility.Collapsed : Visibility.Visible;
    }

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Only a single click starts a drag; DragMove returns after the button is released, so
        // Save records the final spot.
        if (e.ClickCount == 1)
        {
            DragMove();
            Helpers.WindowPlacement.Save("ShoppingListMini", this);
        }
    }

    private void RemoveItem_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is System.Windows.Controls.Button btn && btn.Tag is ShoppingListItem item)
        {
            ItemRemoved?.Invoke(this, item);
        }
    }

    private void RsSearchClear_Click(object? sender, RoutedEventArgs e)
    {
        RsSearchBox.Text = "";
        RsSearchResult.Visibility = Visibility.Collapsed;
    }

    public void SetSignatures(IReadOnlyList<MiningSignatureDto> signatures)
    {
        _signatures = signatures;
    }

    private void RsSearch_TextChanged(object? sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // Commas and dots are removed before parsing, so "1,200" and "1.200" both become 1200.
        var text = RsSearchBox.Text?.Trim().Replace(",", "").Replace(".", "") ?? "";
        if (string.IsNullOrEmpty(text) || !int.TryParse(text, out var rs))
        {
            RsSearchResult.Visibility = Visibility.Collapsed;
            return;
        }

        var matches = new List<string>();

        // Signatures with a null or non-positive RsValue are skipped, which also keeps the modulo
        // below from dividing by zero.
        foreach (var sig in _signatures.Where(s => s.RsValue is > 0))
        {
            var baseRs = sig.RsValue!.Value;
            if (rs < baseRs) continue;
            if (rs % baseRs == 0)
            {
                var mult = rs / baseRs;
                // mult is at least 1 because rs >= baseRs; with baseRs 300, 1200 gives 4x and is
                // listed, while 3000 gives 10x and is dropped.
                if (mult >= 1 && mult <= 8)
                {
                    matches.Add($"{sig.Name} ({mult}x of {baseRs:N0})");
                }
            }
        }

        if (matches.Count > 0)
        {
            // Shows at most the first five matches, in signature order.
            RsSearchResult.Text = string.Join("\n", matches.Take(5));
            RsSearchResult.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F59E0B"));
        }
        else
        {
            RsSearchResult.Text = "No match";
            RsSearchResult.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#8B95A8"));
        }
        RsSearchResult.Visibility = Visibility.Visible;
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Helpers.WindowPlacement.Save("ShoppingListMini", this);
        Hide();
    }
}
