/*
 * Presents one cargo route sheet for step-by-step use: the constructor copies the sheet's summary
 * values once and copies its stops and warnings into observable collections. A current stop index
 * and a completed flag together drive CurrentStop, the neighbouring location names and the
 * position text. The next and previous commands move the index, and stepping past the last stop
 * enters a "DONE" state instead of moving. The move-up and move-down commands reorder Stops and
 * then recompute stop numbers and onboard load. The events let the view react to index changes and
 * to requests to switch views.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Input;
using DallaDex.Core.Models;
using DallaDex.Panel.Helpers;

namespace DallaDex.Panel.ViewModels;

public class RouteSheetViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Raised with the new index only after the setter accepts a change; entering or leaving the
    /// completed state does not raise it.
    /// </summary>
    public event System.Action<int>? StopIndexChanged;

    public event Action? ShowCargoGridRequested;

    public void RequestShowCargoGrid()
    {
        ShowCargoGridRequested?.Invoke();
    }
    public string ShipName { get; }
    public int MaxScu { get; }
    public string StartLocation { get; }
    public string EndLocation { get; }
    public int TotalScuMoved { get; }
    public int TotalContracts { get; }
    public int TotalStops { get; }
    public DateTime GeneratedAt { get; }

    public ObservableCollection<RouteStop> Stops { get; }
    public ObservableCollection<string> Warnings { get; }

    private int _currentStopIndex;
    public int CurrentStopIndex
    {
        get => _currentStopIndex;
        set
        {
            // Same-value and out-of-range assignments are ignored, so with an empty Stops every
            // assignment is dropped and the index stays 0.
            if (_currentStopIndex == value || value < 0 || value >= Stops.Count) return;
            _currentStopIndex = value;
            // Any accepted index change leaves the completed state.
            IsRouteCompleted = false;
            OnPropertyChanged(nameof(CurrentStopIndex));
            OnPropertyChanged(nameof(CurrentStop));
            OnPropertyChanged(nameof(NextStopLocationName));
            OnPropertyChanged(nameof(PreviousStopLocationName));
            OnPropertyChanged(nameof(StopPositionDisplay));
            StopIndexChanged?.Invoke(_currentStopIndex);
        }
    }

    private bool _isRouteCompleted;
    public bool IsRouteCompleted
    {
        get => _isRouteCompleted;
        set
        {
            _isRouteCompleted = value;
            OnPropertyChanged(nameof(IsRouteCompleted));
            OnPropertyChanged(nameof(StopPositionDisplay));
        }
    }

    public ICommand MoveStopUpCommand { get; }
    public ICommand MoveStopDownCommand { get; }
    public ICommand PreviousStopCommand { get; }
    public ICommand NextStopCommand { get; }

    /// <summary>
    /// Null when there are no stops or the route is completed, so the indexer is never reached with
    /// an empty collection.
    /// </summary>
    public RouteStop? CurrentStop => Stops.Count > 0 && !_isRouteCompleted ? Stops[_currentStopIndex] : null;
    public string? NextStopLocationName => !_isRouteCompleted && _currentStopIndex + 1 < Stops.Count
        ? Stops[_currentStopIndex + 1].LocationName : null;
    public string? PreviousStopLocationName => !_isRouteCompleted && _currentStopIndex > 0
        ? Stops[_currentStopIndex - 1].LocationName : null;

    public string StopPositionDisplay => _isRouteCompleted
        ? "DONE"
        : $"{_currentStopIndex + 1} / {Stops.Count}";

    private void PreviousStop()
    {
        // Completion is only set on the last stop, so backing out of it shows that stop again
        // without changing the index. The setter only notifies StopPositionDisplay, so the stop
        // properties are raised here.
        if (_isRouteCompleted)
        {
            IsRouteCompleted = false;
            OnPropertyChanged(nameof(CurrentStop));
            OnPropertyChanged(nameof(NextStopLocationName));
            OnPropertyChanged(nameof(PreviousStopLocationName));
        }
        else if (_currentStopIndex > 0)
            CurrentStopIndex = _currentStopIndex - 1;
    }

    private void NextStop()
    {
        // On the last stop, Next marks the route done rather than moving. Once done, both branches
        // fail and further calls do nothing. With 3 stops: 0, 1, 2, then DONE.
        if (_currentStopIndex >= Stops.Count - 1 && !_isRouteCompleted)
        {
            IsRouteCompleted = true;
            OnPropertyChanged(nameof(CurrentStop));
            OnPropertyChanged(nameof(NextStopLocationName));
            OnPropertyChanged(nameof(PreviousStopLocationName));
        }
        else if (_currentStopIndex < Stops.Count - 1)
            CurrentStopIndex = _currentStopIndex + 1;
    }

    public event Action? ToggleViewRequested;

    public void RequestToggleView()
    {
        ToggleViewRequested?.Invoke();
    }

    public RouteSheetViewModel(CargoRouteSheet routeSheet)
    {
        ShipName = routeSheet.ShipName;
        MaxScu = routeSheet.MaxScu;
        StartLocation = routeSheet.StartLocation;
        // A null end location becomes empty, which makes RouteSummary drop the arrow part.
        EndLocation = routeSheet.EndLocation ?? "";
        TotalScuMoved = routeSheet.TotalScuMoved;
        TotalContracts = routeSheet.TotalContracts;
        // Reordering never changes the count, so this fixed total stays correct.
        TotalStops = routeSheet.Stops.Count;

        Stops = new ObservableCollection<RouteStop>(routeSheet.Stops);
        Warnings = new ObservableCollection<string>(routeSheet.Warnings);
        GeneratedAt = routeSheet.GeneratedAt;

        // A command parameter that is not a RouteStop arrives as null, and the move methods ignore
        // it.
        MoveStopUpCommand = new RelayCommand(p => MoveStopUp(p as RouteStop));
        MoveStopDownCommand = new RelayCommand(p => MoveStopDown(p as RouteStop));
        PreviousStopCommand = new RelayCommand(PreviousStop);
        NextStopCommand = new RelayCommand(NextStop);

        _currentStopIndex = 0;
    }

    public string HeaderSummary => $"{ShipName} | {MaxScu} SCU";
    public string RouteSummary
    {
        get
        {
            // Example: A to B with 4 stops and 120 SCU gives "A → B | 4 stops | 120 SCU".
            if (!string.IsNullOrEmpty(EndLocation))
                return $"{StartLocation} → {EndLocation} | {TotalStops} stops | {TotalScuMoved} SCU";
            return $"{StartLocation} | {TotalStops} stops | {TotalScuMoved} SCU";
        }
    }
    public string FooterSummary => $"{TotalStops} stops | {TotalScuMoved} SCU moved | {TotalContracts} contracts";

    public bool HasWarnings => Warnings.Count > 0;

    private void MoveStopUp(RouteStop? stop)
    {
        if (stop == null) return;
        var index = Stops.IndexOf(stop);
        // Covers both a stop not in the list (-1) and one already first.
        if (index <= 0) return;
        Stops.Move(index, index - 1);
        RecalculateAfterReorder();
    }

    private void MoveStopDown(RouteStop? stop)
    {
        if (stop == null) return;
        var index = Stops.IndexOf(stop);
        // Rejects a stop not found and one already last.
        if (index < 0 || index >= Stops.Count - 1) return;
        Stops.Move(index, index + 1);
        RecalculateAfterReorder();
    }

    /// <summary>
    /// Renumbers the stops from 1 and replays the load from an empty hold. Deliveries are taken off
    /// before pickups at the same stop, and the clamp is applied after both. Example: pick up 20,
    /// then deliver 30 and pick up 5 gives 20, then -5 clamped to 0. MaxScu is not checked.
    /// CurrentStopIndex is left as it was, and the stop now at it and its neighbours are notified.
    /// </summary>
    private void RecalculateAfterReorder()
    {
        int currentScu = 0;
        for (int i = 0; i < Stops.Count; i++)
        {
            var stop = Stops[i];
            stop.StopNumber = i + 1;
            currentScu -= stop.TotalDeliveryScu;
            currentScu += stop.TotalPickupScu;
            if (currentScu < 0) currentScu = 0;
            stop.ScuOnShipAfter = currentScu;
        }
        // The index itself is unchanged, but the stop at it may now be a different one.
        OnPropertyChanged(nameof(CurrentStop));
        OnPropertyChanged(nameof(NextStopLocationName));
        OnPropertyChanged(nameof(PreviousStopLocationName));
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
