using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using DallaDex.Core.Models;
using DallaDex.Core.Services;

namespace DallaDex.Panel.ViewModels;

/// <summary>The trade routes in progress, restored from the saved trade session.</summary>
public class TradeViewModel : INotifyPropertyChanged
{
    private int _editingRouteIndex = -1;

    public ObservableCollection<TradeRouteEntry> ActiveRoutes { get; }

    public TradeViewModel()
    {
        ActiveRoutes = new ObservableCollection<TradeRouteEntry>(SessionPersistenceService.LoadTradeRoutes() ?? new List<TradeRouteEntry>());
    }

    /// <summary>The route being edited, or -1 for none.</summary>
    public int EditingRouteIndex
    {
        get => _editingRouteIndex;
        set
        {
            if (_editingRouteIndex == value) return;
            _editingRouteIndex = value;
            foreach (var name in new[] { nameof(EditingRouteIndex), nameof(AmountText), nameof(BuyPriceText), nameof(SellPriceText) })
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }

    /// <summary>
    /// The edited route's amount, buy and sell price as the overlay's boxes show them. Text that
    /// parses updates the route and saves the routes; other text, such as "" or "1.2.3", is
    /// ignored. The setters raise no change, so a box keeps what is being typed.
    /// </summary>
    public string AmountText
    {
        get => EditingRoute?.Amount.ToString(CultureInfo.InvariantCulture) ?? "";
        set { if (int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var amount)) UpdateEditingRoute(r => r.Amount = amount); }
    }

    public string BuyPriceText
    {
        get => EditingRoute?.BuyPrice.ToString(CultureInfo.InvariantCulture) ?? "";
        set { if (ParsePrice(value) is double price) UpdateEditingRoute(r => r.BuyPrice = price); }
    }

    public string SellPriceText
    {
        get => EditingRoute?.SellPrice.ToString(CultureInfo.InvariantCulture) ?? "";
        set { if (ParsePrice(value) is double price) UpdateEditingRoute(r => r.SellPrice = price); }
    }

    private TradeRouteEntry? EditingRoute =>
        _editingRouteIndex >= 0 && _editingRouteIndex < ActiveRoutes.Count ? ActiveRoutes[_editingRouteIndex] : null;

    /// <summary>A price with a comma or a point as its one decimal separator; null if it doesn't parse.</summary>
    private static double? ParsePrice(string text) =>
        double.TryParse(text.Replace(',', '.'), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var price) ? price : null;

    private void UpdateEditingRoute(Action<TradeRouteEntry> change)
    {
        if (EditingRoute is not { } route) return;
        change(route);
        ActiveRoutes[_editingRouteIndex] = route;   // the replace redraws the route's row
        SessionPersistenceService.SaveTradeRoutes(ActiveRoutes);
    }

    public event Action? ToggleViewRequested;

    public void RequestToggleView() => ToggleViewRequested?.Invoke();

    public event PropertyChangedEventHandler? PropertyChanged;
}
