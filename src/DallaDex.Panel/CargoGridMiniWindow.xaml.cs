/*
 * Shows a small cargo-grid window that mirrors two view models: route-stop changes and grid-state
 * changes both lead to Refresh, which rebuilds the stop navigator and every bay control from
 * scratch. Bays are either arranged in labelled groups from the ship's layout definition or sorted
 * into top, front and rear rows by keywords in their labels. Once the native handle exists, the
 * window is given tool-window and no-activate extended styles. Its placement is restored under the
 * "CargoGridMini" key at construction and saved after dragging, resizing and closing, and closing
 * only hides it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using DallaDex.Core.Models;
using DallaDex.Core.Services;
using DallaDex.Panel.Helpers;
using DallaDex.Panel.ViewModels;

namespace DallaDex.Panel;

public partial class CargoGridMiniWindow : Window
{
    /// <summary>
    /// Standard Win32 index and extended-style flags, ORed into the window's existing extended
    /// style in OnSourceInitialized.
    /// </summary>
    private const int GWL_EXSTYLE    = -20;
    private const int WS_EX_TOOLWINDOW = 0x00000080;
    private const int WS_EX_NOACTIVATE = 0x08000000;

    /// <summary>
    /// Used as a read-modify-write pair so the extended-style bits the window already has are kept.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

    /// <summary>
    /// Holds the result of WindowPlacement.Restore from the constructor; when false, the window got
    /// the default position instead.
    /// </summary>
    public bool WasSizeRestored { get; private set; }

    private readonly CargoViewModel _cargoVm;
    private readonly RouteSheetViewModel _routeVm;
    /// <summary>
    /// Every control made by CreateMiniBayControl is added here, and the list is cleared at the
    /// start of each RebuildBays, so it holds only the current build's controls.
    /// </summary>
    private readonly List<CargoBayControl> _bayControls = [];
    /// <summary>
    /// Starts true and is changed only by GridToggle_Click; Refresh leaves it alone, so a collapsed
    /// grid stays collapsed across rebuilds.
    /// </summary>
    private bool _gridVisible = true;

    public CargoGridMiniWindow(CargoViewModel cargoVm, RouteSheetViewModel routeVm)
    {
        InitializeComponent();

        _cargoVm = cargoVm;
        _routeVm = routeVm;

        // Subscribe to events
        _routeVm.StopIndexChanged += OnRouteStopChanged;
        // Refresh takes no arguments and is attached directly, so any grid-state change redraws
        // the navigator and bays.
        _cargoVm.GridStateChanged += Refresh;

        // Calculate max height based on screen height — grid + navigator should fit
        var screen = SystemParameters.WorkArea;
        // The height cap is 85% of the primary screen's working area, in device-independent units
        // as WPF sizes are, so a tall bay grid scrolls inside BaysScrollViewer instead of growing
        // off screen. A 1920x1080 area gives a cap of 918.
        MaxHeight = screen.Height * 0.85;

        // Position and size — restore if saved, otherwise use defaults
        WasSizeRestored = WindowPlacement.Restore("CargoGridMini", this);
        if (!WasSizeRestored)
        {
            // Manual placement is required, or WPF ignores Left and Top. On a 1920x1080 area the
            // window opens at 1152, 108.
            WindowStartupLocation = WindowStartupLocation.Manual;
            // Defaults to 60% across and 10% down the work area.
            Left = screen.Width * 0.6;
            Top = screen.Height * 0.1;
        }

        // The first Refresh fills the navigator and grid in the constructor, so the first height
        // fit uses real content.
        Refresh();
    }

    /// <summary>
    /// The native handle only exists from this point, so the style change can't be made in the
    /// constructor. A tool window stays off the taskbar, and no-activate keeps a click on it from
    /// taking focus from the active application.
    /// </summary>
    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        var hwnd = new WindowInteropHelper(this).Handle;
        // The existing extended style is read first so only the two flags are added.
        int exStyle = GetWindowLong(hwnd, GWL_EXSTYLE);
        SetWindowLong(hwnd, GWL_EXSTYLE, exStyle | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE);
    }

    /// <summary>
    /// The route sheet's stop index goes through FindSubStepForRouteStop before it is stored as the
    /// cargo view model's CurrentStopIndex, and the window is then redrawn explicitly.
    /// </summary>
    private void OnRouteStopChanged(int newIndex)
    {
        // Keep grid highlight in sync with the route sheet
        _cargoVm.CurrentStopIndex = _cargoVm.FindSubStepForRouteStop(newIndex);
        Refresh();
    }

    /// <summary>
    /// The navigator is built before the bays. Setting SizeToContent again re-enables height
    /// fitting, which WPF turns off after the user resizes the window by hand; the width is left as
    /// it is.
    /// </summary>
    public void Refresh()
    {
        UpdateNavigator();
        RebuildBays();
        SizeToContent = SizeToContent.Height; // Resize to fit content
    }

    /// <summary>
    /// No Refresh here; the display changes only through the events the constructor subscribed to.
    /// </summary>
    private void RoutePrev_Click(object sender, RoutedEventArgs e)
    {
        _cargoVm.PreviousStop();
    }

    private void RouteNext_Click(object sender, RoutedEventArgs e)
    {
        _cargoVm.NextStop();
    }

    /// <summary>
    /// Collapsing the scroll viewer removes the grid from layout, and the height fit then shrinks
    /// the window to the navigator alone.
    /// </summary>
    private void GridToggle_Click(object sender, RoutedEventArgs e)
    {
        _gridVisible = !_gridVisible;
        BaysScrollViewer.Visibility = _gridVisible ? Visibility.Visible : Visibility.Collapsed;
        GridToggleText.Text = _gridVisible ? "GRID ▲" : "GRID ▼";
        SizeToContent = SizeToContent.Height; // Resize to fit
    }

    /// <summary>
    /// Three exclusive cases: route completed, travel phase, or a stop with load or deliver
    /// actions. The actions panel is cleared first so each case starts empty, and the first two
    /// return early. The arrow buttons are only dimmed to 0.3 opacity, not disabled.
    /// </summary>
    private void UpdateNavigator()
    {
        StopPositionText.Text = _cargoVm.StopPositionDisplay;
        RoutePrevBtn.Opacity = _cargoVm.CanGoPrevious ? 1.0 : 0.3;
        RouteNextBtn.Opacity = _cargoVm.CanGoNext ? 1.0 : 0.3;

        StopActionsPanel.Children.Clear();

        // Completion state
        if (_cargoVm.IsRouteCompleted)
        {
            StopLocationText.Text = "All cargo delivered!";
            var completeBtn = new Button
            {
                Content = "COMPLETE & CLEAR",
                Padding = new Thickness(14, 6, 14, 6),
                FontSize = 11,
                FontWeight = FontWeights.Bold,
                Background = new SolidColorBrush(Color.FromRgb(0x14, 0x79, 0xba)),
                Foreground = Brushes.White,
                BorderBrush = new SolidColorBrush(Color.FromRgb(0x00, 0xA6, 0xC2)),
                BorderThickness = new Thickness(1),
                Cursor = Cursors.Hand,
                Margin = new Thickness(0, 4, 0, 0)
            };
            // The button is rebuilt on every refresh, so this handler goes away with the old
            // button when the panel is cleared.
            completeBtn.Click += (_, _) => _cargoVm.CompleteAndClearRoute();
            StopActionsPanel.Children.Add(completeBtn);
            return;
        }

        var subStep = _cargoVm.CurrentSubStep;
        if (subStep != null && subStep.IsTravelPhase)
        {
            StopLocationText.Text = $"Travel to {subStep.Stop.LocationName}";
            return;
        }

        // A null sub-step leaves an empty location and no action chips.
        StopLocationText.Text = subStep?.Stop.LocationName ?? "";
        if (subStep != null)
        {
            // Any sub-step that is not an unload phase is shown as LOAD.
            var action = subStep.IsUnloadPhase ? "DELIVER" : "LOAD";
            foreach (var cargo in subStep.Actions)
            {
                var colorHex = _cargoVm.GetContractColorHex(cargo.ContractId);
                var jobTag = _cargoVm.BuildJobTag(cargo.ContractId);
                // Searched first in Contracts, then in the route sheet's routed contracts; a
                // missing route sheet or contract gives an empty box breakdown.
                var contract = _cargoVm.Contracts.FirstOrDefault(c => c.Id == cargo.ContractId)
                    ?? _cargoVm.RouteSheet?.RoutedContracts?.GetValueOrDefault(cargo.ContractId);
                var boxInfo = contract?.BoxBreakdown ?? "";
                StopActionsPanel.Children.Add(BuildActionChip(
                    action, cargo.CargoType, cargo.Scu, colorHex, cargo.Counterpart, boxInfo, jobTag));
            }
        }
    }

    /// <summary>
    /// Builds one line: a colour dot, the bold action word, cargo type with SCU, and an optional
    /// counterpart. Only the exact text "LOAD" counts as a load; any other action is drawn orange
    /// with " from ". For example, DELIVER with 12 SCU and counterpart A reads "DELIVER
    /// &lt;type&gt; 12 SCU from A". When box info or a job tag is present, a second line is stacked
    /// under the first.
    /// </summary>
    private static FrameworkElement BuildActionChip(string action, string cargoType, int scu,
        string colorHex, string counterpart, string boxInfo = "", string jobTag = "")
    {
        var isLoad = action == "LOAD";
        var dot = new System.Windows.Shapes.Rectangle
        {
            Width = 8, Height = 8, RadiusX = 1, RadiusY = 1,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 4, 0)
        };
        // A colour string that ColorConverter can't parse falls back to the accent colour instead
        // of failing the whole redraw.
        try
        {
            dot.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString(colorHex));
        }
        catch
        {
            dot.Fill = new SolidColorBrush(Color.FromRgb(0x00, 0xA6, 0xC2));
        }

        var text = new TextBlock
        {
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.NoWrap
        };
        text.Inlines.Add(new System.Windows.Documents.Run(action + " ")
        {
            FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush(isLoad
                ? Color.FromRgb(0x44, 0xCC, 0x88)
                : Color.FromRgb(0xCC, 0x88, 0x44))
        });
        text.Inlines.Add(new System.Windows.Documents.Run($"{cargoType} {scu} SCU")
        {
            Foreground = new SolidColorBrush(Color.FromRgb(0xE0, 0xE6, 0xF0))
        });

        if (!string.IsNullOrEmpty(counterpart))
        {
            var prefix = isLoad ? " → " : " from ";
            text.Inlines.Add(new System.Windows.Documents.Run(prefix + counterpart)
            {
                Foreground = new SolidColorBrush(Color.FromRgb(0x44, 0xCC, 0x88)),
                FontSize = 10
            });
        }

        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(4, 0, 4, 0)
        };
        panel.Children.Add(dot);
        panel.Children.Add(text);

        // If we have box breakdown or job tag, wrap in a vertical stack with secondary line
        if (!string.IsNullOrEmpty(boxInfo) || !string.IsNullOrEmpty(jobTag))
        {
            var secondaryLine = new TextBlock
            {
                FontSize = 9,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 1, 0, 2)
            };

            if (!string.IsNullOrEmpty(boxInfo))
                secondaryLine.Inlines.Add(new System.Windows.Documents.Run(boxInfo)
                {
                    Foreground = new SolidColorBrush(Color.FromRgb(0xFF, 0xAA, 0x44))
                });

            if (!string.IsNullOrEmpty(jobTag))
            {
                // The two-space gap is added only when box info already sits on the line.
                if (secondaryLine.Inlines.Count > 0)
                    secondaryLine.Inlines.Add(new System.Windows.Documents.Run("  "));
                secondaryLine.Inlines.Add(new System.Windows.Documents.Run(jobTag)
                {
                    Foreground = new SolidColorBrush(Color.FromRgb(0xFF, 0xCC, 0x44)),
                    FontSize = 10
                });
            }

            var outerStack = new StackPanel
            {
                Orientation = Orientation.Vertical
            };
            outerStack.Children.Add(panel);
            outerStack.Children.Add(secondaryLine);
            return outerStack;
        }

        return panel;
    }

    /// <summary>
    /// Clears both the visual container and the control list, so a null ship leaves an empty grid.
    /// The hardpoint lookup ignores case, and TryAdd keeps the first bay when two share a
    /// hardpoint.
    /// </summary>
    private void RebuildBays()
    {
        GridBaysContainer.Children.Clear();
        _bayControls.Clear();

        var ship = _cargoVm.GridShip;
        if (ship == null) return;

        if (ship.Layout != null)
        {
            var bayLookup = new Dictionary<string, CargoBayDefinition>(StringComparer.OrdinalIgnoreCase);
            foreach (var bay in ship.Bays)
                bayLookup.TryAdd(bay.Hardpoint, bay);

            BuildGroupedBayLayout(ship, bayLookup);
        }
        else
        {
            BuildFlatBayLayout(ship);
        }
    }

    /// <summary>
    /// Labels are upper-cased before matching. FRONT or NOSE is checked before REAR or AFT, so a
    /// label with both words goes to the front row. Rows are added top, front, rear, and empty rows
    /// are left out.
    /// </summary>
    private void BuildFlatBayLayout(CargoGridDefinition ship)
    {
        var topRow = new WrapPanel { Orientation = Orientation.Horizontal };
        var frontRow = new WrapPanel { Orientation = Orientation.Horizontal };
        var rearRow = new WrapPanel { Orientation = Orientation.Horizontal };

        foreach (var bay in ship.Bays)
        {
            var ctrl = CreateMiniBayControl(bay);
            var label = bay.Label.ToUpperInvariant();
            if (label.Contains("FRONT") || label.Contains("NOSE"))
                frontRow.Children.Add(ctrl);
            else if (label.Contains("REAR") || label.Contains("AFT"))
                rearRow.Children.Add(ctrl);
            else
                topRow.Children.Add(ctrl);
        }

        if (topRow.Children.Count > 0) GridBaysContainer.Children.Add(topRow);
        if (frontRow.Children.Count > 0) GridBaysContainer.Children.Add(frontRow);
        if (rearRow.Children.Count > 0) GridBaysContainer.Children.Add(rearRow);
    }

    /// <summary>
    /// Each group gets a header, a bordered wrap panel of its bays and a loaded/capacity subtotal.
    /// Hardpoints that name no known bay are skipped. Bays that are in no group end up in a
    /// trailing wrap panel in ship order, without compact mode.
    /// </summary>
    private void BuildGroupedBayLayout(
        CargoGridDefinition ship,
        Dictionary<string, CargoBayDefinition> bayLookup)
    {
        var layout = ship.Layout!;
        bool compact = layout.Compact;

        var placedHardpoints = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The group subtotal counts the same boxes its bays show: those on board now.
        var onShip = _cargoVm.GetContractsOnShipAtCurrentStop();

        var mainStack = new WrapPanel
        {
            Orientation = Orientation.Horizontal
        };

        foreach (var groupDef in layout.Groups)
        {
            var groupStack = new StackPanel
            {
                Margin = new Thickness(0, 0, 10, 8)
            };

            var headerText = new TextBlock
            {
                Text = groupDef.Label.ToUpperInvariant(),
                Foreground = new SolidColorBrush(Color.FromRgb(0x00, 0xA6, 0xC2)),
                FontSize = 10,
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(2, 0, 0, 3)
            };
            groupStack.Children.Add(headerText);

            var bayWrapPanel = new WrapPanel
            {
                Orientation = Orientation.Horizontal
            };

            // In compact mode, set MaxWidth so columns wrap at the configured count
            var firstBayDef = groupDef.Bays
                .Select(hp => bayLookup.GetValueOrDefault(hp))
                .FirstOrDefault(b => b is not null);
            // Only the first resolvable bay's width is used. With Slots.X = 2 and Columns = 3, the
            // tile is 58 wide and MaxWidth = 3 × 63 + 20 = 209.
            if (firstBayDef is not null && compact)
            {
                // compact tile ~28px wide + 5px horizontal margin
                double compactTileWidth = firstBayDef.Slots.X * 28.0 + 2;
                bayWrapPanel.MaxWidth = groupDef.Columns * (compactTileWidth + 5) + 20;
            }

            int groupScu = 0;
            int groupLoaded = 0;
            foreach (var hp in groupDef.Bays)
            {
                // placedHardpoints is a set, so a hardpoint listed in two groups counts once in
                // the ungrouped check.
                if (!bayLookup.TryGetValue(hp, out var bay)) continue;
                var ctrl = CreateMiniBayControl(bay);
                if (compact)
                {
                    ctrl.SetCompactMode(true);
                    ctrl.Margin = new Thickness(0, 0, 5, 5);
                }
                bayWrapPanel.Children.Add(ctrl);
                placedHardpoints.Add(hp);
                // Capacity counts every bay, while the loaded figure counts only placements of
                // contracts on board at the current stop.
                groupScu += bay.ScuCapacity;
                groupLoaded += CargoLoadoutValidator.LoadedScu(_cargoVm.Placements.Where(p =>
                    p.Hardpoint == bay.Hardpoint && onShip.Contains(p.ContractId)));
            }

            var bayBorder = new Border
            {
                BorderBrush = new SolidColorBrush(Color.FromRgb(0x2a, 0x34, 0x48)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Background = new SolidColorBrush(Color.FromRgb(0x06, 0x09, 0x0f)),
                Child = bayWrapPanel
            };
            groupStack.Children.Add(bayBorder);

            var subtotal = new TextBlock
            {
                Text = $"{groupLoaded} / {groupScu} SCU",
                Foreground = new SolidColorBrush(Color.FromRgb(0x8b, 0x95, 0xa8)),
                FontSize = 10,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 3, 2, 0)
            };
            groupStack.Children.Add(subtotal);

            mainStack.Children.Add(groupStack);
        }

        GridBaysContainer.Children.Add(mainStack);

        // Compared ignoring case, matching the lookup keys.
        var ungrouped = ship.Bays.Where(b => !placedHardpoints.Contains(b.Hardpoint)).ToList();
        if (ungrouped.Count > 0)
        {
            var ungroupedPanel = new WrapPanel { Orientation = Orientation.Horizontal };
            foreach (var bay in ungrouped)
                ungroupedPanel.Children.Add(CreateMiniBayControl(bay));
            GridBaysContainer.Children.Add(ungroupedPanel);
        }
    }

    /// <summary>
    /// The colour and tooltip callbacks look up the view model when called. Highlights, load and
    /// deliver sets, mode and placements are copied from its state at creation, so later changes
    /// need a rebuild. The tooltip searches only Contracts and otherwise shows "Unknown contract".
    /// </summary>
    private CargoBayControl CreateMiniBayControl(CargoBayDefinition bay)
    {
        var ctrl = new CargoBayControl
        {
            Margin = new Thickness(0, 0, 10, 10)
        };

        ctrl.Initialize(
            bay,
            contractColor: contractId =>
            {
                var hex = _cargoVm.GetContractColorHex(contractId);
                try { return (Color)ColorConverter.ConvertFromString(hex); }
                catch { return Color.FromRgb(0x00, 0xA6, 0xC2); }
            },
            contractTooltip: contractId =>
            {
                var contract = _cargoVm.Contracts.FirstOrDefault(x => x.Id == contractId);
                return contract?.Summary ?? "Unknown contract";
            });

        ctrl.SetHighlightedContracts(_cargoVm.GetHighlightedContractIds());
        ctrl.SetLoadDeliverSets(_cargoVm.GetLoadContractIds(), _cargoVm.GetDeliverContractIds());
        ctrl.SetMode(CargoBayControl.BayMode.Auto);
        ctrl.SetPlacements(_cargoVm.Placements, _cargoVm.GetContractsOnShipAtCurrentStop());

        _bayControls.Add(ctrl);
        return ctrl;
    }

    /// <summary>
    /// Raised by the button; opening the route sheet is left to the subscriber.
    /// </summary>
    public event EventHandler? ShowRouteSheetRequested;

    private void ShowRouteSheet_Click(object sender, RoutedEventArgs e)
    {
        ShowRouteSheetRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// DragMove returns only after the mouse button is released, so Save records the final
    /// position.
    /// </summary>
    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        DragMove();
        WindowPlacement.Save("CargoGridMini", this);
    }

    /// <summary>
    /// Skipped before the window is loaded and while it is minimized or maximized, so only
    /// normal-state sizes are stored.
    /// </summary>
    protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
    {
        base.OnRenderSizeChanged(sizeInfo);
        if (IsLoaded && WindowState == WindowState.Normal)
            WindowPlacement.Save("CargoGridMini", this);
    }

    /// <summary>
    /// Hide rather than Close keeps this instance and its event subscriptions, so it can be shown
    /// again.
    /// </summary>
    private void Close_Click(object sender, RoutedEventArgs e)
    {
        WindowPlacement.Save("CargoGridMini", this);
        Hide();
    }
}
