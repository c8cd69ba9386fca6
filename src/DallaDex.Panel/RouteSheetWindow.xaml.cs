using System.Windows;
using System.Windows.Input;
using DallaDex.Panel.Helpers;
using DallaDex.Panel.ViewModels;

namespace DallaDex.Panel;

/// <summary>The route's stops, their reordering and stop navigation, for one ship's cargo grid.</summary>
public partial class RouteSheetWindow : Window
{
    private readonly RouteSheetViewModel _vm;

    public RouteSheetWindow(RouteSheetViewModel vm)
    {
        InitializeComponent();
        DataContext = _vm = vm;
        // Stops don't raise changes of their number or load, so a reorder redraws the list once
        // the move has been handled.
        vm.Stops.CollectionChanged += (_, _) => Dispatcher.BeginInvoke(new Action(StopsList.Items.Refresh));
        WindowPlacement.Restore("RouteSheet", this);
    }

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ClickCount == 1) { DragMove(); WindowPlacement.Save("RouteSheet", this); }
    }

    private void ShowGrid_Click(object sender, RoutedEventArgs e) => _vm.RequestShowCargoGrid();

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        WindowPlacement.Save("RouteSheet", this);
        Hide();
    }
}
