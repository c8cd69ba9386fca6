using System.Collections.ObjectModel;
using System.ComponentModel;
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
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(EditingRouteIndex)));
        }
    }

    public event Action? ToggleViewRequested;

    public void RequestToggleView() => ToggleViewRequested?.Invoke();

    public event PropertyChangedEventHandler? PropertyChanged;
}
